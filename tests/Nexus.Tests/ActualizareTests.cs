/*
 * Covers what Nexus.exe does around its own executable. It must replace itself from
 * versiuniExecutabile and restart, and keep the old file when the stored one cannot be used. It
 * must hand an argument to a running instance through a named pipe, and a build with Senior set
 * must produce NomSenior.exe. Update tests put a version in the database before the start and
 * empty versiuniExecutabile in finally, so later starts find no newer executable.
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
        /// Login given on standard input; after a self-update the restarted instance must still
        /// show this user and password.
        /// </summary>
        private const string Logare = "{\"ServerLocal\":\"localhost\",\"ServerClient\":\"localhost\",\"Username\":\"ion\",\"Password\":\"ion\",\"IsServConta\":false,\"CodLimba\":\"RO\"}";

        [Fact]
        public void ExecutabilNouInBaza_IlInlocuiesteSiRepornesteCuLogarea_SiVersiunea10DupaVersiunea9_DarNuCuChangePass()
        {
            Proces.Stocheaza("Nexus program 9.0.0.0");
            try
            {
                using var proces = new Proces();
                var exe = Path.Combine(proces.Dosar, "Nexus.exe");

                // With --changepass the update is not applied: the program reaches its own error
                // about the missing module and the executable stays at 1.0.0.0.
                proces.Porneste("Nexus.exe", "--changepass", Logare);
                Assert.Contains("Nu exista fisierul nexus.mainform.dll", proces.Mesaj());
                proces.Opreste();
                Assert.Equal(new Version(1, 0, 0, 0), AssemblyName.GetAssemblyName(exe).Version);

                // Leftover files ending in _old and _old1 are laid down so the run can be checked
                // for removing them.
                Directory.CreateDirectory(Path.Combine(proces.Dosar, "fisier"));
                File.WriteAllText(Path.Combine(proces.Dosar, "fisier", "vechi.dll_old1"), string.Empty);
                proces.Porneste("Nexus.exe", "-sa", Logare);
                Assert.Contains("Utilizator=ion | Parola=ion", proces.Fereastra(@"^MainForm .*\| ServerClient="));
                Assert.Equal(new Version(9, 0, 0, 0), AssemblyName.GetAssemblyName(exe).Version);
                Assert.Contains(exe + " -sa", Proces.Comanda("pgrep", $"-af {exe}"));
                Assert.False(File.Exists(exe + "_old"));
                Assert.False(File.Exists(Path.Combine(proces.Dosar, "fisier", "vechi.dll_old1")));
                proces.Opreste();

                Proces.Stocheaza("Nexus program 10.0.0.0");
                proces.Porneste("Nexus.exe", intrare: Logare);
                proces.Fereastra(@"^MainForm .*\| ServerClient=");
                Assert.Equal(new Version(10, 0, 0, 0), AssemblyName.GetAssemblyName(exe).Version);
            }
            finally
            {
                Baza.Valoare("delete from versiuniExecutabile");
            }
        }

        [Fact]
        public void ExecutabilStricatInBaza_MesajSiExecutabilulVechiRamane()
        {
            Baza.Valoare("insert into versiuniExecutabile values ('Nexus', '9.0.0.0', '\\xff')");
            try
            {
                using var proces = new Proces();
                proces.Porneste("Nexus.exe", intrare: Logare);

                Assert.Contains("Eroare Actualizare!", proces.Mesaj());
                proces.Fereastra(@"^MainForm .*\| ServerClient=");
                Assert.Equal(new Version(1, 0, 0, 0), AssemblyName.GetAssemblyName(Path.Combine(proces.Dosar, "Nexus.exe")).Version);
            }
            finally
            {
                Baza.Valoare("delete from versiuniExecutabile");
            }
        }

        [Fact]
        public void ADouaInstanta_TrimiteArgumentulPrinPipe_SauIeseFaraAscultator()
        {
            using var proces = new Proces();
            // No pipe server exists yet, so the argument has nowhere to go and the instance must
            // still exit with 0.
            proces.Porneste("Nexus.exe", "--second-instance fara-ascultator");
            Assert.Equal(0, proces.Iesire());

            // The pipe server is created before the start, so the second instance finds a listener
            // named NEXUS_PIPE_SERVER.
            using var pipe = new NamedPipeServerStream("NEXUS_PIPE_SERVER");
            proces.Porneste("Nexus.exe", "--second-instance salut");
            pipe.WaitForConnection();
            // ReadToEnd returns once the instance closes its end, so the whole text sent must be
            // exactly the argument after --second-instance.
            Assert.Equal("salut", new StreamReader(pipe).ReadToEnd());
            Assert.Equal(0, proces.Iesire());
        }

        [Fact]
        public void ConstruitCaNomSenior_DialogulSenior_SiNumeleNomSenior()
        {
            using var proces = new Proces();
            // Builds the project with Senior=true straight into the run folder, where the output
            // is started as NomSenior.exe.
            Assert.Contains("Build succeeded", Proces.Comanda("dotnet", $"build \"{Proces.Radacina}/Nexus/Nexus.csproj\" -c Release -p:Senior=true -o \"{proces.Dosar}\""));
            proces.Porneste("NomSenior.exe");

            proces.Autentificare("Autentificare utilizator", "sa", "parola");
            // xdotool must find a window titled exactly S E N I O R, and signing in as sa must be
            // refused with a message captioned NomSenior.
            Assert.NotEqual(string.Empty, Proces.Comanda("xdotool", "search --name \"^S E N I O R$\""));
            Assert.Contains("NomSenior" + Environment.NewLine + "---------------------------" + Environment.NewLine + "Autentificarea cu sa este dezactivată.", proces.Mesaj());
        }
    }
}
