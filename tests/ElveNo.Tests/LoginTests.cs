/*
 * Checks the ElveNo login side. A run without PontAutentif.ini must report the missing path and
 * exit with code 0. The login dialog must build and sort its server list from the settings text,
 * and a language file must set the language code. Some entries must be refused before any server
 * is contacted, and Escape must end the program. Tests that start the program go through a Proces
 * and read its message and exit code; the rest build a LoginForm from settings made by
 * Ecran.Setari and read its controls by name.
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
        public void FaraFisierulDeConfigurare_SpuneCareLipsesteSiIese()
        {
            using var proces = new Proces();
            // The file is removed from the run folder before the start, so the missing-file branch
            // is taken whatever the folder held.
            File.Delete(Path.Combine(proces.Dosar, "PontAutentif.ini"));
            proces.Porneste("ElveNo.exe");

            Assert.Contains("Nu exista fisierul de configurare: " + Path.Combine(proces.Dosar, "PontAutentif.ini"), proces.Mesaj());
            // The expected exit code is 0 even though the program stops at this point.
            Assert.Equal(0, proces.Iesire());
        }

        [Fact]
        public void ListaServerelor_SortataDupaDenumire_CuUltimulServerSiUtilizator()
        {
            // Each server line is address;name and its section sets the type; a text before = is
            // dropped from the address, so smal.data=srv2 gives srv2.
            var setari = Ecran.Setari("[Principal]\r\n.\\NEXUS;Principal B\r\nsmal.data=srv2;Principal A\r\n;comentariu\r\n[Optionale]\r\nopt;Optional\r\n" +
                                      "[Servere Contabilitate]\r\nconta\\BDGJ;Contabilitate\r\nconta\\ALTA;Alta\r\n" +
                                      "[Ultima[Server]Utilizata]\r\nconta\\BDGJ\r\n[Ultima[Utilizator]Utilizata]\r\nion\r\n");

            using var form = new LoginForm(false, setari);

            var combo = Ecran.Camp<ComboBox>(form, "comboServere");
            var servere = combo.Items.Cast<Server>().Select(s => $"{s.Denumire}={s.Adresa}:{s.TipServer}");
            // Order follows Denumire, not the order of the sections; only the four servers listed
            // are expected, so neither conta\ALTA;Alta nor the ;comentariu line appears.
            Assert.Equal(new[] { "Contabilitate=conta\\BDGJ:ServConta", "Optional=opt:Optional", "Principal A=srv2:Principal", "Principal B=.\\NEXUS:Principal" }, servere);
            // The address under [Ultima[Server]Utilizata] is selected, and because that server
            // came from the accounting section IsServConta is true; the name under
            // [Ultima[Utilizator]Utilizata] fills User.
            Assert.Equal("conta\\BDGJ", combo.SelectedValue);
            Assert.Equal("ion", form.User);
            Assert.True(form.IsServConta);
        }

        [Fact]
        public void FaraServerPrincipal_ServerulImplicit_SiUltimulServerScosDinListaAlegePrimulServer()
        {
            // With no principal section the list gets a default local principal, and the
            // remembered scos\BDGJ is not among the servers.
            using var form = new LoginForm(false, Ecran.Setari("[Optionale]\r\nopt;Optional\r\n[Ultima[Server]Utilizata]\r\nscos\\BDGJ\r\n"));

            var combo = Ecran.Camp<ComboBox>(form, "comboServere");
            var servere = combo.Items.Cast<Server>().Select(s => $"{s.Denumire}={s.Adresa}:{s.TipServer}");
            Assert.Equal(new[] { "GC18 - (local)\\SQLEXPRESS=(local)\\SQLEXPRESS:Principal", "Optional=opt:Optional" }, servere);
            // When the remembered server is not in the list, the first sorted item is selected:
            // the default one, whose name starting with G sorts before Optional.
            Assert.Equal("(local)\\SQLEXPRESS", combo.SelectedValue);
        }

        [Fact]
        public void FisierulDeLimbaAltaDecatRO_SchimbaEtichetele()
        {
            // The test relies on LoginForm reading this file from Application.StartupPath when it
            // is constructed; finally deletes it so later dialogs see no language file.
            var limba = Path.Combine(Application.StartupPath, "Nexus.a1");
            File.WriteAllText(limba, "[Diverse]\r\nCod limba R-R=en\r\n");
            try
            {
                using var form = new LoginForm(false, Ecran.Setari("[Principal]\r\n.\\NEXUS;Local\r\n"));

                // The lowercase en in the file comes back upper-cased as the language code.
                Assert.Equal("EN", form.CodLimba);
                Assert.Equal("Autentificare", Ecran.Camp<Label>(form, "intrareUtilizatorLabel").Text);
            }
            finally
            {
                File.Delete(limba);
            }
        }

        [Theory]
        [InlineData("", "parola", "Nu ati dat un utilizator!")]
        [InlineData("ion", "", "Nu ati dat o parola!")]
        [InlineData("sa", "parola", "ElveNo: Pentru a va loga cu utilizatorul \"sa\" trebuie sa porniti aplicatia cu argumentul \"-sa\"")]
        [InlineData(" sa ", "parola", "ElveNo: Pentru a va loga cu utilizatorul \"sa\" trebuie sa porniti aplicatia cu argumentul \"-sa\"")]
        public void AutentificareRespinsaInainteDeServer_UnMesajSiDialogulRamane(string utilizator, string parola, string mesaj)
        {
            // The only server has a ,1 address, and each case expects a single message and no
            // login, so these checks must run before any connection.
            using var form = new LoginForm(false, Ecran.Setari("[Principal]\r\n.\\OPRIT,1;Oprit\r\n"));
            form.Show();
            Ecran.Camp<TextBox>(form, "txtUtilizator").Text = utilizator;
            Ecran.Camp<TextBox>(form, "txtParola").Text = parola;

            // Ecran.Mesaje gathers the messages raised while the click runs; exactly one is
            // expected.
            var mesaje = Ecran.Mesaje(() => Ecran.Camp<Button>(form, "okButton").PerformClick());

            // The sa check applies after trimming: " sa " gets the same message as "sa".
            Assert.EndsWith(mesaj, Assert.Single(mesaje));
            // DialogResult stays None and the form stays shown, so the entry can be corrected and
            // sent again.
            Assert.Equal(DialogResult.None, form.DialogResult);
            Assert.True(form.Visible);
        }

        [Fact]
        public void Anulare_InchideProgramul()
        {
            using var proces = new Proces();
            proces.Porneste("ElveNo.exe");
            // Waiting for the dialog window ensures Escape reaches the login dialog and not a
            // window still opening.
            proces.Fereastra("Intrare utilizator");

            proces.Taste("Escape");

            // Cancelling the login closes the program with exit code 0.
            Assert.Equal(0, proces.Iesire());
        }
    }
}
