/*
 * Starts ElveNo against a prepared database, with the login given on standard input. Each failing
 * start check must show an ElveNo error and write the same text to the day's log. The main module
 * under Assemblies must be fetched when it is missing or when the database holds another version,
 * and left alone otherwise. The program's registry keys must also be written. Every test changes
 * the database first and undoes the change in finally, so the next test finds it as before.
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
        private const string Logare = "{\"ServerLocal\":\".\\\\NEXUS\",\"ServerClient\":\".\\\\NEXUS\",\"Utilizator\":\"sa\",\"Parola\":\"<sa-password>\",\"IsServConta\":false,\"CodLimba\":\"EN\"}";

        [Theory]
        [InlineData("create table \"VersiuneBD\" (versiune int)", "drop table \"VersiuneBD\"", "Programul ElveNo este blocat permanent")]
        [InlineData("alter database master set sqlserver.productversion = '15.0.2000.5'", "alter database master reset sqlserver.productversion", "Versiunea serverului de SQL Server (21000000) nu este acceptata")]
        [InlineData("update par set val_logica = 0 where par = 'SIDADMIN'", "update par set val_logica = 1 where par = 'SIDADMIN'", "Verificarea administratorului a esuat pentru ElveNo.")]
        public void VerificareEsuata_OprestePornirea_CuMesajSiRandInJurnal(string strica, string repara, string mesaj)
        {
            // Breaks one check's condition before the start; the matching repair in finally runs
            // even when an assertion fails.
            Baza.Valoare(strica);
            try
            {
                using var proces = new Proces();
                proces.Porneste("ElveNo.exe", intrare: Logare);

                var afisat = proces.Mesaj();
                Assert.Contains("Eroare ElveNo", afisat);
                Assert.Contains(mesaj, afisat);
                // The process must have exited before its log file is read.
                proces.Iesire();
                // The log is named after the current day in yyyyMMdd form with a .log extension,
                // inside Jurnal.
                Assert.Contains(mesaj, File.ReadAllText(Path.Combine(proces.Dosar, "Jurnal", DateTime.Now.ToString("yyyyMMdd") + ".log")));
            }
            finally
            {
                Baza.Valoare(repara);
            }
        }

        [Fact]
        public void ModululPrincipal_DescarcatCandLipsesteSauDiferaDeCelDinBaza_SiCheileDeRegistru()
        {
            // Both keys are removed first, so the values read below can only have been written by
            // this run.
            Registru.Sterge(@"Software\Microsoft\Windows\CurrentVersion\App Paths\elveno");
            Registru.Sterge(@"Software\Classes\Applications\elveno");
            using var proces = new Proces();
            var modul = Path.Combine(proces.Dosar, "Assemblies", "Nexus.dll.dll");

            proces.Porneste("ElveNo.exe", intrare: Logare);
            // The main window title must list every field of the login, which shows the module was
            // loaded and started with it.
            Assert.Contains(@"ElveNo 1.0.0.0 | ServerLocal=.\NEXUS | ServerClient=.\NEXUS | Utilizator=sa | Parola=<sa-password> | ParolaSA=<sa-password> | IsServConta=False | IsSenior=False | CodLimba=EN | ResolveAssembly=True", proces.Fereastra(@"^ElveNo .*\| ServerClient="));
            Assert.Equal("ElveNo", Registru.Valoare(@"Software\Microsoft\Windows\CurrentVersion\App Paths\elveno"));
            Assert.Equal(Path.Combine(proces.Dosar, "ElveNo.exe") + " \"%1\"", Registru.Valoare(@"Software\Classes\Applications\elveno\shell\open\command"));
            proces.Opreste();

            // Keeps the write time of the fetched module: a second start with the same version
            // must leave the file untouched.
            var descarcat = File.GetLastWriteTimeUtc(modul);
            proces.Porneste("ElveNo.exe", intrare: Logare);
            proces.Fereastra(@"^ElveNo 1\.0\.0\.0 .*\| ServerClient=");
            Assert.Equal(descarcat, File.GetLastWriteTimeUtc(modul));
            proces.Opreste();

            Proces.Stocheaza("ElveNo modul 2.0.0.0");
            try
            {
                proces.Porneste("ElveNo.exe", intrare: Logare);
                proces.Fereastra(@"^ElveNo 2\.0\.0\.0 .*\| ServerClient=");
                Assert.Equal(new Version(2, 0, 0, 0), AssemblyName.GetAssemblyName(modul).Version);
            }
            finally
            {
                Baza.Valoare("delete from Assemblies where Versiune = @p0", "2.0.0.0");
            }
        }

        /// <summary>
        /// Hands the server, the type and assembly name, and the module path under the run folder
        /// to the shared check in Baza.
        /// </summary>
        [Fact]
        public void AltaBibliotecaNegasita_CautataLaFelInBaza() => Baza.BibliotecaNegasita(".\\NEXUS", "Nexus.ElveNo, Nexus.dll", "Assemblies/Nexus.dll.dll");
    }
}
