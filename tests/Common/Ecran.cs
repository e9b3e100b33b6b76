using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Nexus.Tests
{
    /// <summary>What a test does on the screen of the program's own forms, in this process.</summary>
    internal static class Ecran
    {
        /// <summary>Runs the action, closing every message box it shows; gives their titles and texts.</summary>
        public static List<string> Mesaje(Action actiune)
        {
            var mesaje = new List<string>();
            using var timer = new Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    mesaje.Add(f.Text + ": " + f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                    f.DialogResult = DialogResult.OK;
                }
            };
            timer.Start();
            actiune();
            return mesaje;
        }

        /// <summary>A settings file in the temporary folder.</summary>
        public static string Setari(string continut)
        {
            var fisier = Path.GetTempFileName();
            File.WriteAllText(fisier, continut);
            return fisier;
        }

        /// <summary>A private field of the form.</summary>
        public static T Camp<T>(object form, string nume) => (T)form.GetType().GetField(nume, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }
}
