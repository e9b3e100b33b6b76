/*
 * Runs ElveNo.exe from a fresh copy of the test output and checks three things: how it replaces
 * itself with an executable stored in the Assemblies table, how a start with umsg hands its
 * argument over a named pipe, and what the Senior build shows. The update tests store a build with
 * Proces.Stocheaza or a raw insert, and delete the ElveNo rows in finally so that the next test
 * finds no newer build. Outcomes are read from message boxes, window titles and the exe's assembly
 * version.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using Xunit;

namespace Nexus.Tests
{
    /// <summary>Jobs 8, 9 and 11: the self-update, the second instance, the senior build.</summary>
    public class ActualizareTests
    {
        /// <summary>
        /// Sent on standard input as the login. Each C# "\\\\" becomes a JSON "\\", which decodes
        /// to one backslash, so both servers arrive as .\NEXUS.
        /// </summary>
        private const string Logare = "{\"ServerLocal\":\".\\\\NEXUS\",\"ServerClient\":\".\\\\NEXUS\",\"Utilizator\":\"sa\",\"Parola\":\"<sa-password>\",\"IsServConta\":false,\"CodLimba\":\"RO\"}";

        [Fact]
        public void ExecutabilNouInBaza_IlInlocuiesteSiRepornesteCuLogarea_SiVersiunea10DupaVersiunea9_DarNuCuNoupdate()
        {
            // The helper asserts that the start script prints nothing.
            Proces.Stocheaza("ElveNo program 9.0.0.0");
            try
            {
                using var proces = new Proces();
                var exe = Path.Combine(proces.Dosar, "ElveNo.exe");

                proces.Porneste("ElveNo.exe", "noupdate", Logare);
                Assert.Contains("Nu exista biblioteca Nexus.dll", proces.Mesaj());
                proces.Opreste();
                Assert.Equal(new Version(1, 0, 0, 0), AssemblyName.GetAssemblyName(exe).Version);

                Directory.CreateDirectory(Path.Combine(proces.Dosar, "Assemblies"));
                // A leftover .old1 file, which the updating run must remove.
                File.WriteAllText(Path.Combine(proces.Dosar, "Assemblies", "vechi.dll.old1"), string.Empty);
                proces.Porneste("ElveNo.exe", "-sa", Logare);
                Assert.Contains("Utilizator=sa | Parola=<sa-password>", proces.Fereastra(@"^ElveNo .*\| ServerClient="));
                Assert.Equal(new Version(9, 0, 0, 0), AssemblyName.GetAssemblyName(exe).Version);
                Assert.Contains(exe + " -sa", Proces.Comanda("pgrep", $"-af {exe}"));
                Assert.False(File.Exists(exe + ".old"));
                Assert.False(File.Exists(Path.Combine(proces.Dosar, "Assemblies", "vechi.dll.old1")));
                proces.Opreste();

                Proces.Stocheaza("ElveNo program 10.0.0.0");
                proces.Porneste("ElveNo.exe", intrare: Logare);
                proces.Fereastra(@"^ElveNo .*\| ServerClient=");
                Assert.Equal(new Version(10, 0, 0, 0), AssemblyName.GetAssemblyName(exe).Version);
            }
            finally
            {
                Baza.Valoare("delete from Assemblies where Nume = @p0", "ElveNo");
            }
        }

        [Fact]
        public void ExecutabilStricatInBaza_MesajSiExecutabilulVechiRamane()
        {
            // The blob is the single byte 0xff, which is not an assembly, so the update must fail.
            Baza.Valoare("insert into Assemblies (Nume, Versiune, VersiuneFisier, Blob) values ('ElveNo', '9.0.0.0', '9.0.0.0', '\\xff')");
            try
            {
                using var proces = new Proces();
                proces.Porneste("ElveNo.exe", intrare: Logare);

                // The failure shows "Eroare la actualizare", yet the main form still opens and the
                // exe stays 1.0.0.0.
                Assert.Contains("Eroare la actualizare", proces.Mesaj());
                proces.Fereastra(@"^ElveNo .*\| ServerClient=");
                Assert.Equal(new Version(1, 0, 0, 0), AssemblyName.GetAssemblyName(Path.Combine(proces.Dosar, "ElveNo.exe")).Version);
            }
            finally
            {
                Baza.Valoare("delete from Assemblies where Nume = @p0", "ElveNo");
            }
        }

        [Fact]
        public void ADouaInstanta_TrimiteArgumentulPrinPipe_SauIeseFaraAscultator()
        {
            using var proces = new Proces();
            // With no pipe named ElveNo to connect to, the umsg run still exits with 0.
            proces.Porneste("ElveNo.exe", "umsg fara-ascultator");
            Assert.Equal(0, proces.Iesire());

            // The test is the pipe's server, created before the start so that the second run finds
            // it. ReadToEnd returns once that run closes its end after writing "salut".
            using var pipe = new NamedPipeServerStream("ElveNo");
            proces.Porneste("ElveNo.exe", "umsg salut");
            pipe.WaitForConnection();
            Assert.Equal("salut", new StreamReader(pipe).ReadToEnd());
            Assert.Equal(0, proces.Iesire());
        }

        [Fact]
        public void ConstruitCaNexusSenior_DialogulSenior()
        {
            using var proces = new Proces();
            // Builds with Senior=true straight into the test's folder, which yields "Nexus
            // Senior.exe".
            Assert.Contains("Build succeeded", Proces.Comanda("dotnet", $"build \"{Proces.Radacina}/ElveNo/ElveNo.csproj\" -c Release -p:Senior=true -o \"{proces.Dosar}\""));
            proces.Porneste("Nexus Senior.exe");

            proces.Fereastra("^Intrare utilizator$");
            // Besides the login dialog, a window titled exactly Senior-CLOUD-AMERICAS must exist.
            Assert.NotEqual(string.Empty, Proces.Comanda("xdotool", "search --name \"^Senior-CLOUD-AMERICAS$\""));
        }
    }
}
