/*
 * Shows a borderless login dialog that picks a SQL Server from an INI file and uses
 * Program.CheckConnection to test whether it can connect to it with the stored sa password,
 * falling back to an older password and, for main servers, to other main servers. Then it checks
 * the user's own credentials against the chosen client server. The last server and user are
 * written back to the INI file and read again on the next start. If the database reports
 * time-based 2FA, the form switches to a second phase: a second OK click must supply a valid TOTP
 * code for a stored or newly generated key. Callers read ServerLocal, ServerClient, User, Parola,
 * IsServConta and CodLimba once DialogResult is OK.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using OtpNet;
using SkiaSharp;
using SkiaSharp.QrCode;
using SkiaSharp.QrCode.Image;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Nexus
{
    internal class LoginForm : Form
    {
        /// <summary>
        /// Path of the settings INI file given to the constructor. Every INI read and write goes
        /// through it, except the language code, which comes from locale.ini.
        /// </summary>
        private readonly string _fisierIni;
        /// <summary>
        /// Servers from the INI file, sorted by Denumire and bound to comboServere. Login mutates
        /// these objects by replacing a localhost or empty Adresa with the machine name.
        /// </summary>
        private readonly List<Server> _servere;
        /// <summary>
        /// Base32 TOTP key loaded or generated in phase 1 and checked in phase 2. cheieOtpGenerata
        /// marks a key created here, which phase 2 must insert into the backup table after a valid
        /// code.
        /// </summary>
        private string cheieOtp;
        private bool cheieOtpGenerata;
        private IContainer components = null;
        private PictureBox pictureBox1;
        private Label label2;
        private Panel panel2;
        private Label intrareUtilizatorLabel;
        private ComboBox comboServere;
        private TextBox txtParola;
        private Label parolaLabel;
        private TextBox txtUtilizator;
        private Button okButton;
        private Label label1;
        private Button cancelButton;
        private Label serverLabel;
        private Label utilizatorLabel;
        private TextBox txtOTP;
        private Label lblCodOTP;
        private PictureBox boxQR;
        private Label lblQR;
        private Label label3;

        /// <summary>
        /// Win32 profile API. GetPrivateProfileSection fills the buffer with null-separated
        /// "key=value" strings followed by an extra null.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string defVal, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        private static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileSection(string lpAppName, byte[] lpszReturnBuffer, int nSize, string lpFileName);
        [DllImport("kernel32")]
        private static extern bool WritePrivateProfileSection(string lpAppName, string lpString, string lpFileName);

        /// <summary>
        /// The form has no border, so Size equals the client area and each size crops the 648x416
        /// layout. At 257 px high, the buttons at y 219..246 fit but the OTP row does not. At 286
        /// px, buttons moved to y 248..275 fit below the OTP box. The large size also shows the QR
        /// box at x 366 and the text under it.
        /// </summary>
        private readonly Size _sizeMic = new(366, 257);
        private readonly Size _sizeNormal = new(366, 286);
        private readonly Size _sizeMare = new(648, 416);

        /// <summary>
        /// 1 means user, password and server are being checked; 2 means the form waits for an OTP
        /// code. okButton_Click branches on this value.
        /// </summary>
        private byte fazaAutentificare = 1;

        public LoginForm(bool isSenior, string fisierSetariIni)
        {
            InitializeComponent();

            // Moves the buttons 33 px under the password box (186 + 33 = 219) so they sit above
            // the hidden OTP row. Phase 1 later moves them under txtOTP.
            okButton.Location = new Point(okButton.Location.X, txtParola.Location.Y + 33);
            cancelButton.Location = new Point(cancelButton.Location.X, txtParola.Location.Y + 33);
            Size = _sizeMic;

            _fisierIni = fisierSetariIni;
            label2.Text = Program.AppName;
            comboServere.MouseWheel += new MouseEventHandler(ComboServere_MouseWheel);

            // A senior launch swaps the icon, the logo image and the title text.
            if (isSenior)
            {
                // Logo CalroDex
                using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"{nameof(Nexus)}.Imagini.CalroDex 20 gray.ico");
                Icon = new Icon(stream);
                // Imaginea citeste din flux cat timp exista, deci fluxul ramane deschis
                Stream stream2 = Assembly.GetExecutingAssembly().GetManifestResourceStream($"{nameof(Nexus)}.Imagini.CalroDex 135x37.jpg");
                pictureBox1.Image = Image.FromStream(stream2);
                pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
                pictureBox1.Top = pictureBox1.Top - 7;
                label2.ForeColor = Color.Black;
                // Placed after AutoSize has resized the logo, so the title starts 3 px right of
                // the logo's actual width.
                label2.Left = pictureBox1.Left + pictureBox1.Width + 3;
                label2.Text = "S E N I O R";
            }

            // Servere
            _servere = GetServersFromFile(_fisierIni);
            // Display and value members are set before DataSource, so items show Denumire and
            // SelectedValue compares against Adresa.
            comboServere.DisplayMember = "Denumire";
            comboServere.ValueMember = "Adresa";
            comboServere.DataSource = _servere;

            // Server ultim folist
            string serverName = GetLastUsedServer();
            if (serverName != string.Empty)
            {
                // If no item has this Adresa, the selection can stay at -1; the next check then
                // falls back to the first item. GetServersFromFile adds a default localhost entry
                // when no main server is listed, so index 0 exists.
                comboServere.SelectedValue = serverName;
            }
            if (comboServere.SelectedIndex < 0)
            {
                comboServere.SelectedIndex = 0;
            }

            // Utilizator ultim folist
            string utilizator = GetLastUsedUser();
            if (utilizator != string.Empty)
            {
                txtUtilizator.Text = utilizator;
                // Focus here may be lost before the form is shown; OnShown repeats the focus
                // choice.
                txtParola.Focus();
            }

            AcceptButton = okButton;
            CancelButton = cancelButton;

            // Cod limba
            CodLimba = GetCodLimba();
            // Any language code other than RO, including an empty value, switches the labels to
            // English.
            if (CodLimba != "RO")
            {
                intrareUtilizatorLabel.Text = "Login";
                serverLabel.Text = "Server";
                utilizatorLabel.Text = "User";
                parolaLabel.Text = "Password";
            }

            // SystemEvents is static and holds this handler, so OnClosed removes it again.
            SystemEvents.SessionEnded += SystemEvents_SessionEnded;
        }

        public string ServerLocal { get; private set; }
        public string ServerClient { get; private set; }
        /// <summary>
        /// Both getters trim, so leading or trailing spaces never reach the connection checks.
        /// </summary>
        public string User { get => txtUtilizator.Text.Trim(); private set => txtUtilizator.Text = value; }
        public string Parola { get => txtParola.Text.Trim(); private set => txtParola.Text = value; }
        /// <summary>
        /// True only when the selected item is a Server whose type is ServConta.
        /// </summary>
        public bool IsServConta => comboServere.SelectedItem != null
            && (comboServere.SelectedItem as Server).TipServer == TipServer.ServConta;
        public string CodLimba { get; private set; }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Setting TopMost on and then off brings the dialog to the front without keeping it
            // above other windows.
            TopMost = true;
            TopMost = false;
            // The checks run in order and the last one that matches wins. With a selected server,
            // focus goes to the user box; with a user filled in, to the password; with a password
            // filled in, to OK.
            if (comboServere.SelectedItem != null)
            {
                txtUtilizator.Focus();
            }
            if (!string.IsNullOrEmpty(txtUtilizator.Text))
            {
                txtParola.Focus();
            }
            if (!string.IsNullOrEmpty(txtParola.Text))
            {
                okButton.Focus();
            }
        }
        /// <summary>
        /// Marks wheel events as handled, so scrolling over the closed combo does not change the
        /// server.
        /// </summary>
        private void ComboServere_MouseWheel(object sender, MouseEventArgs e) => ((HandledMouseEventArgs)e).Handled = true;
        /// <summary>
        /// Reads the Server, ServereOptional and ServereAccounting sections into main, optional and
        /// ServConta servers. Lines whose parsed address is empty are skipped. From
        /// ServereAccounting, only lines containing ';' are considered.
        /// </summary>
        private List<Server> GetServersFromFile(string fisierIni)
        {
            List<Server> servers = new();

            try
            {
                // Servere Principal
                string adresa, denumire;
                string[] result;

                result = ReadSection(fisierIni, "Server");
                foreach (string linie in result)
                {
                    (adresa, denumire) = ParseAdresaDenumire(linie);
                    if (adresa != string.Empty)
                    {
                        servers.Add(new Server { Adresa = adresa, Denumire = denumire, TipServer = TipServer.Principal });
                    }
                }
                // The localhost default is added only when no main server is listed, so the list
                // always has at least one entry.
                if (servers.Count == 0)
                {
                    servers.Add(new Server { Adresa = "localhost", Denumire = "server implicit", TipServer = TipServer.Principal });
                }

                // Servere Optional
                result = ReadSection(fisierIni, "ServereOptional");
                foreach (string linie in result)
                {
                    (adresa, denumire) = ParseAdresaDenumire(linie);
                    if (adresa != string.Empty)
                    {
                        servers.Add(new Server { Adresa = adresa, Denumire = denumire, TipServer = TipServer.Optional });
                    }
                }

                // Servere ServConta
                foreach (string linie in ReadSection(fisierIni, "ServereAccounting").Where(x => x.Contains(";")))
                {
                    (adresa, denumire) = ParseAdresaDenumire(linie);
                    if (adresa != string.Empty)
                    {
                        servers.Add(new Server { Adresa = adresa, Denumire = denumire, TipServer = TipServer.ServConta });
                    }
                }
            }
            catch (Exception) { throw; }

            // Sorting by Denumire mixes the three types, so list order does not follow section
            // order.
            return servers.OrderBy(x => x.Denumire).ToList();
        }
        /// <summary>
        /// Turns one INI line into an address and display name. For example, "Server=SRV01;Main"
        /// loses its first 7 characters, becomes "SRV01;Main" and splits into ("SRV01", "Main").
        /// "=SRV02/Backup" gives ("SRV02", "Backup"), and "SRV03" alone gives ("SRV03", "SRV03"). A
        /// line starting with \\ returns an empty pair, which callers skip.
        /// </summary>
        private (string Adresa, string Denumire) ParseAdresaDenumire(string linie)
        {
            linie = linie.Trim();
            if (linie.ToLower().StartsWith("server="))
                linie = linie.Remove(0, 7);
            linie = linie.Trim();

            if (linie.StartsWith("="))
                linie = linie.Remove(0, 1);
            linie = linie.Trim();
            if (linie.StartsWith(@"\\"))
                return (string.Empty, string.Empty);

            // RemoveEmptyEntries drops empty pieces, so "A;;B" still yields the name "B".
            var result = linie.Split(new char[] { ';', '/' }, StringSplitOptions.RemoveEmptyEntries);
            string server = result[0].Trim();
            string denumire = result.Length > 1 ? result[1].Trim() : server;

            return (server, denumire);
        }
        private void cancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }
        private void okButton_Click(object sender, EventArgs e)
        {
            if (fazaAutentificare == 1)
            {
                if (string.IsNullOrWhiteSpace(User))
                {
                    MessageBox.Show("User invalid.", "Eroare autentificare", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (string.IsNullOrWhiteSpace(Parola))
                {
                    MessageBox.Show("Parolă invalidă.", "Eroare autentificare", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Logging in as sa is refused unless the process was started with the -sa
                // argument.
                if (User.ToLower() == "sa" && !Environment.GetCommandLineArgs().Contains("-sa"))
                {
                    MessageBox.Show($"Autentificarea cu {User} este dezactivată." + Environment.NewLine + Environment.NewLine +
                        "Programul va inchide.", Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                Server selectedServer = comboServere.SelectedItem as Server;
                ServerLocal = null;
                ServerClient = null;
                bool isConnected = false;

                // This changes the Server object inside _servere, so the Adresa lookup in the
                // failure message later finds it by the machine name.
                if (selectedServer.Adresa == "localhost" || selectedServer.Adresa == string.Empty)
                {
                    selectedServer.Adresa = Environment.MachineName;
                }

                // When the user types the sa login, the typed password becomes the sa password
                // used by the checks below.
                if (User.Trim().ToLower() == "sa")
                {
                    Program.ParolaSA = Parola;
                }

                // Conectarea pe server
                switch (selectedServer.TipServer)
                {
                    case TipServer.Principal:

                        // Server curent
                        string ParolaSA1 = Program.ParolaSA;
                        // For a non-sa user, a failed check is retried with the older sa password.
                        // Whichever password works is saved back to Program.ParolaSA.
                        isConnected = Program.CheckConnection(selectedServer.Adresa, "sa", ParolaSA1, 5);
                        if (!isConnected && User.Trim().ToLower() != "sa")
                        {
                            ParolaSA1 = Program.ParolaSAVeche;
                            isConnected = Program.CheckConnection(selectedServer.Adresa, "sa", ParolaSA1, 5);
                        }
                        if (isConnected)
                        {
                            Program.ParolaSA = ParolaSA1;
                            ServerLocal = selectedServer.Adresa;
                            ServerClient = selectedServer.Adresa;
                        }
                        else
                        {
                            // Alt server principal
                            IOrderedEnumerable<Server> alteServerePrincipale = _servere
                                .Where(x => x.TipServer == TipServer.Principal && x != selectedServer)
                                .OrderBy(x => x == selectedServer ? 0 : 1);

                            // Tries the other main servers in list order, each first with the
                            // current and then, for non-sa users, with the older sa password. The
                            // first reachable one becomes both ServerLocal and ServerClient.
                            foreach (Server server in alteServerePrincipale)
                            {
                                if (server.Adresa == "localhost" || server.Adresa == string.Empty)
                                {
                                    server.Adresa = Environment.MachineName;
                                }

                                isConnected = Program.CheckConnection(server.Adresa, "sa", Program.ParolaSA, 5);
                                if (isConnected)
                                {
                                    ServerLocal = server.Adresa;
                                    ServerClient = server.Adresa;
                                    break;
                                }
                                else if (!isConnected && User.Trim().ToLower() != "sa")
                                {
                                    isConnected = Program.CheckConnection(server.Adresa, "sa", Program.ParolaSAVeche, 5);
                                    if (isConnected)
                                    {
                                        Program.ParolaSA = Program.ParolaSAVeche;
                                        ServerLocal = server.Adresa;
                                        ServerClient = server.Adresa;
                                        break;
                                    }
                                }
                            }
                        }

                        break;

                    // Optional servers have no fallback. If the chosen one is unreachable,
                    // ServerLocal stays null and the dialog reports that no server is available.
                    case TipServer.Optional:

                        // Server curent
                        string ParolaSA2 = Program.ParolaSA;
                        isConnected = Program.CheckConnection(selectedServer.Adresa, "sa", ParolaSA2, 5);
                        if (!isConnected && User.Trim().ToLower() != "sa")
                        {
                            ParolaSA2 = Program.ParolaSAVeche;
                            isConnected = Program.CheckConnection(selectedServer.Adresa, "sa", ParolaSA2, 5);
                        }
                        if (isConnected)
                        {
                            Program.ParolaSA = ParolaSA2;
                            ServerLocal = selectedServer.Adresa;
                            ServerClient = selectedServer.Adresa;
                        }

                        break;

                    case TipServer.ServConta:

                        // Server curent
                        string ParolaSA3 = Program.ParolaSA;
                        isConnected = Program.CheckConnection(selectedServer.Adresa, "sa", ParolaSA3, 5);
                        if (!isConnected && User.Trim().ToLower() != "sa")
                        {
                            ParolaSA3 = Program.ParolaSAVeche;
                            isConnected = Program.CheckConnection(selectedServer.Adresa, "sa", ParolaSA3, 5);
                        }
                        if (isConnected)
                        {
                            Program.ParolaSA = ParolaSA3;
                            ServerClient = selectedServer.Adresa;
                        }

                        // Alt server principal
                        IEnumerable<Server> serverePrincipale = _servere.Where(x => x.TipServer == TipServer.Principal);
                        foreach (Server server in serverePrincipale)
                        {
                            if (server.Adresa == "localhost" || server.Adresa == string.Empty)
                            {
                                server.Adresa = Environment.MachineName;
                            }

                            isConnected = Program.CheckConnection(server.Adresa, "sa", ParolaSA3, 5);
                            if (isConnected)
                            {
                                ServerLocal = server.Adresa;
                                break;
                            }
                        }

                        break;
                }

                // ServerLocal is checked first, so a reachable ServConta server with no reachable
                // main server still reports that no server is available.
                if (ServerLocal == null)
                {
                    MessageBox.Show("Nu există niciun server disponibil pe rețea, programul va fi închis.", Program.AppName);
                    return;
                }
                if (ServerClient == null)
                {
                    MessageBox.Show("Serverul nu este disponibil pe rețea, programul va fi închis.", Program.AppName);
                    return;
                }

                // Conectarea utilizatorului pe server
                isConnected = Program.CheckConnection(ServerClient, User, Parola, 5);
                if (!isConnected)
                {
                    string denumire = _servere.First(x => x.Adresa == ServerClient).Denumire;
                    MessageBox.Show($"Autentificarea a eșuat, verificați user-ul {User} și parola.{Environment.NewLine}" +
                        $"Programul se va conecta pe serverul {ServerClient} - {denumire} sau alt server disponibil.{Environment.NewLine}" +
                        "Aplicația Nexus se va închide.", Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Salveaza ultimele selectii de server si utilizator
                SetLastUsedServer(selectedServer.Adresa);
                SetLastUsedUser(txtUtilizator.Text);

                // Verificam daca e folosit 2FA
                using SqlConnection cnn = new(Program.GetConnectionString(ServerClient, "sa", Program.ParolaSA, 15));
                using SqlCommand cmd = cnn.CreateCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "SELECT dbo.wfUN2FA()";
                cnn.Open();
                var tipAutentificare2FA = cmd.ExecuteScalar() as string;
                if (tipAutentificare2FA == "Timp")
                {
                    // Deschidem casetele aferente OTP
                    lblCodOTP.Visible = true;
                    txtOTP.Visible = true;
                    // Buttons move 33 px under the OTP box and the form grows to the normal size
                    // so the OTP row becomes visible.
                    okButton.Location = new Point(okButton.Location.X, txtOTP.Location.Y + 33);
                    cancelButton.Location = new Point(cancelButton.Location.X, txtOTP.Location.Y + 33);
                    Size = _sizeNormal;
                    txtOTP.Focus();

                    // Luam cheia de OTP
                    cmd.CommandText = "SELECT dbo.wfUNCheieOTP(@aUtilizator)";
                    cmd.Parameters.Add(new SqlParameter("@aUtilizator", User));
                    cheieOtp = cmd.ExecuteScalar() as string;
                    if (cheieOtp is null)
                    {
                        // Generam cheia de OTP daca nu exista
                        cheieOtp = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
                        cheieOtpGenerata = true;

                        // Afisam QR-ul
                        string url = new OtpUri(
                                OtpType.Totp,
                                cheieOtp,
                                User,
                                "CalroDex").ToString();
                        var ms = new MemoryStream();
                        // Renders a 256x256 BMP QR code into the memory stream with the lowest
                        // error-correction level. The stream is not disposed, as with the logo
                        // stream above.
                        new QrCode(url, new Vector2Slim(256, 256), SKEncodedImageFormat.Bmp).GenerateImage(ms, true, ECCLevel.L);
                        boxQR.Image = Image.FromStream(ms);
                        lblQR.Visible = true;
                        boxQR.Visible = true;
                        Size = _sizeMare;
                        CenterToScreen();
                    }

                    // Codul OTP se cere pentru utilizatorul, parola si serverul deja verificate
                    txtUtilizator.ReadOnly = true;
                    txtParola.ReadOnly = true;
                    comboServere.Enabled = false;

                    // The dialog stays open; the next OK click runs the phase 2 branch.
                    fazaAutentificare = 2;
                    return;
                }
            }

            // Autentifcare cu 2FA
            if (fazaAutentificare == 2)
            {
                // OtpNet's Totp defaults to 30-second steps and 6 digits. VerificationWindow(1, 1)
                // accepts the previous, current and next step, tolerating roughly 30 seconds of
                // clock drift either way.
                var totp = new Totp(Base32Encoding.ToBytes(cheieOtp));
                if (!totp.VerifyTotp(txtOTP.Text.Trim(), out _, new VerificationWindow(1, 1)))
                {
                    MessageBox.Show(
                        $"Autentificarea a eșuat, verificați user-ul {User} și codul OTP.{Environment.NewLine}" +
                        $"Programul se va conecta pe serverul {ServerClient} sau alt server disponibil.{Environment.NewLine}" +
                        "Aplicația Nexus se va închide.",
                        Program.AppName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // Inregistram userul win in backup pentru viitoarele sesiuni cu 2FA
                if (cheieOtpGenerata)
                {
                    using SqlConnection cnn = new(Program.GetConnectionString(ServerClient, "sa", Program.ParolaSA, 15));
                    using SqlCommand cmd = cnn.CreateCommand();

                    cmd.Parameters.Add(new SqlParameter("@aUtilizator", User));
                    cmd.Parameters.Add(new SqlParameter("@aCheie", cheieOtp));
                    cmd.CommandText = "INSERT INTO dbo.wCheieOTPBackup VALUES(@aUtilizator,@aCheie)";
                    cnn.Open();
                    cmd.ExecuteNonQuery();
                }
            }

            // Login reusit
            DialogResult = DialogResult.OK;
        }
        /// <summary>
        /// Returns the raw lines of one INI section, with comment lines included. The buffer is as
        /// large as the file, since the section cannot hold more than the file does. The returned
        /// length counts up to, but not including, the final null. For example, "a=1\0b=2\0\0"
        /// returns 8; dropping one more character gives "a=1\0b=2", which splits into two entries.
        /// A missing section returns 0 and an empty array. Non-ASCII bytes decode as '?'.
        /// </summary>
        private string[] ReadSection(string iniFile, string section)
        {
            var rezultat = Array.Empty<string>();
            // FileInfo.Length throws FileNotFoundException if the INI file does not exist.
            byte[] buffer = new byte[new FileInfo(iniFile).Length];
            int length = GetPrivateProfileSection(section, buffer, buffer.Length, iniFile);
            if (length > 0)
                rezultat = Encoding.ASCII.GetString(buffer, 0, length - 1).Split('\0');
            return rezultat;
        }
        /// <summary>
        /// Ending the Windows session cancels the login the same way the Cancel button does.
        /// </summary>
        private void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
        {
            cancelButton_Click(null, null);
        }

        /// <summary>
        /// Citește din setari.ini ultimul sever folosit
        /// </summary>
        private string GetLastUsedServer()
        {
            string result = string.Empty;

            // Lines starting with ';' are INI comments and are skipped before the first entry is
            // taken.
            var serverList = ReadSection(_fisierIni, "UserServer")
                .Where(x => !x.StartsWith(";"))
                .ToArray();

            if (serverList.Length > 0)
            {
                var pair = serverList[0].Split(new char[] { '=' }, 2);
                // SetLastUsedServer writes a bare value with no '=', so the whole line is
                // returned. A "key=value" line instead returns the part after the first '='.
                result = pair.Length == 2 ? pair[1] : pair[0];
            }

            return result;
        }

        /// <summary>
        /// Citește din setari.ini ultimul user folosit
        /// </summary>
        private string GetLastUsedUser()
        {
            string result = string.Empty;

            // Unlike the server section, comment lines here are not filtered out, so a leading ';'
            // line would be returned as the user.
            var userList = ReadSection(_fisierIni, "UserNume");
            if (userList.Length > 0)
            {
                var pair = userList[0].Split(new char[] { '=' }, 2);
                result = pair.Length == 2 ? pair[1] : pair[0];
            }

            return result;
        }

        /// <summary>
        /// Scrie in setari.ini serverul
        /// </summary>
        private void SetLastUsedServer(string value)
        {
            // The machine name is stored as "localhost", the same address a fresh read of the INI
            // gives the default entry, so SelectedValue can match it on the next start.
            if (value.ToLower() == "localhost" || value.ToLower() == Environment.MachineName.ToLower())
            {
                value = "localhost";
            }

            // A null key deletes the whole section, then the section is written back with the
            // value as its only line.
            WritePrivateProfileString("UserServer", null, null, _fisierIni);
            WritePrivateProfileSection("UserServer", value, _fisierIni);
        }

        /// <summary>
        /// Scrie in setari.ini user-ul
        /// </summary>
        private void SetLastUsedUser(string value)
        {
            WritePrivateProfileString("UserNume", null, null, _fisierIni);
            WritePrivateProfileSection("UserNume", value, _fisierIni);
        }

        private string GetCodLimba()
        {
            // locale.ini is read from the program folder, not the settings file. If [Intl]
            // sLanguage is missing, the code defaults to "RO"; a value like "en " becomes "EN".
            string file = Path.Combine(Application.StartupPath, "locale.ini");
            StringBuilder sb = new(255);
            _ = GetPrivateProfileString("Intl", "sLanguage", "RO", sb, 255, file);
            string result = sb.ToString().Trim().ToUpper();

            return result;
        }

        /// <summary>
        /// Removes the static SessionEnded handler so SystemEvents no longer references this closed
        /// form.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            SystemEvents.SessionEnded -= SystemEvents_SessionEnded;
        }
        /// <summary>
        /// Disposes the components container (when set) along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code
        /// <summary>
        /// Lays out every control at full size, 648x416. The constructor then shrinks the form to
        /// the small size, hiding the OTP row, the QR box and its text until phase 1 needs them.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(LoginForm));
            pictureBox1 = new PictureBox();
            label2 = new Label();
            panel2 = new Panel();
            intrareUtilizatorLabel = new Label();
            comboServere = new ComboBox();
            txtParola = new TextBox();
            parolaLabel = new Label();
            txtUtilizator = new TextBox();
            okButton = new Button();
            label1 = new Label();
            cancelButton = new Button();
            serverLabel = new Label();
            utilizatorLabel = new Label();
            txtOTP = new TextBox();
            lblCodOTP = new Label();
            boxQR = new PictureBox();
            lblQR = new Label();
            label3 = new Label();
            ((ISupportInitialize)pictureBox1).BeginInit();
            panel2.SuspendLayout();
            ((ISupportInitialize)boxQR).BeginInit();
            SuspendLayout();
            // 
            // pictureBox1
            // 
            pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
            pictureBox1.Location = new Point(12, 7);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(72, 68);
            pictureBox1.TabIndex = 14;
            pictureBox1.TabStop = false;
            // 
            // label2
            // 
            label2.Font = new Font("Segoe UI", 13F, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Point);
            label2.ForeColor = Color.FromArgb(17, 104, 159);
            label2.Location = new Point(98, 29);
            label2.Name = "label2";
            label2.Size = new Size(128, 24);
            label2.TabIndex = 0;
            label2.Text = "Nexus";
            // 
            // panel2
            // 
            panel2.BackColor = Color.White;
            panel2.Controls.Add(pictureBox1);
            panel2.Controls.Add(label2);
            panel2.Location = new Point(1, 1);
            panel2.Name = "panel2";
            panel2.Size = new Size(365, 83);
            panel2.TabIndex = 0;
            // 
            // intrareUtilizatorLabel
            // 
            intrareUtilizatorLabel.AutoSize = true;
            intrareUtilizatorLabel.BackColor = Color.Transparent;
            intrareUtilizatorLabel.FlatStyle = FlatStyle.Flat;
            intrareUtilizatorLabel.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            intrareUtilizatorLabel.Location = new Point(12, 95);
            intrareUtilizatorLabel.Name = "intrareUtilizatorLabel";
            intrareUtilizatorLabel.Size = new Size(145, 14);
            intrareUtilizatorLabel.TabIndex = 1;
            intrareUtilizatorLabel.Text = "Autentificare utilizator";
            intrareUtilizatorLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // comboServere
            // 
            comboServere.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            comboServere.AutoCompleteSource = AutoCompleteSource.ListItems;
            comboServere.DropDownStyle = ComboBoxStyle.DropDownList;
            comboServere.DropDownWidth = 279;
            comboServere.FlatStyle = FlatStyle.System;
            comboServere.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            comboServere.FormattingEnabled = true;
            comboServere.Location = new Point(89, 128);
            comboServere.Name = "comboServere";
            comboServere.Size = new Size(254, 22);
            comboServere.TabIndex = 4;
            // 
            // txtParola
            // 
            txtParola.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            txtParola.Location = new Point(89, 186);
            txtParola.Margin = new Padding(0);
            txtParola.MaxLength = 0;
            txtParola.Name = "txtParola";
            txtParola.PasswordChar = '*';
            txtParola.PlaceholderText = "password";
            txtParola.Size = new Size(254, 22);
            txtParola.TabIndex = 8;
            // 
            // parolaLabel
            // 
            parolaLabel.AutoSize = true;
            parolaLabel.BackColor = Color.Transparent;
            parolaLabel.FlatStyle = FlatStyle.Flat;
            parolaLabel.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            parolaLabel.Location = new Point(16, 190);
            parolaLabel.Name = "parolaLabel";
            parolaLabel.Size = new Size(47, 14);
            parolaLabel.TabIndex = 7;
            parolaLabel.Text = "Parolă";
            parolaLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // txtUtilizator
            // 
            txtUtilizator.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            txtUtilizator.Location = new Point(89, 157);
            txtUtilizator.Margin = new Padding(0);
            txtUtilizator.MaxLength = 0;
            txtUtilizator.Name = "txtUtilizator";
            txtUtilizator.PlaceholderText = "username";
            txtUtilizator.Size = new Size(254, 22);
            txtUtilizator.TabIndex = 6;
            // 
            // okButton
            // 
            okButton.AllowDrop = true;
            okButton.BackColor = Color.White;
            okButton.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point);
            okButton.Image = (Image)resources.GetObject("okButton.Image");
            okButton.ImageAlign = ContentAlignment.MiddleLeft;
            okButton.Location = new Point(166, 248);
            okButton.Name = "okButton";
            okButton.Padding = new Padding(3, 0, 0, 0);
            okButton.Size = new Size(80, 27);
            okButton.TabIndex = 11;
            okButton.Text = "OK";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += okButton_Click;
            // 
            // label1
            // 
            label1.BackColor = Color.FromArgb(101, 147, 207);
            label1.Location = new Point(16, 117);
            label1.Name = "label1";
            label1.Size = new Size(200, 1);
            label1.TabIndex = 2;
            // 
            // cancelButton
            // 
            cancelButton.AllowDrop = true;
            cancelButton.BackColor = Color.Transparent;
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point);
            cancelButton.Image = (Image)resources.GetObject("cancelButton.Image");
            cancelButton.ImageAlign = ContentAlignment.MiddleLeft;
            cancelButton.Location = new Point(253, 248);
            cancelButton.Name = "cancelButton";
            cancelButton.Padding = new Padding(3, 0, 0, 0);
            cancelButton.Size = new Size(90, 27);
            cancelButton.TabIndex = 12;
            cancelButton.Text = "Anulare";
            cancelButton.UseVisualStyleBackColor = false;
            cancelButton.Click += cancelButton_Click;
            // 
            // serverLabel
            // 
            serverLabel.AutoSize = true;
            serverLabel.BackColor = Color.Transparent;
            serverLabel.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            serverLabel.Location = new Point(16, 132);
            serverLabel.Name = "serverLabel";
            serverLabel.Size = new Size(48, 14);
            serverLabel.TabIndex = 3;
            serverLabel.Text = "Server";
            serverLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // utilizatorLabel
            // 
            utilizatorLabel.AutoSize = true;
            utilizatorLabel.BackColor = Color.Transparent;
            utilizatorLabel.FlatStyle = FlatStyle.Flat;
            utilizatorLabel.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            utilizatorLabel.Location = new Point(16, 161);
            utilizatorLabel.Name = "utilizatorLabel";
            utilizatorLabel.Size = new Size(63, 14);
            utilizatorLabel.TabIndex = 5;
            utilizatorLabel.Text = "Utilizator";
            utilizatorLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // txtOTP
            // 
            txtOTP.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            txtOTP.Location = new Point(89, 215);
            txtOTP.Margin = new Padding(0);
            txtOTP.MaxLength = 0;
            txtOTP.Name = "txtOTP";
            txtOTP.PasswordChar = '*';
            txtOTP.PlaceholderText = "cod OTP";
            txtOTP.Size = new Size(254, 22);
            txtOTP.TabIndex = 10;
            txtOTP.Visible = false;
            // 
            // lblCodOTP
            // 
            lblCodOTP.AutoSize = true;
            lblCodOTP.BackColor = Color.Transparent;
            lblCodOTP.FlatStyle = FlatStyle.Flat;
            lblCodOTP.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            lblCodOTP.Location = new Point(16, 219);
            lblCodOTP.Name = "lblCodOTP";
            lblCodOTP.Size = new Size(61, 14);
            lblCodOTP.TabIndex = 9;
            lblCodOTP.Text = "Cod OTP";
            lblCodOTP.TextAlign = ContentAlignment.MiddleLeft;
            lblCodOTP.Visible = false;
            // 
            // boxQR
            // 
            boxQR.BackColor = Color.White;
            boxQR.Location = new Point(366, 1);
            boxQR.Name = "boxQR";
            boxQR.Size = new Size(280, 284);
            boxQR.SizeMode = PictureBoxSizeMode.Zoom;
            boxQR.TabIndex = 29;
            boxQR.TabStop = false;
            boxQR.Visible = false;
            // 
            // lblQR
            // 
            lblQR.BackColor = Color.Transparent;
            lblQR.FlatStyle = FlatStyle.Flat;
            lblQR.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            lblQR.Location = new Point(1, 295);
            lblQR.Name = "lblQR";
            lblQR.Size = new Size(645, 118);
            lblQR.TabIndex = 30;
            lblQR.Text = resources.GetString("lblQR.Text");
            lblQR.Visible = false;
            // 
            // label3
            // 
            label3.BackColor = Color.FromArgb(101, 147, 207);
            label3.Location = new Point(16, 289);
            label3.Name = "label3";
            label3.Size = new Size(618, 1);
            label3.TabIndex = 31;
            // 
            // LoginForm
            // 
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(216, 236, 251);
            ClientSize = new Size(648, 416);
            ControlBox = false;
            Controls.Add(label3);
            Controls.Add(lblQR);
            Controls.Add(boxQR);
            Controls.Add(txtOTP);
            Controls.Add(lblCodOTP);
            Controls.Add(intrareUtilizatorLabel);
            Controls.Add(comboServere);
            Controls.Add(txtParola);
            Controls.Add(parolaLabel);
            Controls.Add(txtUtilizator);
            Controls.Add(okButton);
            Controls.Add(label1);
            Controls.Add(cancelButton);
            Controls.Add(serverLabel);
            Controls.Add(utilizatorLabel);
            Controls.Add(panel2);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon)resources.GetObject("$this.Icon");
            KeyPreview = true;
            Name = "LoginForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Autentificare utilizator";
            ((ISupportInitialize)pictureBox1).EndInit();
            panel2.ResumeLayout(false);
            ((ISupportInitialize)boxQR).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
