/*
 * Runs a two-phase login dialog for a SQL Server based program. Phase one checks the typed fields
 * and picks a server from a list built from INI sections. It finds a reachable "sa" connection,
 * trying the current password and then the older one. It sets ServerLocal and ServerClient, tests
 * the user's own credentials and saves the last server and user back to the INI file. If the
 * database turns on the OTP flag, the form shows an OTP field, loads or creates a TOTP key
 * (showing a QR code for a new one) and waits for a second OK click. Phase two checks the code and
 * stores a new key. Along the way the form writes Program.ParolaSA, which other code reads.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Nexus.Classes;
using OtpNet;
using SkiaSharp.QrCode.Image;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Nexus
{
    internal class LoginForm : Form
    {
        #region API Win Functions
        /// <summary>
        /// Win32 INI profile functions. ReadSection, GetCodLimba and the SetLastUsed methods use
        /// them to read and write the settings files.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string defVal, System.Text.StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        private static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileSection(string lpAppName, byte[] lpszReturnBuffer, int nSize, string lpFileName);
        [DllImport("kernel32")]
        private static extern bool WritePrivateProfileSection(string lpAppName, string lpString, string lpFileName);
        #endregion

        /// <summary>
        /// Three window sizes. The small one fits the login fields only, the normal one adds the
        /// OTP row, and the large one adds the QR panel on the right and its text below. The
        /// designer uses the large size and the constructor shrinks the form to the small one.
        /// </summary>
        private readonly Size _sizeMic = new(366, 257);
        private readonly Size _sizeNormal = new(366, 286);
        private readonly Size _sizeMare = new(648, 416);
        /// <summary>
        /// Path of the INI file that holds the server sections and the last-used server and user.
        /// Every INI helper except GetCodLimba reads or writes this file.
        /// </summary>
        private readonly string _fisierIni;
        /// <summary>
        /// Servers bound to the combo, sorted by Denumire. During login, an Adresa of "(Local)" or
        /// empty is rewritten in place to ".".
        /// </summary>
        private readonly List<Server> _servere;
        /// <summary>
        /// Base32 TOTP secret. Phase one reads it from NexusSetup or generates it, and phase two
        /// uses it to check the code.
        /// </summary>
        private string cheieOtp;
        /// <summary>
        /// True only when this session generated cheieOtp. Phase two then inserts the key after the
        /// first valid code, so an unconfirmed key is never stored.
        /// </summary>
        private bool cheieOtpGenerata;

        public LoginForm(bool isSenior, string fisierSetariIni)
        {
            InitializeComponent();

            // Starts with the OTP row hidden, so both buttons sit 33 px below the password box.
            okButton.Location = new Point(okButton.Location.X, txtParola.Location.Y + 33);
            cancelButton.Location = new Point(cancelButton.Location.X, txtParola.Location.Y + 33);
            Size = _sizeMic;

            _fisierIni = fisierSetariIni;
            label2.Text = Program.AppName;
            comboServere.MouseWheel += ComboServere_MouseWheel;

            if (isSenior)
            {
                // The icon stream is disposed once the Icon is built from it.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Nexus.Resources.Images.Menu.program_senior.ico")!) { Icon = new Icon(stream); }
                // Imaginea citeste din flux cat timp exista, deci fluxul ramane deschis
                pictureBox1.Image = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("Nexus.Resources.Images.Menu.ico_senior_logo.png")!);
                // AutoSize lets the logo set its own width. The title label is then placed 3 px to
                // the right of the logo.
                pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
                pictureBox1.Top -= 7;
                label2.ForeColor = Color.Black;
                label2.Left = pictureBox1.Left + pictureBox1.Width + 3;
                label2.Text = "Senior-CLOUD-AMERICAS";
            }

            // DisplayMember and ValueMember are set before DataSource so that SelectedValue
            // matches on Adresa.
            _servere = GetServersFromFile(_fisierIni);
            comboServere.DisplayMember = "Denumire";
            comboServere.ValueMember = "Adresa";
            comboServere.DataSource = _servere;
            // If the saved address is not in the list, SelectedValue leaves the index at -1 and
            // the first entry is chosen instead. Index 0 exists because GetServersFromFile adds a
            // default Principal entry when that section is empty.
            var lastUsedServer = GetLastUsedServer();
            if (lastUsedServer != string.Empty)
                comboServere.SelectedValue = lastUsedServer;
            if (comboServere.SelectedIndex < 0)
                comboServere.SelectedIndex = 0;
            // A remembered user fills the user box and moves the focus to the password box.
            var lastUsedUser = GetLastUsedUser();
            if (lastUsedUser != string.Empty)
            {
                txtUtilizator.Text = lastUsedUser;
                txtParola.Focus();
            }
            AcceptButton = okButton;
            CancelButton = cancelButton;

            // Any code other than "RO" makes the block below overwrite the four label texts with
            // fixed strings.
            CodLimba = GetCodLimba();
            if (CodLimba != "RO") // altfel lectura fisierului a esuat
            {
                intrareUtilizatorLabel.Text = "Autentificare";
                serverLabel.Text = "Locatia";
                utilizatorLabel.Text = "Utilizator";
                parolaLabel.Text = "Parola";
            }

            // SessionEnded is a static event, so the handler is removed in OnClosed; otherwise the
            // form would stay reachable after closing.
            SystemEvents.SessionEnded += SystemEvents_SessionEnded;
        }

        /// <summary>
        /// Both stay null until phase one succeeds. ServerLocal is a Principal server reachable as
        /// "sa", and ServerClient is the server the user logs in to; they differ only for ServConta
        /// servers.
        /// </summary>
        public string ServerLocal { get; private set; }
        public string ServerClient { get; private set; }
        /// <summary>
        /// Both values are trimmed on read, so surrounding spaces never reach a connection attempt.
        /// </summary>
        public string User { get => txtUtilizator.Text.Trim(); private set => txtUtilizator.Text = value; }
        public string Parola { get => txtParola.Text.Trim(); private set => txtParola.Text = value; }
        public bool IsServConta => comboServere.SelectedItem != null && (comboServere.SelectedItem as Server).TipServer == TipServer.ServConta;
        public string CodLimba { get; private set; }
        /// <summary>
        /// 1 means the credential phase and 2 means the OTP phase. okButton_Click branches on this
        /// value.
        /// </summary>
        byte fazaAutentificare = 1;

        /// <summary>
        /// Toggling TopMost brings the dialog to the front without keeping it on top. Each later
        /// Focus call overrides the earlier ones, so focus lands on OK, the password box or the
        /// user box, depending on which fields are already filled.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            TopMost = true;
            TopMost = false;

            if (comboServere.SelectedItem != null) { txtUtilizator.Focus(); }
            if (!string.IsNullOrEmpty(txtUtilizator.Text)) { txtParola.Focus(); }
            if (!string.IsNullOrEmpty(txtParola.Text)) { okButton.Focus(); }
        }
        /// <summary>
        /// The wheel event is marked as handled, so scrolling over the closed combo never changes
        /// the selected server.
        /// </summary>
        private void ComboServere_MouseWheel(object? sender, MouseEventArgs e)
        {
            ((HandledMouseEventArgs)e).Handled = true;
        }

        /// <summary>
        /// Reads the Principal, Optionale and "Servere Contabilitate" sections in that order. From
        /// the accounting section it keeps only lines containing "\BDGJ". The list is then sorted
        /// by Denumire. OrderBy is stable, so equal names keep the section order. A missing INI
        /// file makes ReadSection throw, and the exception reaches the constructor's caller.
        /// </summary>
        private List<Server> GetServersFromFile(string fisierIni)
        {
            var servere = new List<Server>();

            try
            {
                //Principal
                foreach (string line in ReadSection(fisierIni, "Principal"))
                {
                    var (adresa, denumire) = ParseAdresaDenumire(line);
                    if (adresa != string.Empty)
                        servere.Add(new Server { Adresa = adresa, Denumire = denumire, TipServer = TipServer.Principal });
                }
                // This default entry guarantees the list is never empty.
                if (servere.Count == 0)
                    servere.Add(new Server { Adresa = @"(local)\SQLEXPRESS", Denumire = "GC18 - (local)\\SQLEXPRESS", TipServer = TipServer.Principal });

                //Optionale
                foreach (string line in ReadSection(fisierIni, "Optionale"))
                {
                    var (adresa, denumire) = ParseAdresaDenumire(line);
                    if (adresa != string.Empty)
                        servere.Add(new Server { Adresa = adresa, Denumire = denumire, TipServer = TipServer.Optional });
                }

                //Servere Contabilitate
                foreach (string line in ReadSection(fisierIni, "Servere Contabilitate").Where(x => x.Contains("\\BDGJ")))
                {
                    var (adresa, denumire) = ParseAdresaDenumire(line);
                    if (adresa != string.Empty)
                        servere.Add(new Server { Adresa = adresa, Denumire = denumire, TipServer = TipServer.ServConta });
                }
            }
            catch (Exception) { throw; }

            return servere.OrderBy(x => x.Denumire).ToList();
        }
        /// <summary>
        /// Example: "smal.data= srv\BDGJ ; Conta" loses its 10-character prefix and becomes
        /// "srv\BDGJ ; Conta". It then splits into address "srv\BDGJ" and name "Conta". Without a
        /// ';' or '/', the name equals the address. A line starting with ';' returns two empty
        /// strings, which every caller skips.
        /// </summary>
        private (string adresa, string denumire) ParseAdresaDenumire(string linie)
        {
            // Old school => Descrierea serverului =  Adresa de acces la server
            linie = linie.Trim();
            if (linie.ToLower().StartsWith("smal.data="))
                linie = linie.Remove(0, 10);

            linie = linie.Trim();
            if (linie.StartsWith("="))
                linie = linie.Remove(0, 1);

            linie = linie.Trim();
            if (linie.StartsWith(";"))
                return (string.Empty, string.Empty);

            var eticheta = linie.Split(new[] { ';', '/' }, StringSplitOptions.RemoveEmptyEntries);
            var adresa = eticheta[0].Trim();
            var denumire = eticheta.Length > 1 ? eticheta[1].Trim() : adresa;
            return (adresa, denumire);
        }
        private void cancelButton_Click(object sender, EventArgs e) { DialogResult = DialogResult.Cancel; }
        /// <summary>
        /// The first click runs phase one. It either closes with OK, stops with a message or
        /// switches to phase 2. Later clicks only check the OTP code.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            if (fazaAutentificare == 1)
            {
                #region Faza 1

                #region Pre-Validari
                if (string.IsNullOrWhiteSpace(User))
                {
                    _ = MessageBox.Show("Nu ati dat un utilizator!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (string.IsNullOrWhiteSpace(Parola))
                {
                    _ = MessageBox.Show("Nu ati dat o parola!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Logging in as "sa" (in any letter case) requires the "-sa" command line
                // argument.
                if (User.ToLower() == "sa" && !Environment.GetCommandLineArgs().Contains("-sa"))
                {
                    _ = MessageBox.Show($"Pentru a va loga cu utilizatorul \"{User}\" trebuie sa porniti aplicatia cu argumentul \"-sa\"", Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                #endregion

                #region Obtinem server[ele] local[e] & client[e]
                Server selectedServer = (comboServere.SelectedItem as Server)!;
                ServerLocal = null;
                ServerClient = null;
                bool connected = false;

                // "." is the local default SQL Server instance. The assignment changes the Server
                // object inside _servere, so it stays changed.
                if (selectedServer.Adresa == @"(Local)" || selectedServer.Adresa == string.Empty)
                    selectedServer.Adresa = ".";

                // For user "sa", the typed password becomes the sa password used by every check
                // below. The older password is then not tried.
                if (User.Trim().ToLower() == "sa")
                    Program.ParolaSA = Parola;

                // Every server type first tries the selected address with Program.ParolaSA and
                // then, unless the user is "sa", with ParolaSAVeche. The password that worked is
                // saved back to Program.ParolaSA.
                switch (selectedServer.TipServer)
                {
                    case TipServer.Principal:
                        var ps1 = Program.ParolaSA;
                        connected = Program.CheckConnection(selectedServer.Adresa, "sa", ps1, 5);
                        if (!connected && User.Trim().ToLower() != "sa")               // verificare parola veche SA
                        {
                            ps1 = Program.ParolaSAVeche;
                            connected = Program.CheckConnection(selectedServer.Adresa, "sa", ps1, 5);
                        }
                        if (connected)
                        {
                            Program.ParolaSA = ps1;
                            ServerLocal = selectedServer.Adresa;
                            ServerClient = selectedServer.Adresa;
                        }
                        else
                        {
                            // The filter already excludes the selected server, so the sort key is
                            // 1 for every entry and the remaining Principal servers are tried in
                            // list order. The first one that answers becomes both ServerLocal and
                            // ServerClient.
                            foreach (var server in _servere.Where(x => x.TipServer == TipServer.Principal && x != selectedServer).OrderBy(x => x != selectedServer ? 1 : 0))
                            {
                                if (server.Adresa == @"(Local)" || server.Adresa == string.Empty)
                                    server.Adresa = ".";

                                connected = Program.CheckConnection(server.Adresa, "sa", Program.ParolaSA, 5);
                                if (connected)
                                {
                                    ServerLocal = server.Adresa;
                                    ServerClient = server.Adresa;
                                    break;
                                }
                                else if (!connected && User.Trim().ToLower() != "sa") // verificare parola veche SA
                                {
                                    connected = Program.CheckConnection(server.Adresa, "sa", Program.ParolaSAVeche, 5);
                                    if (connected)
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
                    // Optional servers have no fallback. On failure ServerLocal stays null and the
                    // first message below is shown.
                    case TipServer.Optional:
                        var ps2 = Program.ParolaSA;
                        connected = Program.CheckConnection(selectedServer.Adresa, "sa", ps2, 5);
                        if (!connected && User.Trim().ToLower() != "sa")               // verificare parola veche SA
                        {
                            ps2 = Program.ParolaSAVeche;
                            connected = Program.CheckConnection(selectedServer.Adresa, "sa", ps2, 5);
                        }
                        if (connected)
                        {
                            Program.ParolaSA = ps2;
                            ServerLocal = selectedServer.Adresa;
                            ServerClient = selectedServer.Adresa;
                        }
                        break;
                    // ServerClient is the accounting server, while ServerLocal must still be a
                    // reachable Principal server. That search uses ps3, which holds whichever
                    // password was tried last.
                    case TipServer.ServConta:
                        var ps3 = Program.ParolaSA;
                        connected = Program.CheckConnection(selectedServer.Adresa, "sa", ps3, 5);
                        if (!connected && User.Trim().ToLower() != "sa")               // verificare parola veche SA
                        {
                            ps3 = Program.ParolaSAVeche;
                            connected = Program.CheckConnection(selectedServer.Adresa, "sa", ps3, 5);
                        }
                        if (connected)
                        {
                            Program.ParolaSA = ps3;
                            ServerClient = selectedServer.Adresa;
                        }

                        foreach (var server in _servere.Where(x => x.TipServer == TipServer.Principal))
                        {
                            if (server.Adresa == @"(Local)" || server.Adresa == string.Empty)
                                server.Adresa = ".";

                            connected = Program.CheckConnection(server.Adresa, "sa", ps3, 5);
                            if (connected)
                            {
                                ServerLocal = server.Adresa;
                                break;
                            }
                        }
                        break;
                }
                // ServerLocal is checked first, so when both are null the message about the main
                // servers is shown.
                if (ServerLocal == null)
                {
                    _ = MessageBox.Show($"Nu am reusit conexiunea cu server[ele] NEXUS!{Environment.NewLine}Verificati daca serverul e pornit şi daca exista o bază de date Nexus sau Gestinf!", Program.AppName);
                    return;
                }
                if (ServerClient == null)
                {
                    _ = MessageBox.Show($"Nu am reusit conexiunea cu server-ul respectiv!{Environment.NewLine}Verificati daca acesta e pornit!", Program.AppName);
                    return;
                }
                #endregion

                #region Verificam utilizatorul
                // The user's own name and password must open ServerClient. ServerClient always
                // comes from an entry's Adresa, so First finds a match.
                connected = Program.CheckConnection(ServerClient, User, Parola, 5);
                if (!connected)
                {
                    var denumire = _servere.First(x => x.Adresa == ServerClient).Denumire;
                    _ = MessageBox.Show($"Utilizatorul \"{User}\" nu are acces pe serverul \"{ServerClient}\"{Environment.NewLine}Verificati datele de conectare din setarile serverului \"{denumire}\"!", Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                #endregion

                // Memoram alegerile facute
                SetLastUsedServer(selectedServer.Adresa);
                // The selected server's address is saved, even when a fallback Principal server
                // was used. The user text is saved untrimmed.
                SetLastUsedUser(txtUtilizator.Text);

                // Verificam daca trebuie introdus codul OTP
                using (SqlConnection conn = new(Program.GetConnectionString(ServerClient, "sa", Program.ParolaSA, 15)))
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // ExecuteScalar gives null when no row matches, and the "as string" cast turns
                    // other types into null. Only the string "1" turns the OTP step on.
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = "SELECT [valoare] FROM [par] WHERE tip_par = 'UC' AND par ='OTP' AND val_logica = 1";
                    conn.Open();
                    string contine = cmd.ExecuteScalar() as string;
                    if (contine == "1")
                    {
                        lblCodOTP.Visible = true;
                        txtOTP.Visible = true;

                        // Shows the OTP row. The buttons move below it and the window grows to
                        // _sizeNormal.
                        okButton.Location = new Point(okButton.Location.X, txtOTP.Location.Y + 33);
                        cancelButton.Location = new Point(cancelButton.Location.X, txtOTP.Location.Y + 33);
                        Size = _sizeNormal;

                        txtOTP.Focus();

                        // Reuses the open connection and command. Column 1 of the first row for
                        // this user is taken as the stored key.
                        cmd.CommandText = "SELECT * FROM [NexusSetup] WHERE utilizator = @user";
                        cmd.Parameters.Add(new SqlParameter("@user", User));
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            cheieOtp = reader.Read() ? reader[1] as string : null;
                        }
                        // No stored key, so 20 random bytes are created, which encode to 32 base32
                        // characters. The otpauth URI uses SHA1, 6 digits and a 30-second step,
                        // matching the check in phase two. It is drawn as a 256x256 QR image, and
                        // the stream stays open for the image, like the logo's. The form enlarges
                        // and recenters to show it.
                        if (cheieOtp == null)
                        {
                            // Generam o data
                            cheieOtp = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
                            cheieOtpGenerata = true;
                            var otpUri = new OtpUri(OtpType.Totp, cheieOtp, User, "NEXUS", OtpHashMode.Sha1, 6, 30);
                            string otpString = otpUri.ToString();
                            var stream = new MemoryStream();
                            var cod = new QrCode(otpString, new Vector2Slim(256, 256), SkiaSharp.SKEncodedImageFormat.Bmp);
                            cod.GenerateImage(stream, true);
                            boxQR.Image =Image.FromStream(stream);
                            lblQR.Visible = true;
                            boxQR.Visible = true;
                            Size = _sizeMare;
                            CenterToScreen();
                        }

                        // Codul OTP se cere pentru utilizatorul, parola si serverul deja verificate
                        txtUtilizator.ReadOnly = true;
                        txtParola.ReadOnly = true;
                        comboServere.Enabled = false;

                        // Returning with phase 2 keeps the dialog open, so the next OK click goes
                        // straight to OTP verification.
                        fazaAutentificare = 2;
                        return;
                    }
                }
                #endregion

                // Without the OTP flag, phase one alone closes the dialog with OK.
                DialogResult = DialogResult.OK;
                return;
            }
            
            
            #region Verificare OTP
            // VerificationWindow(1, 1) accepts the previous, current and next 30-second step. A
            // code typed within about 30 seconds of drift therefore still passes.
            var otp = new Totp(Base32Encoding.ToBytes(cheieOtp), 30, OtpHashMode.Sha1, 6);
            if (!otp.VerifyTotp(txtOTP.Text.Trim(), out _, new VerificationWindow(1, 1)))
            {
                _ = MessageBox.Show($"Nu am putut efectua conexiunea pentru utilizatorul \"{User}\" cu serverul [{ServerClient}]!\nVerificati ca aria sa aiba permisiunile necesare,\nla parola trebuie adaugat codul OTP la sfarsit\nsau dupa primele 8 caractere", Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Only a key generated in this session is inserted. VALUES without a column list fills
            // the table's columns in their declared order.
            if (cheieOtpGenerata)
            {
                using (SqlConnection conn = new(Program.GetConnectionString(ServerClient, "sa", Program.ParolaSA, 15)))
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.Parameters.Add(new SqlParameter("@user", User));
                    cmd.Parameters.Add(new SqlParameter("@cheie", cheieOtp));
                    cmd.CommandText = "INSERT INTO [NexusSetup] VALUES (@user,@cheie)";
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            #endregion

            DialogResult = DialogResult.OK;
        }

        #region INI functions 
        /// <summary>
        /// The buffer is as large as the whole INI file, which is enough for any one section. The
        /// API returns "k=v" strings separated by NULs and ending with a double NUL; the count
        /// excludes the final NUL. Example: "a=1\0b=2\0\0" returns 8, and the code reads 7 bytes,
        /// which split into ["a=1", "b=2"]. A missing section returns 0, which gives an empty
        /// array.
        /// </summary>
        private string[] ReadSection(string iniFile, string section)
        {
            string[] values = [];
            byte[] buff = new byte[new FileInfo(iniFile).Length];
            int bytesRead = GetPrivateProfileSection(section, buff, buff.Length, iniFile);
            if (bytesRead > 0)
                values = System.Text.Encoding.ASCII.GetString(buff, 0, bytesRead - 1).Split('\0');
            return values;
        }
        /// <summary>
        /// A logoff or shutdown cancels the dialog.
        /// </summary>
        private void SystemEvents_SessionEnded(object? sender, SessionEndedEventArgs? e)
        {
            cancelButton_Click(null, null);
        }
        /// <summary>
        /// Keeps only lines containing "\BDGJ" or ".\NEXUS" and uses the first one. The text after
        /// the first '=' is returned, or the whole line if it has no '='. SetLastUsedServer writes
        /// a bare address, so the whole line comes back.
        /// </summary>
        private string GetLastUsedServer()
        {
            var lastUsedLine = string.Empty;
            string[] lastUsedLines = ReadSection(_fisierIni, "Ultima[Server]Utilizata").Where(x => x.Contains("\\BDGJ") || x.Contains(@".\NEXUS")).ToArray(); //Doar BDGJ si Nexus, momentan
            if (lastUsedLines.Length > 0)
            {
                var tmp = lastUsedLines[0].Split(['='], 2);
                lastUsedLine = tmp.Length == 2 ? tmp[1] : tmp[0];
            }
            return lastUsedLine;
        }
        /// <summary>
        /// Same parsing as GetLastUsedServer, without a filter. An empty or missing section gives
        /// an empty string.
        /// </summary>
        private string GetLastUsedUser()
        {
            var lastUsedLine = string.Empty;
            string[] lastUsedLines = ReadSection(_fisierIni, "Ultima[Utilizator]Utilizata");
            if (lastUsedLines.Length > 0)
            {
                var tmp = lastUsedLines[0].Split(['='], 2);
                lastUsedLine = tmp.Length == 2 ? tmp[1] : tmp[0];
            }
            return lastUsedLine;
        }
        /// <summary>
        /// Writing a null key deletes the whole section, and the section is then rewritten with the
        /// value as its only line. "(local)" and "." are stored as ".\NEXUS", so they pass the read
        /// filter in GetLastUsedServer.
        /// </summary>
        private void SetLastUsedServer(string value)
        {
            if (value.ToLower() == @"(local)" || value.ToLower() == @".")
                value = @".\NEXUS";
            _ = WritePrivateProfileString("Ultima[Server]Utilizata", null, null, _fisierIni);
            _ = WritePrivateProfileSection("Ultima[Server]Utilizata", value, _fisierIni);
        }
        private void SetLastUsedUser(string value)
        {
            _ = WritePrivateProfileString("Ultima[Utilizator]Utilizata", null, null, _fisierIni);
            _ = WritePrivateProfileSection("Ultima[Utilizator]Utilizata", value, _fisierIni);
        }
        /// <summary>
        /// Reads "Cod limba R-R" from section "Diverse" of Nexus.a1 in the startup folder. It falls
        /// back to "RO", reads at most 255 characters and returns the value trimmed and uppercased.
        /// </summary>
        private string GetCodLimba()
        {
            var path = Path.Combine(Application.StartupPath, "Nexus.a1");
            var sb = new System.Text.StringBuilder(255);
            _ = GetPrivateProfileString("Diverse", "Cod limba R-R", "RO", sb, 255, path);
            return sb.ToString().Trim().ToUpper();
        }
        #endregion

        /// <summary>
        /// Unsubscribes the static SessionEnded handler added in the constructor.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            SystemEvents.SessionEnded -= SystemEvents_SessionEnded;
        }

        /// <summary>
        /// Disposes the designer container when one exists, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Designer layout for the large 648x416 size. The OTP row, QR box and QR text start
        /// hidden, and the QR box begins at x=366, just right of the small width. The cancel
        /// button's DialogResult closes the dialog even without its handler.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(LoginForm));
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
            intrareUtilizatorLabel.Text = "Intrare cu utilizator local";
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
            txtParola.PlaceholderText = "Parola";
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
            parolaLabel.Text = "Parola";
            parolaLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // txtUtilizator
            // 
            txtUtilizator.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            txtUtilizator.Location = new Point(89, 157);
            txtUtilizator.Margin = new Padding(0);
            txtUtilizator.MaxLength = 0;
            txtUtilizator.Name = "txtUtilizator";
            txtUtilizator.PlaceholderText = "Utilizator";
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
            okButton.Text = "&OK";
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
            cancelButton.Text = "Renunt&a";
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
            serverLabel.Text = "Locatia";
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
            txtOTP.PlaceholderText = "Codul One Time Password"; ;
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
            Text = "Intrare utilizator";
            ((ISupportInitialize)pictureBox1).EndInit();
            panel2.ResumeLayout(false);
            ((ISupportInitialize)boxQR).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Separator line at y=289. It lies outside the small and normal sizes, so it shows only
        /// with the QR layout.
        /// </summary>
        private Label label3;
        #region Variabile
        /// <summary>
        /// Designer container. InitializeComponent never assigns it, so Dispose disposes it only
        /// when other code has set it.
        /// </summary>
        private System.ComponentModel.IContainer components;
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
        #endregion
    }
}
