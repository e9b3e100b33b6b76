/*
 * Checks the Nexus login side. A run without setari.ini must report the missing path and exit with
 * code 0. The dialog must build and sort its server list from the settings, and locale.ini must
 * change the labels and the language code. Empty entries and the sa user must be refused before
 * any server is contacted, and Escape must end the program. Tests that start Nexus.exe go through
 * a Proces, while the rest build a LoginForm from Ecran.Setari text and read its controls by name.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Nexus.Tests
{
    /// <summary>Jobs 1 to 3: the settings file, the server list and the checks of the login dialog.</summary>
    public class LoginTests
    {
        [Fact]
        public void FaraFisierulDeSetari_SpuneCareLipsesteSiIese()
        {
            using var proces = new Proces();
            // Deleting the file before the start forces the missing-settings branch whatever the
            // folder held.
            File.Delete(Path.Combine(proces.Dosar, "setari.ini"));
            proces.Porneste("Nexus.exe");

            Assert.Contains("Nu exista fisierul de setari: " + Path.Combine(proces.Dosar, "setari.ini"), proces.Mesaj());
            Assert.Equal(0, proces.Iesire());
        }

        [Fact]
        public void ListaServerelor_SortataDupaDenumire_CuUltimulServerSiUtilizator()
        {
            // Lines are address;name and the section sets the type; server=srv2 gives the address
            // srv2, and fara-punct-si-virgula, a line without a semicolon, adds no server.
            var setari = Ecran.Setari("[Server]\r\nlocalhost;Principal B\r\nserver=srv2;Principal A\r\n[ServereOptional]\r\nopt;Optional\r\n" +
                                "[ServereAccounting]\r\nconta;Contabilitate\r\nfara-punct-si-virgula\r\n[UserServer]\r\nsrv2\r\n[UserNume]\r\nion\r\n");

            using var form = new LoginForm(false, setari);

            var combo = Ecran.Camp<ComboBox>(form, "comboServere");
            var servere = combo.Items.Cast<Server>().Select(s => $"{s.Denumire}={s.Adresa}:{s.TipServer}");
            // Sorted by Denumire, with the type taken from the section each server came from.
            Assert.Equal(new[] { "Contabilitate=conta:ServConta", "Optional=opt:Optional", "Principal A=srv2:Principal", "Principal B=localhost:Principal" }, servere);
            // [UserServer] selects srv2, a principal server, so IsServConta is false; [UserNume]
            // fills User.
            Assert.Equal("srv2", combo.SelectedValue);
            Assert.Equal("ion", form.User);
            Assert.False(form.IsServConta);
        }

        [Fact]
        public void FaraServerPrincipal_ServerulImplicit_SiUltimulServerScosDinListaAlegePrimulServer()
        {
            // Without a [Server] section a default principal at localhost is added, and the
            // remembered scos is not in the list.
            using var form = new LoginForm(false, Ecran.Setari("[ServereOptional]\r\nopt;Optional\r\n[UserServer]\r\nscos\r\n"));

            var combo = Ecran.Camp<ComboBox>(form, "comboServere");
            var servere = combo.Items.Cast<Server>().Select(s => $"{s.Denumire}={s.Adresa}:{s.TipServer}");
            Assert.Equal(new[] { "Optional=opt:Optional", "server implicit=localhost:Principal" }, servere);
            // With the remembered server missing, the first sorted item is selected: Optional
            // sorts before server implicit, so opt.
            Assert.Equal("opt", combo.SelectedValue);
        }

        [Fact]
        public void FisierulDeLimbaAltaDecatRO_SchimbaEtichetele()
        {
            // Written next to the binaries, where the test relies on LoginForm finding it; finally
            // deletes it so later dialogs keep the default language.
            var locale = Path.Combine(Application.StartupPath, "locale.ini");
            File.WriteAllText(locale, "[Intl]\r\nsLanguage=en\r\n");
            try
            {
                using var form = new LoginForm(false, Ecran.Setari("[Server]\r\nlocalhost;Local\r\n"));

                Assert.Equal("EN", form.CodLimba);
                // The labels switch to English text, and en comes back upper-cased as the code.
                Assert.Equal("User", Ecran.Camp<Label>(form, "utilizatorLabel").Text);
                Assert.Equal("Password", Ecran.Camp<Label>(form, "parolaLabel").Text);
            }
            finally
            {
                File.Delete(locale);
            }
        }

        [Theory]
        [InlineData("", "parola", "Eroare autentificare: User invalid.")]
        [InlineData("ion", "", "Eroare autentificare: Parolă invalidă.")]
        [InlineData("sa", "parola", "Nexus: Autentificarea cu sa este dezactivată.")]
        [InlineData(" sa ", "parola", "Nexus: Autentificarea cu sa este dezactivată.")]
        public void AutentificareRespinsaInainteDeServer_UnMesajSiDialogulRamane(string utilizator, string parola, string mesaj)
        {
            // The only server has a ,1 address, and each case expects one message and no login, so
            // these checks run before any connection.
            using var form = new LoginForm(false, Ecran.Setari("[Server]\r\nlocalhost,1;Oprit\r\n"));
            form.Show();
            Ecran.Camp<TextBox>(form, "txtUtilizator").Text = utilizator;
            Ecran.Camp<TextBox>(form, "txtParola").Text = parola;

            // Ecran.Mesaje gathers the messages raised while the click runs.
            var mesaje = Ecran.Mesaje(() => Ecran.Camp<Button>(form, "okButton").PerformClick());

            // Exactly one message is expected, and " sa " is trimmed so it gets the same message
            // as "sa".
            Assert.StartsWith(mesaj, Assert.Single(mesaje));
            // The dialog stays open with no result, so the entry can be corrected.
            Assert.Equal(DialogResult.None, form.DialogResult);
            Assert.True(form.Visible);
        }

        [Fact]
        public void Anulare_InchideProgramul()
        {
            using var proces = new Proces();
            proces.Porneste("Nexus.exe");
            // Waiting for the dialog ensures Escape reaches it and not a window still opening.
            proces.Fereastra("Autentificare utilizator");

            proces.Taste("Escape");

            Assert.Equal(0, proces.Iesire());
        }
    }
}
