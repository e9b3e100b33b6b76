/*
 * Starts Nexus.exe against a prepared database, with the login given on standard input. Each
 * failing start check must show its message with the check's name and write both to the day's
 * error file. The module Nexus.MainForm.dll must be fetched when missing or different from the
 * database, and the program's registry key must be written. The lookup must pick the module of
 * this application even when another application stores the same version. Database changes are
 * undone in finally so later tests find the database as before.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Nexus.Tests
{
    /// <summary>Jobs 6, 7 and 10: the start checks, the main module read from the database, the errors.</summary>
    public class PornireTests
    {
        /// <summary>What a login gives to the program, on its standard input as to a restarted instance.</summary>
        private const string Logare = "{\"ServerLocal\":\"localhost\",\"ServerClient\":\"localhost\",\"Username\":\"ion\",\"Password\":\"ion\",\"IsServConta\":false,\"CodLimba\":\"EN\"}";

        /// <summary>
        /// Each row holds a statement that breaks one start check, the one that repairs it, the
        /// expected message and the check's name.
        /// </summary>
        [Theory]
        [InlineData("create table \"VersiuneBD\" (versiune int)", "drop table \"VersiuneBD\"", "Aceasta baza de date necesita actualizare!", "VerificareActualizare")]
        [InlineData("alter database \"NEXUS\" set sqlserver.productversion = '15.0.2000.5'", "alter database \"NEXUS\" reset sqlserver.productversion", "Versiunea instantei SQL Server este: 15, si trebuie sa fie 2022 sau mai mare!", "VerificareVersiuneServer")]
        [InlineData("delete from web_signaturesall", "insert into web_signaturesall values ('XxXDATEUTILIZATORXxX', 1)", "Aceasta baza de date necesita actualizare!", "VerificareSIDAdmin")]
        public void VerificareEsuata_OprestePornirea_CuMesajSiRandInJurnal(string strica, string repara, string mesaj, string verificare)
        {
            // Breaks the condition before the start; the repair in finally runs even when an
            // assertion fails.
            Baza.Valoare(strica);
            try
            {
                using var proces = new Proces();
                proces.Porneste("Nexus.exe", intrare: Logare);

                var afisat = proces.Mesaj();
                Assert.Contains("A intervenit un eroare! Nexus", afisat);
                Assert.Contains(mesaj, afisat);
                Assert.Contains(verificare, afisat);
                proces.Iesire();
                // The error file is named after the current day in yyyy-MM-dd form with .txt,
                // inside Erori, and must hold both the message and the check name.
                var jurnal = File.ReadAllText(Path.Combine(proces.Dosar, "Erori", DateTime.Now.ToString("yyyy-MM-dd") + ".txt"));
                Assert.Contains(mesaj, jurnal);
                Assert.Contains(verificare, jurnal);
            }
            finally
            {
                Baza.Valoare(repara);
            }
        }

        [Fact]
        public void ModululPrincipal_DescarcatCandLipsesteSauDiferaDeCelDinBaza_SiCheileDeRegistru()
        {
            // The key is removed first, so the values read below can only have been written by
            // this run.
            Registru.Sterge(@"SOFTWARE\nexus");
            using var proces = new Proces();
            var modul = Path.Combine(proces.Dosar, "fisier", "Nexus.MainForm.dll");

            proces.Porneste("Nexus.exe", intrare: Logare);
            // The main window title must list every field of the login, showing the module was
            // loaded and given it.
            Assert.Contains("MainForm 1.0.0.0 | ServerLocal=localhost | ServerClient=localhost | Utilizator=ion | Parola=ion | ParolaSA=<SA_PASSWORD> | IsServConta=False | IsSenior=False | CodLimba=EN | ResolveAssembly=True", proces.Fereastra(@"^MainForm .*\| ServerClient="));
            Assert.Equal("Version Nexus", Registru.Valoare(@"SOFTWARE\nexus"));
            // The open command is the path of Nexus.exe followed by "%1", the shell placeholder
            // for the file being opened.
            Assert.Equal(Path.Combine(proces.Dosar, "Nexus") + ".exe \"%1\"", Registru.Valoare(@"SOFTWARE\nexus\shell\open\command"));
            proces.Opreste();

            // Keeps the module's write time: a second start with the same version must leave the
            // file untouched.
            var descarcat = File.GetLastWriteTimeUtc(modul);
            proces.Porneste("Nexus.exe", intrare: Logare);
            proces.Fereastra(@"^MainForm 1\.0\.0\.0 .*\| ServerClient=");
            Assert.Equal(descarcat, File.GetLastWriteTimeUtc(modul));
            proces.Opreste();

            Proces.Stocheaza("Nexus modul 2.0.0.0");
            try
            {
                proces.Porneste("Nexus.exe", intrare: Logare);
                proces.Fereastra(@"^MainForm 2\.0\.0\.0 .*\| ServerClient=");
                Assert.Equal(new Version(2, 0, 0, 0), AssemblyName.GetAssemblyName(modul).Version);
            }
            finally
            {
                Baza.Valoare("delete from dll where versiune = @p0", "2.0.0.0");
            }
        }

        [Fact]
        public void AltaBibliotecaNegasita_CautataLaFelInBaza_NuAltModulCuAceeasiVersiune()
        {
            Baza.Valoare("insert into dll (id, aplicatia, versiune, fileVersion, fisier) values (0, 'Altul', '1.0.0.0', '1.0.0.0', '\\xff')");
            // CLUSTER rewrites dll in primary key order, so the id 0 row is stored first and a
            // lookup matching the version alone could meet it before Nexus.MainForm.
            Baza.Valoare("cluster dll using dll_pkey");
            try
            {
                // Hands the server, the type and assembly name, and the module path under the run
                // folder to the shared check in Baza.
                Baza.BibliotecaNegasita("localhost", "NexusWinUI.MainForm, Nexus.MainForm", "fisier/Nexus.MainForm.dll");
            }
            finally
            {
                Baza.Valoare("delete from dll where id = 0");
            }
        }
    }
}
