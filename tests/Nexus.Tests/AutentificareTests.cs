/*
 * Drives the Nexus login dialog end to end. Each test writes setari.ini, starts Nexus.exe and
 * fills the dialog. It then checks either the main window title, which lists what the login
 * produced, or the message shown while the dialog stays open. The cases cover remembered choices,
 * an older sa password, unreachable principal servers, accounting servers, refused users and a
 * two-step login with a time-based code. Database changes are undone in finally so the tests do
 * not depend on each other.
 */
using System;
using System.IO;
using OtpNet;
using Xunit;

namespace Nexus.Tests
{
    /// <summary>Jobs 4 and 5: the login on the stand-in server, from the start command to the main form.</summary>
    public class AutentificareTests
    {
        private const string Dialog = "Autentificare utilizator";
        /// <summary>
        /// The settings name localhost, but the main form is expected to receive this machine name
        /// as ServerLocal and ServerClient.
        /// </summary>
        private static readonly string Masina = Environment.MachineName;

        /// <summary>
        /// Writes the settings to setari.ini before the start, so the dialog lists exactly those
        /// servers; the caller owns and disposes the returned Proces.
        /// </summary>
        private static Proces Porneste(string setari)
        {
            var proces = new Proces();
            File.WriteAllText(Path.Combine(proces.Dosar, "setari.ini"), setari);
            proces.Porneste("Nexus.exe");
            return proces;
        }

        [Fact]
        public void PeServerulPrincipal_FormaPrincipalaPrimesteLogarea_SiSetarileRetinAlegerile()
        {
            using var proces = Porneste("[Server]\r\nlocalhost;Local\r\n");
            proces.Autentificare(Dialog, "ion", "ion");

            Assert.Contains($"ServerLocal={Masina} | ServerClient={Masina} | Utilizator=ion | Parola=ion | ParolaSA=<SA_PASSWORD> | IsServConta=False", proces.Fereastra(@"^MainForm .*\| ServerClient="));
            // After a successful login the chosen server and user are written back under
            // [UserServer] and [UserNume].
            Assert.Contains("[UserServer]\r\nlocalhost\r\n[UserNume]\r\nion\r\n", File.ReadAllText(Path.Combine(proces.Dosar, "setari.ini")));
        }

        [Fact]
        public void ParolaSAActualaRefuzata_ParolaSAVeche()
        {
            // Moves the sa password to its old value, so the current one is refused and the login
            // must fall back to the old one; finally moves it back.
            Baza.ParolaSA(Program.ParolaSA, Program.ParolaSAVeche);
            try
            {
                using var proces = Porneste("[Server]\r\nlocalhost;Local\r\n");
                proces.Autentificare(Dialog, "ion", "ion");

                Assert.Contains("ParolaSA=<OLD_SA_PASSWORD>", proces.Fereastra(@"^MainForm .*\| ServerClient="));
            }
            finally
            {
                Baza.ParolaSA(Program.ParolaSAVeche, Program.ParolaSA);
            }
        }

        [Fact]
        public void ServerulPrincipalAlesOprit_UrmatorulPrincipal()
        {
            // A oprit sorts before B and its ,1 address does not answer, so the login must end on
            // B, which resolves to the machine name.
            using var proces = Porneste("[Server]\r\nlocalhost,1;A oprit\r\nlocalhost;B\r\n");
            proces.Autentificare(Dialog, "ion", "ion");

            Assert.Contains($"ServerLocal={Masina} | ServerClient={Masina} |", proces.Fereastra(@"^MainForm .*\| ServerClient="));
        }

        [Fact]
        public void ServConta_ClientulEsteCelAles_LocalulPrimulPrincipalCareRaspunde()
        {
            // The accounting server sorts first and becomes ServerClient with IsServConta true,
            // while ServerLocal is the first principal that answers: C, after the unreachable B.
            using var proces = Porneste("[Server]\r\nlocalhost,1;B oprit\r\nlocalhost;C\r\n[ServereAccounting]\r\n.\\CONTA;A contabilitate\r\n");
            proces.Autentificare(Dialog, "ion", "ion");

            Assert.Contains($"ServerLocal={Masina} | ServerClient=.\\CONTA | Utilizator=ion | Parola=ion | ParolaSA=<SA_PASSWORD> | IsServConta=True", proces.Fereastra(@"^MainForm .*\| ServerClient="));
        }

        [Theory]
        [InlineData("localhost,1", "ion", "Nu există niciun server disponibil pe rețea")]
        [InlineData("localhost", "parola-gresita", "Autentificarea a eșuat, verificați user-ul ion și parola.")]
        public void NiciunServerSauParolaGresita_MesajSiDialogulRamane(string server, string parola, string mesaj)
        {
            // With a single server, an unreachable address gives the no-server message and a wrong
            // password the failed-login message; in both cases the dialog remains open.
            using var proces = Porneste($"[Server]\r\n{server};Server\r\n");
            proces.Autentificare(Dialog, "ion", parola);

            Assert.Contains(mesaj, proces.Mesaj());
            proces.Fereastra("^" + Dialog + "$");
        }

        [Fact]
        public void UtilizatorFaraAccesLaProgram_Respins()
        {
            // With the user's row removed from utilizatori, correct credentials get the same
            // message as a wrong password; finally puts the row back.
            Baza.Valoare("delete from utilizatori where utilizator = @p0", "ion");
            try
            {
                using var proces = Porneste("[Server]\r\nlocalhost;Local\r\n");
                proces.Autentificare(Dialog, "ion", "ion");

                Assert.Contains("Autentificarea a eșuat, verificați user-ul ion și parola.", proces.Mesaj());
            }
            finally
            {
                Baza.Valoare("insert into utilizatori (utilizator) values (@p0)", "ion");
            }
        }

        [Fact]
        public void DoiPasi_CheieNouaCuCodQR_CodGresitRefuzat_UtilizatorulNuSeMaiSchimba_CodBunIntra_CheiaCerutaLaUrmatoarea()
        {
            // A row in wTip2FA makes this login ask for a code; finally clears it and any backup
            // key so other tests sign in in one step.
            Baza.Valoare("insert into dbo.wTip2FA values ('Timp')");
            try
            {
                using (var proces = Porneste("[Server]\r\nlocalhost;Local\r\n"))
                {
                    proces.Autentificare(Dialog, "ion", "ion");
                    proces.Fereastra("^" + Dialog + "$");
                    // The key is the value of the first query parameter of the QR text: a query
                    // ?secret=K&x=y splits to ?secret=K and then gives K.
                    var cheie = new Uri(proces.CodQR()).Query.Split('&')[0].Split('=')[1];

                    // A fixed wrong code must be refused with the OTP message and leave the dialog
                    // open for another try.
                    proces.Scrie("000000");
                    proces.Taste("Return");
                    Assert.Contains("Autentificarea a eșuat, verificați user-ul ion și codul OTP.", proces.Mesaj());
                    proces.Fereastra("^" + Dialog + "$");
                    // A click and a typed character in the dialog must not change the user; the
                    // main form below still shows the same user.
                    proces.Clic(200, 168);
                    proces.Scrie("x");
                    // Totp with its defaults gives the six-digit code for the current 30-second
                    // step, from the Base32 key taken from the QR text.
                    proces.CodOTP(Dialog, new Totp(Base32Encoding.ToBytes(cheie)).ComputeTotp());
                    Assert.Contains("Utilizator=ion |", proces.Fereastra(@"^MainForm .*\| ServerClient="));
                    // The key that let the user in must be the one stored for that user, read back
                    // through wfUNCheieOTP.
                    Assert.Equal(cheie, Baza.Valoare("select dbo.wfUNCheieOTP(@p0)", "ion"));
                }

                using (var proces = Porneste("[Server]\r\nlocalhost;Local\r\n"))
                {
                    proces.Autentificare(Dialog, "ion", "ion");
                    proces.Fereastra("^" + Dialog + "$");
                    // On the second login a key already exists, so no QR text is shown and the
                    // code is computed from the stored key.
                    Assert.Equal(string.Empty, proces.CodQR());

                    proces.Scrie(new Totp(Base32Encoding.ToBytes((string)Baza.Valoare("select dbo.wfUNCheieOTP(@p0)", "ion"))).ComputeTotp());
                    proces.Taste("Return");
                    proces.Fereastra(@"^MainForm .*\| ServerClient=");
                }
            }
            finally
            {
                Baza.Valoare("delete from dbo.wTip2FA; delete from dbo.wCheieOTPBackup");
            }
        }
    }
}
