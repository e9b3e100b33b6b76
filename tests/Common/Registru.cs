using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace Nexus.Tests
{
    /// <summary>
    /// The current user's registry, which Mono keeps in files under ~/.mono/registry, writes a while after a change,
    /// and reads once in this process.
    /// </summary>
    internal static class Registru
    {
        private static string Dosar(string cheie) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono/registry/CurrentUser", cheie.ToLowerInvariant().Replace('\\', '/'));

        /// <summary>Takes the key away before a program writes it.</summary>
        public static void Sterge(string cheie)
        {
            if (Directory.Exists(Dosar(cheie)))
            {
                Directory.Delete(Dosar(cheie), true);
            }
        }

        /// <summary>The key's default value, once a program has written it.</summary>
        public static object Valoare(string cheie)
        {
            for (var limita = DateTime.Now.AddSeconds(20); !File.Exists(Path.Combine(Dosar(cheie), "values.xml")) && DateTime.Now < limita;)
            {
                Thread.Sleep(300);
            }
            return Registry.CurrentUser.OpenSubKey(cheie).GetValue(string.Empty);
        }
    }
}
