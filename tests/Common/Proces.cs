using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Nexus.Tests
{
    /// <summary>
    /// The program started as the README starts it (mono, MONO_IOMAP=all, on the Xvfb display of the tests), from a
    /// copy of the test output, which holds the exe and all it needs. Its message boxes are read with Ctrl+C (Mono
    /// copies a message box's text as Windows does) and xclip, and the keyboard is xdotool's.
    /// </summary>
    internal sealed class Proces : IDisposable
    {
        private Process _proces;
        private string[] _ferestreStraine;
        private string _fereastra;
        private string _ultimulMesaj = string.Empty;

        public Proces()
        {
            Dosar = Path.Combine(Path.GetTempPath(), "nexus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dosar);
            foreach (var fisier in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(fisier, Path.Combine(Dosar, Path.GetFileName(fisier)));
            }
        }

        /// <summary>The folder of the exe.</summary>
        public string Dosar { get; }

        public void Porneste(string exe, string argumente = "", string intrare = "")
        {
            // The windows that this process's forms left behind are not the program's
            _ferestreStraine = Comanda("xdotool", "search --maxdepth 1 --name .").Split('\n');
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Dosar, exe)}\" {argumente}")
            {
                WorkingDirectory = Dosar,
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _proces = Process.Start(start);
            _proces.StandardInput.Write(intrare);
            _proces.StandardInput.Close();
        }

        /// <summary>The title and text of the next message box, which is then closed with Enter.</summary>
        public string Mesaj()
        {
            for (var limita = DateTime.Now.AddSeconds(60); DateTime.Now < limita; Thread.Sleep(300))
            {
                Comanda("xdotool", "key ctrl+c");
                var text = Comanda("xclip", "-o -selection clipboard");
                if (text.StartsWith("-----") && text != _ultimulMesaj)
                {
                    _ultimulMesaj = text;
                    Comanda("xdotool", "key Return");
                    Thread.Sleep(1500);
                    return text;
                }
            }
            throw new TimeoutException("Nu a aparut niciun mesaj.");
        }

        /// <summary>Waits for a window whose title matches and gives it the keyboard; gives the title.</summary>
        public string Fereastra(string titlu)
        {
            for (var limita = DateTime.Now.AddSeconds(60); DateTime.Now < limita; Thread.Sleep(300))
            {
                foreach (var fereastra in Comanda("xdotool", $"search --maxdepth 1 --name \"{titlu}\"").Split('\n').Except(_ferestreStraine))
                {
                    var nume = fereastra == string.Empty ? string.Empty : Comanda("xdotool", "getwindowname " + fereastra);
                    if (Regex.IsMatch(nume, titlu))
                    {
                        Thread.Sleep(1500);
                        Comanda("xdotool", "windowfocus " + fereastra);
                        Thread.Sleep(500);
                        _fereastra = fereastra;
                        return nume;
                    }
                }
            }
            throw new TimeoutException("Nu a aparut fereastra " + titlu);
        }

        /// <summary>Logs in through the login dialog with this title: the user when given, then the password.</summary>
        public void Autentificare(string dialog, string utilizator, string parola)
        {
            Fereastra("^" + dialog + "$");
            if (utilizator != null)
            {
                Scrie(utilizator);
                Taste("Tab");
            }
            Scrie(parola);
            Taste("Return");
        }

        /// <summary>The OTP code typed again in the login dialog after a message: a click in its field, which Mono leaves.</summary>
        public void CodOTP(string dialog, string cod)
        {
            Fereastra("^" + dialog + "$");
            Clic(330, 226);
            Taste("End" + string.Concat(Enumerable.Repeat(" BackSpace", 10)));
            Scrie(cod);
            Taste("Return");
        }

        /// <summary>The text of the QR code on the screen, empty when there is none.</summary>
        public string CodQR()
        {
            var imagine = Path.Combine(Dosar, "ecran.png");
            Comanda("import", $"-window root \"{imagine}\"");
            return Comanda("zbarimg", $"--raw -q \"{imagine}\"");
        }

        /// <summary>A click at this point of the last window waited for.</summary>
        public void Clic(int x, int y) => Comanda("xdotool", $"mousemove --window {_fereastra} {x} {y} click 1");

        /// <summary>Keys pressed, xdotool's names.</summary>
        public void Taste(string taste) => Comanda("xdotool", "key --delay 100 " + taste);

        /// <summary>Text typed.</summary>
        public void Scrie(string text) => Comanda("xdotool", $"type --delay 50 \"{text}\"");

        public int Iesire()
        {
            Assert.True(_proces.WaitForExit(60000), "Programul nu s-a inchis.");
            return _proces.ExitCode;
        }

        public static string Comanda(string program, string argumente)
        {
            using var proces = Process.Start(new ProcessStartInfo(program, argumente) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            var iesire = proces.StandardOutput.ReadToEnd();
            proces.WaitForExit();
            return iesire.Trim();
        }

        /// <summary>The root of the repository.</summary>
        public static readonly string Radacina = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        /// <summary>Stores in the stand-in databases a build of the main module or of a program ("Nexus modul 2.0.0.0").</summary>
        public static void Stocheaza(string ce) => Assert.Equal(string.Empty, Comanda("bash", $"\"{Radacina}/stubs/sqlserver/start\" {ce}"));

        /// <summary>Ends the program, and the instance it restarted, if they still run.</summary>
        public void Opreste()
        {
            Comanda("pkill", $"-f {Dosar}/");
            _proces?.WaitForExit();
        }

        public void Dispose()
        {
            Opreste();
            Directory.Delete(Dosar, true);
        }
    }
}
