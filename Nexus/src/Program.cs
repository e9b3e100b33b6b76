/*
 * Starts the desktop client. The static constructor requires setari.ini next to the executable and
 * hooks the assembly resolver and the unhandled-exception handler. Main then takes login data as
 * JSON from standard input or from the login dialog, and builds sa connection strings for the
 * local and client servers. It checks each database and may replace its own executable with a
 * newer compressed build and relaunch it. It then creates the main form by reflection from a
 * module that ResolveAssembly downloads into the fisier folder whenever the dll table holds
 * different version data. A --second-instance call only forwards one value over a named pipe.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace Nexus
{
    internal class Program
    {
        #region Variabile
        /// <summary>
        /// True when the running assembly name starts with "nomsenior" in any case; it selects the
        /// NomSenior app name, executable name and registry key, and is passed to the main form.
        /// </summary>
        private static bool _isSenior;
        /// <summary>
        /// Both strings are built in Main with the sa login and ParolaSA, not with the user's
        /// credentials.
        /// </summary>
        private static string _localConnectionString;
        private static string _clientConnectionString;
        /// <summary>
        /// Stays null until Main sets it; while null, ResolveAssembly only loads from disk and
        /// never queries the dll table, even though the resolver is hooked in the static
        /// constructor.
        /// </summary>
        private static string _assemblyResolverConnectionString;
        private static bool _isServConta;
        /// <summary>
        /// Together with _serverLocal, _serverClient, _isServConta and _codLimba, filled either
        /// from the standard-input JSON or from LoginForm, stored as LoginInfo and passed to the
        /// main form constructor.
        /// </summary>
        private static string _utilizator;
        private static string _parola;
        private static string _codLimba;
        /// <summary>
        /// Path of setari.ini in the base directory; startup ends if it is missing, and LoginForm
        /// receives it.
        /// </summary>
        private static string _fisierSetariIni;

        /// <summary>
        /// Variabila de server pentru serverul local.
        /// </summary>
        private static string _serverLocal;

        /// <summary>
        /// Variabila de server pentru serverul de internet.
        /// </summary>
        private static string _serverClient;

        /// <summary>
        /// Denumirea pipe-ului.
        /// </summary>
        private static string _pipeName = "NEXUS_PIPE_SERVER";

        /// <summary>
        /// Un object pentru sincronizarea thread-urilor. 
        /// </summary>
        private static readonly Lock _syncResolveAssembly = new();

        /// <summary>
        /// Unlike Main's args, this array includes the executable path as its first element; the
        /// field initializer runs before the static constructor body reads it.
        /// </summary>
        private static string[] _args = Environment.GetCommandLineArgs();

        /// <summary>
        /// Used in messages and, lowercased with "nom" removed, as the registry key name:
        /// "NomSenior" gives "senior" and "Nexus" gives "nexus".
        /// </summary>
        internal static string AppName;
        /// <summary>
        /// Used as the sa password for both connection strings and passed as the first MainForm
        /// constructor argument.
        /// </summary>
        internal static string ParolaSA = "<SA_PASSWORD>";
        internal static readonly string ParolaSAVeche = "<OLD_SA_PASSWORD>";
        #endregion

        #region Constructori
        /// <summary>
        /// Runs before Main, so Main never starts without the settings file, and the resolver is
        /// active before any module is requested.
        /// </summary>
        static Program()
        {
            // Either flag anywhere on the command line turns off both the executable update and
            // module downloads.
            _descarcaModule = !_args.Contains("--changepass") && !_args.Contains("--changemail");

            // Both calls must come before the first window, including the MessageBox below;
            // SetCompatibleTextRenderingDefault throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Se determina daca aplicatia va rula Nexus sau NomSenior
            _isSenior = Path.GetFileName(Assembly.GetExecutingAssembly().GetName().Name).ToLower().StartsWith("nomsenior");
            AppName = _isSenior ? "NomSenior" : "Nexus";

            // Se determina fisierul de setari
            _fisierSetariIni = Path.Combine(AppContext.BaseDirectory, "setari.ini");

            // Se verifica existenta fisierului de setari
            if (!File.Exists(_fisierSetariIni))
            {
                MessageBox.Show("Nu exista fisierul de setari: " + _fisierSetariIni);
                // Ends the process here, so Main is never entered.
                Environment.Exit(0);
            }

            // Se adauga EventHandlers
            AssemblyLoadContext.Default.Resolving += ResolveAssembly;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }
        #endregion

        #region Metode
        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Any failure during startup, such as a connection, a database check, a missing module
            // or bad login JSON, is shown and logged by TratError, and then Main returns and the
            // app closes.
            try
            {
                // Mesaj trimis pentru redeschiderea celei de a doua instante a Nexus-ului
                if (args.Length == 2 && args[0] == "--second-instance")
                {
                    // Only the exact form "--second-instance value" is forwarded; the login and
                    // all checks are skipped.
                    SendMessage(args);
                    return;
                }

                // A relaunched executable gets the login JSON here and its stdin is then closed,
                // so this returns; empty input selects the login dialog path.
                var loginInfo = Console.In.ReadToEnd();
                if (loginInfo != string.Empty)
                {
                    // Kept in AppContext so ActualizeazaExecutabil can hand the same login to a
                    // relaunched executable.
                    AppContext.SetData("LoginInfo", loginInfo);

                    // GetProperty throws when a property is missing, so all six properties must be
                    // present; the error goes to TratError.
                    var doc = JsonDocument.Parse(loginInfo, default);
                    _serverLocal = doc.RootElement.GetProperty("ServerLocal").GetString();
                    _serverClient = doc.RootElement.GetProperty("ServerClient").GetString();
                    _utilizator = doc.RootElement.GetProperty("Username").GetString();
                    _parola = doc.RootElement.GetProperty("Password").GetString();
                    _isServConta = doc.RootElement.GetProperty("IsServConta").GetBoolean();
                    _codLimba = doc.RootElement.GetProperty("CodLimba").GetString();
                }
                else
                {
                    // Login ends the process if the dialog is cancelled.
                    Login();

                    // Uses the same property names the stdin branch reads, so a relaunched process
                    // parses this text back.
                    AppContext.SetData("LoginInfo", JsonSerializer.Serialize(new
                    {
                        ServerLocal = _serverLocal,
                        ServerClient = _serverClient,
                        Username = _utilizator,
                        Password = _parola,
                        IsServConta = _isServConta,
                        CodLimba = _codLimba
                    }));
                }

                // Se formeaza connectionStrings cu setarile de rigoare
                _localConnectionString = GetConnectionString(_serverLocal, "sa", ParolaSA);
                _clientConnectionString = GetConnectionString(_serverClient, "sa", ParolaSA);

                // Shown without blocking while the checks and downloads run, and closed just
                // before Application.Run.
                WaitForm wf = new();
                wf.Show();

                // The local server is checked first, then the executable is updated from the
                // client server; the update can exit the process, in which case nothing below runs
                // here.
                VerificareExecutie(_localConnectionString);
                ActualizeazaExecutabil(_clientConnectionString);
                // Removes leftover "_old" module files in the fisier folder before any module is
                // loaded.
                StergeFisiereVechiNefolosite();

                // From here on, the resolver can download modules from the client server.
                _assemblyResolverConnectionString = _clientConnectionString;
                // When both servers match, the connection strings are identical, so the checks
                // already done are not repeated.
                if (_serverClient != _serverLocal)
                {
                    VerificareExecutie(_clientConnectionString);
                }

                _assemblyResolverConnectionString = _clientConnectionString;
                // Uses the same resolver as the runtime, so Nexus.MainForm.dll is refreshed from
                // the dll table if needed and loaded from the fisier folder.
                Assembly assemblyMain = ResolveAssembly("Nexus.MainForm");

                if (assemblyMain == null)
                {
                    throw new Exception("Nu exista fisierul nexus.mainform.dll");
                }

                // The argument order must match a public constructor of NexusWinUI.MainForm; the
                // type name is matched case-sensitively. The resolver is passed as a Func so the
                // main form loads further modules through the same download logic. A missing type
                // or a non-Form result gives null.
                var mainForm = assemblyMain.CreateInstance("NexusWinUI.MainForm", false, BindingFlags.CreateInstance | BindingFlags.Instance | BindingFlags.Public, null, new object[] { ParolaSA,
                                                                                                                                                                 new Func<string, Assembly>(ResolveAssembly),
                                                                                                                                                                     _serverLocal,
                                                                                                                                                                     _serverClient,
                                                                                                                                                                     _utilizator,
                                                                                                                                                                     _parola,
                                                                                                                                                                     _isServConta,
                                                                                                                                                                     _isSenior,
                                                                                                                                                                     _codLimba }, null, null) as Form;

                if (mainForm == null)
                {
                    throw new Exception("Nu s-a putut instantia mainForm");
                }

                // Under HKEY_CURRENT_USER, each "/"-separated segment is opened or created in
                // turn; for Nexus the key is SOFTWARE/nexus with default value "Version Nexus",
                // and an empty "Version" value.
                EnsureKeyExists(Registry.CurrentUser, @"SOFTWARE/" + AppName.ToLower().Replace("nom", string.Empty), "Version " + AppName);
                SetValue(Registry.CurrentUser, @"SOFTWARE/" + AppName.ToLower().Replace("nom", string.Empty), "Version", string.Empty);
                // The command value is the executable path followed by "%1" in quotes, and
                // DefaultIcon is the quoted executable path with icon index 0.
                EnsureKeyExists(Registry.CurrentUser, @"SOFTWARE/" + AppName.ToLower().Replace("nom", string.Empty) + @"/shell/open/command", Path.Combine(Application.StartupPath, _isSenior ? "NomSenior" : "Nexus") + @".exe ""%1""");
                EnsureKeyExists(Registry.CurrentUser, @"SOFTWARE/" + AppName.ToLower().Replace("nom", string.Empty) + @"/DefaultIcon", @"""" + Path.Combine(Application.StartupPath, _isSenior ? "NomSenior" : "Nexus") + @".exe"",0");

                wf.Close();
                wf.Dispose();

                // Blocks until the main form closes.
                Application.Run(mainForm);
            }
            catch (Exception ex)
            {
                TratError(ex);
            }
        }

        /// <summary>
        /// Cancelling ends the process with code 0, so Main never continues with unset server
        /// fields.
        /// </summary>
        private static void Login()
        {
            using (LoginForm login = new(_isSenior, _fisierSetariIni))
            {
                if (login.ShowDialog() != DialogResult.OK)
                {
                    Environment.Exit(0);
                }
                else
                {
                    _serverLocal = login.ServerLocal;
                    _serverClient = login.ServerClient;
                    _utilizator = login.User;
                    _parola = login.Parola;
                    _isServConta = login.IsServConta;
                    _codLimba = login.CodLimba;
                }
            }
        }

        /// <summary>
        /// Set only in the static constructor; false disables both ActualizeazaExecutabil and
        /// module downloads in ResolveAssembly.
        /// </summary>
        private static bool _descarcaModule;
        private static void ActualizeazaExecutabil(string connectionString)
        {
            if (!_descarcaModule)
            {
                return;
            }

            string fileName = Environment.ProcessPath;
            // Removes the copy kept by a previous update; File.Delete does not throw when the file
            // is absent.
            File.Delete(fileName + "_old");

            try
            {
                AssemblyName an = Assembly.GetExecutingAssembly().GetName();
                var versiuneApp = an.Version;
                byte[] buffer = null;

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandTimeout = 0;
                        command.CommandType = CommandType.Text;
                        // Versiunile se compara mai jos ca Version, nu ca text (10.0.0.0 e mai nou decat 9.0.0.0)
                        command.CommandText = "select v.versiune, v.fisier from versiuniExecutabile v where v.aplicatia = @aplicatia";
                        command.Parameters.Add(new SqlParameter("@aplicatia", an.Name));

                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // Version.Parse throws on malformed text, which lands in the
                                    // general catch below.
                                    Version dbVersiune = Version.Parse(reader.GetString("versiune"));
                                    if (dbVersiune > versiuneApp)
                                    {
                                        versiuneApp = dbVersiune;
                                        buffer = (byte[])reader.GetValue("fisier");
                                    }
                                }
                            }
                        }
                    }
                }

                if (buffer != null)
                {
                    // The current executable is moved aside first, so the new build can be written
                    // under the original path; the next start deletes the "_old" copy.
                    File.Move(fileName, fileName + "_old", true);
                    DecompressFile(buffer, fileName);

                    using (Process process = new Process())
                    {
                        process.StartInfo.FileName = fileName;
                        // Skip(1) drops the executable path, so the relaunched process gets the
                        // same arguments it was started with.
                        process.StartInfo.Arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1));
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.RedirectStandardInput = true;
                        process.Start();
                        // The new process reads this JSON instead of showing the login dialog;
                        // closing stdin lets its ReadToEnd return.
                        process.StandardInput.Write(AppContext.GetData("LoginInfo"));
                        process.StandardInput.Close();

                        // The old process ends here without running the database checks or the
                        // main form.
                        Environment.Exit(0);
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
                // If the move succeeded but writing the new file failed, the old executable is
                // moved back, so a path with no executable is avoided. An
                // UnauthorizedAccessException instead skips the update silently and startup
                // continues.
                if (!File.Exists(fileName) && File.Exists(fileName + "_old"))
                {
                    File.Move(fileName + "_old", fileName, true);
                }

                MessageBox.Show(ex.ToString(), "Eroare Actualizare!");
            }
        }

        /// <summary>
        /// Shows the error first, then appends the time in HH:mm:ss.fff form and the exception text
        /// to Erori/&lt;yyyy-MM-dd&gt;.txt in the startup folder. If logging fails, only that
        /// failure is shown.
        /// </summary>
        private static void TratError(Exception ex)
        {
            var fisier = Path.Combine(Application.StartupPath, "Erori");

            try
            {
                MessageBox.Show(ex.ToString(), "A intervenit un eroare! " + AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);

                Directory.CreateDirectory(fisier);
                File.AppendAllText(Path.Combine(fisier, DateTime.Now.ToString("yyyy-MM-dd") + ".txt"), DateTime.Now.ToString("HH:mm:ss.fff") + Environment.NewLine + ex.ToString());
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString());
            }
        }

        #region Utilitare
        /// <summary>
        /// Always targets the NEXUS database with SQL authentication, pooling off and no reconnect
        /// retries; user and password are trimmed and the timeout defaults to 15 seconds.
        /// </summary>
        internal static string GetConnectionString(string server, string utiliz, string parola, int timeout = 15)
        {
            SqlConnectionStringBuilder csb = new()
            {
                ApplicationName = @"Nexus",
                ConnectTimeout = timeout,
                DataSource = server,
                InitialCatalog = @"NEXUS",
                IntegratedSecurity = false,
                MultipleActiveResultSets = false,
                PersistSecurityInfo = false,
                Pooling = false,
                UserID = utiliz.Trim(),
                Password = parola.Trim(),
                TrustServerCertificate = true,
                ConnectRetryCount = 0
            };

            return csb.ConnectionString;
        }

        /// <summary>
        /// Each check opens its own connection and throws on failure, so the first failing check
        /// stops startup.
        /// </summary>
        private static void VerificareExecutie(string connectionString)
        {
            VerificareActualizare(connectionString);
            VerificareVersiuneServer(connectionString);
            VerificareSIDAdmin(connectionString);
        }

        /// <summary>
        /// True only if the connection opens and, for users other than sa, GetIDUtilizator runs
        /// without error; any exception yields false.
        /// </summary>
        internal static bool CheckConnection(string server, string utiliz, string parola, int timeout)
        {
            bool connectionResult = false;

            try
            {
                using SqlConnection connection = new(GetConnectionString(server, utiliz, parola, timeout));

                connection.Open();

                // Compared trimmed and lowercased, so " SA " also skips the procedure call.
                if (utiliz.Trim().ToLower() != "sa")
                {
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        command.CommandText = "exec GetIDUtilizator @aUtilizator, @aParola";
                        command.Parameters.Add(new SqlParameter("@aUtilizator", utiliz));
                        command.Parameters.Add(new SqlParameter("@aParola", parola));

                        command.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch
            {
            }

            return connectionResult;
        }

        /// <summary>
        /// The presence of a user table named VersiuneBD is treated as a database that still needs
        /// updating.
        /// </summary>
        private static void VerificareActualizare(string connectionString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandTimeout = 0;
                    command.CommandType = CommandType.Text;
                    command.CommandText = @"select top 1 1 from sysobjects s where s.name = 'VersiuneBD' and s.type = 'U'";

                    // ExecuteScalar returns null when no row matches, so a missing table passes.
                    if (command.ExecuteScalar() != null)
                    {
                        throw new Exception("Aceasta baza de date necesita actualizare!\nAccesati " + AppName + @" -> Configurare -> Actualizare Baza de Date");
                    }
                }
            }
        }

        private static void VerificareVersiuneServer(string connectionString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandTimeout = 0;
                    command.CommandType = CommandType.Text;
                    command.CommandText = "select cast(serverproperty('ProductVersion') as nvarchar(max))";

                    // Takes the major part of ProductVersion: "16.0.1000.6" gives 16 and passes,
                    // while "15.0.2000.5" gives 15 and is rejected. Text that cannot be parsed
                    // gives null, which is also rejected.
                    int? versSQL = int.TryParse((command.ExecuteScalar() as string)?.Split('.')[0], out int vers) ? vers : null;
                    if (versSQL == null || versSQL < 16)
                    {
                        throw new Exception($"Stabilire conexiune imposibila\nVersiunea instantei SQL Server este: {versSQL}, si trebuie sa fie 2022 sau mai mare!");
                    }
                }
            }
        }

        /// <summary>
        /// Only whether a row with this signature exists is tested; the isvalid value read is not
        /// compared.
        /// </summary>
        private static void VerificareSIDAdmin(string connectionString)
        {
            using SqlConnection connection = new SqlConnection(connectionString);

            connection.Open();
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandTimeout = 0;
                command.CommandType = CommandType.Text;
                command.CommandText = "select sa.isvalid from web_signaturesall sa where sa.semnatura = 'XxXDATEUTILIZATORXxX'";
                if (command.ExecuteScalar() == null)
                {
                    throw new Exception("Aceasta baza de date necesita actualizare!\nAccesati " + (_isSenior ? "NomSenior" : "Nexus") + @" -> Configurare -> Actualizare Baza de Date");
                }
            }
        }

        /// <summary>
        /// String overload used by Main and handed to the main form as a Func.
        /// </summary>
        private static Assembly ResolveAssembly(string assemblyName)
        {
            return ResolveAssembly(AssemblyLoadContext.Default, new AssemblyName(assemblyName));
        }

        /// <summary>
        /// The runtime calls this only when the default context cannot find an assembly. The lock
        /// serializes resolution, so parallel loads do not write the same file at once.
        /// </summary>
        private static Assembly ResolveAssembly(AssemblyLoadContext alc, AssemblyName assemblyName)
        {
            // object sync necesar pentru cand se incearca lansarea in executie a mai multor form-uri, caz unde
            // filesystem fs sunt blocate la downloadFile
            using (_syncResolveAssembly.EnterScope())
            {
                // Returning null for names ending in ".dll" (other than WebView2Loader.dll) and
                // for System.* assemblies leaves the runtime's normal load failure in place.
                if ((assemblyName.Name.EndsWith(".dll") && !assemblyName.Name.StartsWith("WebView2Loader.dll")) ||
                     assemblyName.Name.StartsWith("System."))
                {
                    return null;
                }

                var assFolder = Path.Combine(AppContext.BaseDirectory, "fisier");
                // Satellite assemblies go in a language subfolder: Nexus.MainForm.resources with
                // culture ro-RO maps to fisier/ro/Nexus.MainForm.resources.dll.
                if (assemblyName.Name.EndsWith(".resources") && !string.IsNullOrWhiteSpace(assemblyName.CultureName))
                {
                    assFolder = Path.Combine(assFolder, assemblyName.CultureInfo.TwoLetterISOLanguageName);
                }
                var file = Path.Combine(assFolder, assemblyName.Name + ".dll");

                // Se actualizeaza din baza de date doar daca exista cs
                if (!string.IsNullOrWhiteSpace(_assemblyResolverConnectionString) && _descarcaModule)
                {
                    // DB
                    var dbFI = GetDatabaseFileInfo(assemblyName.Name);
                    // An empty version means no in-use row exists for this name, so the disk file
                    // is used as it is.
                    if (dbFI.version != string.Empty)
                    {
                        // DISC
                        var discFI = GetDiscFileInfo(file);

                        // COMPARE - VERSIUNE - CULTURETOKEN - PUBLICTOKEN - FILEVERSIONINFO
                        if (dbFI.version != discFI.version ||
                            dbFI.cultureToken != discFI.cultureToken ||
                            dbFI.publicToken != discFI.publicToken ||
                            dbFI.fileVersion != discFI.fileVersion)
                        {
                            // Any difference in the four fields triggers a download; a missing
                            // disk file yields empty fields and so always differs.
                            DownloadFile(dbFI.id, file);
                        }
                    }
                }

                // Se incarca de pe disc sistemul de fisiere al discului
                if (File.Exists(file))
                {
                    return alc.LoadFromAssemblyPath(file);
                }
            }
            // A null result makes the runtime report the load failure, and in Main it raises the
            // "Nu exista" exception.
            return null;
        }

        /// <summary>
        /// Returns empty strings and id 0 when no in-use row exists. Otherwise it returns the row
        /// with the highest parsed Version among those the query returns, with the public token
        /// trimmed and lowercased to match the disk format.
        /// </summary>
        private static (string version, string cultureToken, string publicToken, string fileVersion, int id) GetDatabaseFileInfo(string name)
        {
            (string version, string cultureToken, string publicToken, string fileVersion, int id) file = new(string.Empty, string.Empty, string.Empty, string.Empty, 0);
            using var connection = new SqlConnection(_assemblyResolverConnectionString);

            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandTimeout = 0;
                command.CommandType = CommandType.Text;
                command.Parameters.AddWithValue("@aplicatia", name);

                command.CommandText = "SELECT TOP 1 pa.versiune, pa.cultureToken, pa.publicToken, pa.fileVersion, pa.id FROM dll pa WHERE pa.aplicatia = @aplicatia AND pa.inUz = 1 AND pa.versiune IN (SELECT TOP 1 pav.versiune FROM dll pav WHERE pav.aplicatia = @aplicatia and pav.inUz = 1 ORDER BY pav.versiune Desc)";

                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows) // in reader date sunt sortate desc
                    {
                        var dbVersiune = new Version();
                        while (reader.Read())
                        {
                            Version dbVers = Version.Parse(reader.GetString("versiune"));
                            if (dbVers > dbVersiune)
                            {
                                dbVersiune = dbVers;
                                file.version = reader.GetString("versiune").Trim();
                                file.cultureToken = reader.GetString("cultureToken").Trim();
                                file.publicToken = reader.GetString("publicToken").Trim().ToLower();
                                file.fileVersion = reader.GetString("fileVersion");
                                file.id = reader.GetInt32("id");
                            }
                        }
                        return file;
                    }
                }
            }
            return file;
        }

        private static (string version, string cultureToken, string publicToken, string fileVersion) GetDiscFileInfo(string file)
        {
            (string version, string cultureToken, string publicToken, string fileVersion) fd = new(string.Empty, string.Empty, string.Empty, string.Empty);
            if (!File.Exists(file))
            {
                return fd;
            }

            try
            {
                var discVersiune = AssemblyName.GetAssemblyName(file);
                fd.version = discVersiune.Version.ToString();
                if (!string.IsNullOrWhiteSpace(discVersiune.CultureName))
                {
                    fd.cultureToken = discVersiune.CultureInfo.TwoLetterISOLanguageName;
                }
                fd.publicToken = BitConverter.ToString(discVersiune.GetPublicKeyToken()).Replace("-", string.Empty).ToLower();
                fd.fileVersion = FileVersionInfo.GetVersionInfo(file).FileVersion.Replace("nom", string.Empty).Replace(",", ".");
            }
            catch { }

            return fd;
        }

        /// <summary>
        /// Fetches the compressed blob by id and creates the target folder if needed; returns false
        /// when the column is not a byte array, for example a database NULL.
        /// </summary>
        private static bool DownloadFile(int id, string file)
        {
            using var connection = new SqlConnection(_assemblyResolverConnectionString);

            connection.Open();
            using var command = connection.CreateCommand();

            command.CommandTimeout = 0;
            command.CommandType = CommandType.Text;
            command.CommandText = "SELECT fisier FROM dll WHERE id = @id";
            command.Parameters.AddWithValue("@id", id);

            if (command.ExecuteScalar() is byte[] buffer)
            {
                var folder = Path.GetDirectoryName(file);
                
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                
                DecompressFile(buffer, file);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Incearca sa decomprime datele si scrie in @file informatia decomprimata
        /// </summary>
        /// <param name="buffer">Datele de decomprimat.</param>
        /// <param name="file">Numele fisierului sistem.</param>
        private static void DecompressFile(byte[] buffer, string file)
        {
            FileStream fs = null;

            try
            {
                try
                {
                    // File.Create truncates an existing file. When it fails because another
                    // process holds the file, the file is moved to an indexed "_old" name and a
                    // fresh one is created; StergeFisiereVechiNefolosite removes these leftovers
                    // on a later start.
                    fs = File.Create(file);
                }
                catch (IOException ioEx) when (ioEx.Message.Contains("because it is being used by another process"))
                {
                    // Se continua sa se incerce fs doar cand exceptia e aceasta
                    string newFile = IndexedFilename(file);
                    File.Move(file, newFile);
                    fs = File.Create(file);
                }
                using var ms = new MemoryStream(buffer);
                // The blob must be raw Deflate data with no zlib or gzip header, since it is read
                // with DeflateStream.
                using var deflate = new DeflateStream(ms, CompressionMode.Decompress);
                deflate.CopyTo(fs);
            }
            catch (Exception)
            {
                // Fisierul scris pe jumatate nu ramane, iar apelantul afla de eroare
                if (fs != null)
                {
                    // The handle is closed before deleting, because an open file cannot be
                    // deleted; the second Dispose in finally has no effect.
                    fs.Dispose();
                    File.Delete(file);
                }
                throw;
            }
            finally
            {
                fs?.Dispose();
            }
        }

        /// <summary>
        /// Values that are not Exceptions are shown with their type name instead of being logged.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                TratError(ex);
            }
            else
            {
                MessageBox.Show(e.ExceptionObject.ToString() + Environment.NewLine + e.ExceptionObject.GetType().ToString());
            }
        }

        /// <summary>
        /// Waits up to 2000 ms for the running instance's pipe server; on timeout or any other
        /// connection error it returns silently, and otherwise it sends only args[1].
        /// </summary>
        private static void SendMessage(string[] args)
        {
            using NamedPipeClientStream pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.WriteThrough);
            try
            {
                pipe.Connect(2000);
            }
            catch (Exception)
            {
                return;
            }

            if (!pipe.IsConnected)
            {
                return;
            }

            using StreamWriter streamWriter = new StreamWriter(pipe);
            streamWriter.Write(args[1]);
            streamWriter.Flush();
        }

        /// <summary>
        /// Asigura existenta cheii cu numele specificat in Keys.
        /// </summary>
        /// <param name="rootKey">RootKey-ul pentru inceperea cautarii.</param>
        /// <param name="keys">Cheile separate prin "/".</param>
        /// <param name="defaultValue">Valoarea prestabilita</param>
        /// <returns>RegistryKey</returns>
        private static RegistryKey EnsureKeyExists(RegistryKey rootKey, string keys, string? defaultValue = null)
        {
            if (rootKey == null)
            {
                throw new Exception("Eroare in metoda EnsureKeyExists, parametru rootKey mandatoriu");
            }

            RegistryKey regKey = rootKey;

            foreach (var key in keys.Split('/'))
            {
                // Each segment is opened for read-write or created; a null result from
                // CreateSubKey stops the method with an exception.
                regKey = regKey.OpenSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree) ?? regKey.CreateSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (regKey == null)
                {
                    throw new Exception("Eroare in metoda EnsureKeyExists nu s-a putut crea cheia");
                }
            }

            if (defaultValue != null)
            {
                // The empty value name writes the key's default value.
                regKey.SetValue(string.Empty, defaultValue);
            }

            return regKey;
        }

        /// <summary>
        /// Seteaza valoarea in registry.
        /// </summary>
        /// <param name="rootKey">RootKey-ul pentru inceperea cautarii.</param>
        /// <param name="keys">Cheile separate prin "/".</param>
        /// <param name="valueName">Numele valorii.</param>
        /// <param name="value">Valoarea care trebuuie setata.</param>
        private static void SetValue(RegistryKey rootKey, string keys, string valueName, string value)
        {
            // Creates the path if needed, then writes the named value.
            var regKey = EnsureKeyExists(rootKey, keys);
            regKey.SetValue(valueName, value);
        }

        /// <summary>
        /// Incrementeaza un index pentru numele fisierului dat daca fisierul exista deja.
        /// </summary>
        /// <param name="fisier">Calea fisierului.</param>
        static private string IndexedFilename(string fisier)
        {
            string result;
            int index;
            string numeFara = Path.GetFileNameWithoutExtension(fisier);
            string extInc = Path.GetExtension(fisier);
            string dir = Path.GetDirectoryName(fisier);

            index = 0;
            result = fisier;
            // Keeps the extension before "_old" and counts up until a free name is found: A.dll
            // becomes A.dll_old1, or A.dll_old2 if that exists. This shape matches the "*.*_old*"
            // cleanup pattern.
            while (File.Exists(result))
            {
                result = Path.Combine(dir, numeFara + extInc + "_old" + (++index));
            }

            return result;
        }

        /// <summary>
        /// Sterge fisierele care ramasesera datorita eroarii IOException, pornirea UAC ocupa inca fisierele
        /// </summary>
        static private void StergeFisiereVechiNefolosite()
        {
            // AppContext.BaseDirectory ends with a separator, so the concatenation forms a valid
            // path; files that are still locked are skipped silently and tried again on the next
            // start.
            if (Directory.Exists(AppContext.BaseDirectory + "fisier\\"))
            {
                foreach (var item in Directory.EnumerateFiles(AppContext.BaseDirectory + "fisier\\", "*.*_old*"))
                {
                    try
                    {
                        File.Delete(item);
                    }
                    catch { }
                }
            }
        }
        #endregion
        #endregion
    }
}
