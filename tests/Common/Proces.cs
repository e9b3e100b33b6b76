using System;
using System.Diagnostics;
using System.IO;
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
                    return text;
                }
            }
            throw new TimeoutException("Nu a aparut niciun mesaj.");
        }

        /// <summary>Waits for the window with this title, and for it to take the keyboard.</summary>
        public void Fereastra(string titlu)
        {
            for (var limita = DateTime.Now.AddSeconds(60); DateTime.Now < limita; Thread.Sleep(300))
            {
                if (Comanda("xdotool", $"search --name \"^{titlu}$\"") != string.Empty)
                {
                    Thread.Sleep(1500);
                    return;
                }
            }
            throw new TimeoutException("Nu a aparut fereastra " + titlu);
        }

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

        public void Dispose()
        {
            if (_proces is { HasExited: false })
            {
                _proces.Kill();
            }
            Directory.Delete(Dosar, true);
        }
    }
}
