// Stand-in for the product's main module (see README): the main form that each launcher creates with the 9 values
// that its Program passes, showing them in its title and its body.
using System;
using System.Reflection;
using System.Windows.Forms;

namespace NexusWinUI
{
    /// <summary>The main form that Nexus creates.</summary>
    public class MainForm(string parolaSA, Func<string, Assembly> resolveAssembly, string serverLocal, string serverClient, string utilizator, string parola, bool isServConta, bool isSenior, string codLimba)
        : Nexus.FormaPrincipala(nameof(MainForm), parolaSA, resolveAssembly, serverLocal, serverClient, utilizator, parola, isServConta, isSenior, codLimba);
}

namespace Nexus
{
    /// <summary>The main form that ElveNo creates.</summary>
    public class ElveNo(string parolaSA, Func<string, Assembly> resolveAssembly, string serverLocal, string serverClient, string utilizator, string parola, bool isServConta, bool isSenior, string codLimba)
        : FormaPrincipala(nameof(ElveNo), parolaSA, resolveAssembly, serverLocal, serverClient, utilizator, parola, isServConta, isSenior, codLimba);

    public class FormaPrincipala : Form
    {
        public FormaPrincipala(string nume, string parolaSA, Func<string, Assembly> resolveAssembly, string serverLocal, string serverClient, string utilizator, string parola, bool isServConta, bool isSenior, string codLimba)
        {
            Text = $"{nume} {GetType().Assembly.GetName().Version} | ServerLocal={serverLocal} | ServerClient={serverClient} | Utilizator={utilizator} | Parola={parola} | ParolaSA={parolaSA} | IsServConta={isServConta} | IsSenior={isSenior} | CodLimba={codLimba} | ResolveAssembly={resolveAssembly != null}";
            Controls.Add(new Label { Dock = DockStyle.Fill, Text = Text.Replace(" | ", Environment.NewLine) });
            Size = new System.Drawing.Size(500, 300);
        }
    }
}
