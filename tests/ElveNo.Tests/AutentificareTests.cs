/*
 * Starts ElveNo.exe with -sa over a PontAutentif.ini written into its folder, logs in through the
 * "Intrare utilizator" dialog with xdotool, and checks either the main form's title, which lists
 * the values it was created with, or the message box shown. Entries with ",1" point at port 1,
 * where nothing answers, to test which server is chosen. Tests that change sa's password or the
 * par and NexusSetup tables put them back in finally.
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
        private const string Dialog = "Intrare utilizator";

        /// <summary>
        /// The ini is written before the start so the program reads it. The caller owns and
        /// disposes the returned Proces.
        /// </summary>
        private static Proces Porneste(string setari)
        {
            var proces = new Proces();
            File.WriteAllText(Path.Combine(proces.Dosar, "PontAutentif.ini"), setari);
            proces.Porneste("ElveNo.exe", "-sa");
            return proces;
        }

        [Fact]
        public void PeServerulPrincipal_FormaPrincipalaPrimesteLogarea_SiSetarileRetinAlegerile()
        {
            using var proces = Porneste("[Principal]\r\n.\\NEXUS;Local\r\n");
            proces.Autentificare(Dialog, "sa", "<sa-password>");

            // One server serves as both local and client, and ParolaSA is the sa password the
            // program connected with.
            Assert.Contains(@"ServerLocal=.\NEXUS | ServerClient=.\NEXUS | Utilizator=sa | Parola=<sa-password> | ParolaSA=<sa-password> | IsServConta=False", proces.Fereastra(@"^ElveNo .*\| ServerClient="));
            // After the login, the program writes the server and user it used back into the ini.
            Assert.Contains("[Ultima[Server]Utilizata]\r\n.\\NEXUS\r\n[Ultima[Utilizator]Utilizata]\r\nsa\r\n", File.ReadAllText(Path.Combine(proces.Dosar, "PontAutentif.ini")));
        }

        [Fact]
        public void ParolaSAActualaRefuzata_ParolaSAVeche_IarUtilizatorulEsteVerificatSiRespins()
        {
            // While sa has the old password, the program must still connect with it, check "ion"
            // and refuse him, leaving the dialog open.
            Baza.ParolaSA(Program.ParolaSA, Program.ParolaSAVeche);
            try
            {
                using var proces = Porneste("[Principal]\r\n.\\NEXUS;Local\r\n");
                proces.Autentificare(Dialog, "ion", "ion");

                Assert.Contains("Utilizatorul \"ion\" nu are acces pe serverul \".\\NEXUS\"", proces.Mesaj());
                proces.Fereastra("^" + Dialog + "$");
            }
            finally
            {
                Baza.ParolaSA(Program.ParolaSAVeche, Program.ParolaSA);
            }
        }

        [Fact]
        public void ServerulPrincipalAlesOprit_UrmatorulPrincipal()
        {
            // ".\NEXUS,1" goes to localhost port 1 and fails, so "(local)", which maps to
            // localhost on port 1433, is the one used for both servers.
            using var proces = Porneste("[Principal]\r\n.\\NEXUS,1;A oprit\r\n(local);B\r\n");
            proces.Autentificare(Dialog, "sa", "<sa-password>");

            Assert.Contains("ServerLocal=(local) | ServerClient=(local) |", proces.Fereastra(@"^ElveNo .*\| ServerClient="));
        }

        [Fact]
        public void ServConta_ClientulEsteCelAles_LocalulPrimulPrincipalCareRaspunde()
        {
            // The BDGJ instance name is dropped, so localhost\BDGJ reaches the same server. The
            // client is the accounting entry, the local server is .\NEXUS (the first principal
            // that answers) and IsServConta is True.
            using var proces = Porneste("[Principal]\r\n.\\NEXUS,1;B oprit\r\n.\\NEXUS;C\r\n[Servere Contabilitate]\r\nlocalhost\\BDGJ;A contabilitate\r\n");
            proces.Autentificare(Dialog, "sa", "<sa-password>");

            Assert.Contains(@"ServerLocal=.\NEXUS | ServerClient=localhost\BDGJ | Utilizator=sa | Parola=<sa-password> | ParolaSA=<sa-password> | IsServConta=True", proces.Fereastra(@"^ElveNo .*\| ServerClient="));
        }

        [Fact]
        public void NiciunServer_MesajSiDialogulRamane()
        {
            using var proces = Porneste("[Principal]\r\n.\\NEXUS,1;Oprit\r\n");
            proces.Autentificare(Dialog, "sa", "<sa-password>");

            Assert.Contains("Nu am reusit conexiunea cu server[ele] NEXUS!", proces.Mesaj());
            proces.Fereastra("^" + Dialog + "$");
        }

        [Fact]
        public void DoiPasi_CheieNouaCuCodQR_CodGresitRefuzat_UtilizatorulNuSeMaiSchimba_CodBunIntra_CheiaCerutaLaUrmatoarea()
        {
            // With this par row present, the login asks for a one-time code after the password.
            Baza.Valoare("insert into par values ('UC', 'OTP', 1, '1')");
            try
            {
                using (var proces = Porneste("[Principal]\r\n.\\NEXUS;Local\r\n"))
                {
                    proces.Autentificare(Dialog, "sa", "<sa-password>");
                    proces.Fereastra("^" + Dialog + "$");
                    // The QR text is read as a URI, and the value of its first query parameter is
                    // used as the Base32 TOTP key.
                    var cheie = new Uri(proces.CodQR()).Query.Split('&')[0].Split('=')[1];

                    proces.Scrie("000000");
                    proces.Taste("Return");
                    Assert.Contains("Nu am putut efectua conexiunea pentru utilizatorul \"sa\"", proces.Mesaj());
                    proces.Fereastra("^" + Dialog + "$");
                    // Typing into the user field here must not change the user, as the later
                    // "Utilizator=sa" check shows.
                    proces.Clic(200, 168);
                    proces.Scrie("x");
                    // CodOTP clears the code field and types the key's current code.
                    proces.CodOTP(Dialog, new Totp(Base32Encoding.ToBytes(cheie)).ComputeTotp());
                    Assert.Contains("Utilizator=sa |", proces.Fereastra(@"^ElveNo .*\| ServerClient="));
                    // The key shown in the QR code is the one stored for sa.
                    Assert.Equal(cheie, Baza.Valoare("select cheie from NexusSetup where utilizator = @p0", "sa"));
                }

                using (var proces = Porneste("[Principal]\r\n.\\NEXUS;Local\r\n"))
                {
                    proces.Autentificare(Dialog, "sa", "<sa-password>");
                    proces.Fereastra("^" + Dialog + "$");
                    // The second login shows no QR code; the stored key's current code lets sa in.
                    Assert.Equal(string.Empty, proces.CodQR());

                    proces.Scrie(new Totp(Base32Encoding.ToBytes((string)Baza.Valoare("select cheie from NexusSetup where utilizator = @p0", "sa"))).ComputeTotp());
                    proces.Taste("Return");
                    proces.Fereastra(@"^ElveNo .*\| ServerClient=");
                }
            }
            finally
            {
                // Removes the par row and every NexusSetup row, so later logins ask for no code.
                Baza.Valoare("delete from par where par = 'OTP'; delete from NexusSetup");
            }
        }
    }
}
