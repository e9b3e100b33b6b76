/* Stand-in for Windows' kernel32 (see README): the four INI functions that LoginForm calls, with Windows'
   semantics for the calls it makes, built with gcc as libkernel32.so beside each program. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

/* The file's lines, without their line ends; NULL when it can't be read. */
static char **citeste_linii(const char *fisier, int *numar)
{
    FILE *f = fopen(fisier, "rb");
    if (!f) return NULL;
    char **linii = NULL, linie[4096];
    *numar = 0;
    while (fgets(linie, sizeof linie, f)) {
        linie[strcspn(linie, "\r\n")] = 0;
        linii = realloc(linii, (*numar + 1) * sizeof *linii);
        linii[(*numar)++] = strdup(linie);
    }
    fclose(f);
    return linii;
}

static void elibereaza(char **linii, int numar)
{
    for (int i = 0; i < numar; i++) free(linii[i]);
    free(linii);
}

/* The line without the blanks around it. */
static char *taie(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* Index of the line "[section]", compared without case, or -1. */
static int gaseste_sectiune(char **linii, int numar, const char *sectiune)
{
    for (int i = 0; i < numar; i++) {
        char *s = taie(linii[i]);
        size_t n = strlen(s);
        if (n >= 2 && s[0] == '[' && s[n - 1] == ']' && n - 2 == strlen(sectiune) && strncasecmp(s + 1, sectiune, n - 2) == 0)
            return i;
    }
    return -1;
}

/* The index after the section's last line. */
static int sfarsit_sectiune(char **linii, int numar, int inceput)
{
    int i = inceput + 1;
    while (i < numar && taie(linii[i])[0] != '[') i++;
    return i;
}

/* The section's lines "key=value" (blanks around key and value taken away, a line without '=' as it is), each
   ended by a null and all by one more; returns the characters copied without that last null. */
int GetPrivateProfileSection(const char *sectiune, char *buffer, int marime, const char *fisier)
{
    int numar, scris = 0;
    if (marime < 2) return 0;
    buffer[0] = buffer[1] = 0;
    char **linii = citeste_linii(fisier, &numar);
    if (!linii) return 0;
    int inceput = gaseste_sectiune(linii, numar, sectiune);
    if (inceput >= 0) {
        int sfarsit = sfarsit_sectiune(linii, numar, inceput);
        for (int i = inceput + 1; i < sfarsit; i++) {
            char linie[4096], *egal = strchr(linii[i], '=');
            if (egal) {
                *egal = 0;
                snprintf(linie, sizeof linie, "%s=%s", taie(linii[i]), taie(egal + 1));
            } else {
                snprintf(linie, sizeof linie, "%s", taie(linii[i]));
            }
            int n = strlen(linie);
            if (n == 0) continue;
            if (scris + n + 2 > marime) break;
            memcpy(buffer + scris, linie, n + 1);
            scris += n + 1;
        }
        buffer[scris] = 0;
    }
    elibereaza(linii, numar);
    return scris;
}

/* The key's value in the section (blanks around it taken away), else the default; returns its length. */
int GetPrivateProfileString(const char *sectiune, const char *cheie, const char *implicit, char *buffer, int marime, const char *fisier)
{
    int numar;
    const char *rezultat = implicit ? implicit : "";
    char **linii = citeste_linii(fisier, &numar);
    if (linii) {
        int inceput = gaseste_sectiune(linii, numar, sectiune);
        if (inceput >= 0) {
            int sfarsit = sfarsit_sectiune(linii, numar, inceput);
            for (int i = inceput + 1; i < sfarsit; i++) {
                char *egal = strchr(linii[i], '=');
                if (!egal) continue;
                *egal = 0;
                if (strcasecmp(taie(linii[i]), cheie) == 0) {
                    rezultat = taie(egal + 1);
                    break;
                }
            }
        }
    }
    int n = 0;
    if (marime > 0) {
        n = strlen(rezultat);
        if (n > marime - 1) n = marime - 1;
        memcpy(buffer, rezultat, n);
        buffer[n] = 0;
    }
    if (linii) elibereaza(linii, numar);
    return n;
}

/* Writes the lines back with Windows' line ends; the section from..to is left out and replaced by the lines given. */
static int scrie(const char *fisier, char **linii, int numar, int de_la, int pana_la, const char *sectiune, const char *continut)
{
    FILE *f = fopen(fisier, "wb");
    if (!f) return 0;
    for (int i = 0; i < de_la; i++) fprintf(f, "%s\r\n", linii[i]);
    if (sectiune) fprintf(f, "[%s]\r\n%s\r\n", sectiune, continut);
    for (int i = pana_la; i < numar; i++) fprintf(f, "%s\r\n", linii[i]);
    fclose(f);
    return 1;
}

/* With no key, deletes the whole section (the only form that LoginForm calls). */
int WritePrivateProfileString(const char *sectiune, const char *cheie, const char *valoare, const char *fisier)
{
    int numar, rezultat = 1;
    (void)valoare;
    if (cheie) return 0;
    char **linii = citeste_linii(fisier, &numar);
    if (!linii) return 1;
    int inceput = gaseste_sectiune(linii, numar, sectiune);
    if (inceput >= 0) rezultat = scrie(fisier, linii, numar, inceput, sfarsit_sectiune(linii, numar, inceput), NULL, NULL);
    elibereaza(linii, numar);
    return rezultat;
}

/* Replaces the section's lines by the line given (LoginForm gives one), adding the section at the end when missing. */
int WritePrivateProfileSection(const char *sectiune, const char *continut, const char *fisier)
{
    int numar = 0, rezultat;
    char **linii = citeste_linii(fisier, &numar);
    int inceput = linii ? gaseste_sectiune(linii, numar, sectiune) : -1;
    if (inceput >= 0) rezultat = scrie(fisier, linii, numar, inceput, sfarsit_sectiune(linii, numar, inceput), sectiune, continut);
    else rezultat = scrie(fisier, linii, numar, numar, numar, sectiune, continut);
    if (linii) elibereaza(linii, numar);
    return rezultat;
}
