/*
 * Starts the desktop client. It gets connection parameters either from the login dialog or from
 * standard input, and runs server checks over SQL Server connections as sa. When the Assemblies
 * table holds a higher version of its own executable, it swaps that build in and relaunches. It
 * then loads Nexus.dll through a resolver that downloads modules from that table into an
 * Assemblies folder, and runs the form it creates. The static constructor hooks the resolver
 * before Main runs, but the resolver only consults the database once
 * _assemblyResolverConnectionString is set. With the arguments "umsg" and a text, it only forwards
 * that text over a named pipe.
 */
namespace Nexus;

using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using SkiaSharp;

internal class Program
{
    /// <summary>
    /// True when the running assembly's lowercased name begins with "nexus "; it is passed to
    /// LoginForm and to the main form's constructor.
    /// </summary>
    private static bool _isSenior;
    private static string _localConnectionString;
    private static string _clientConnectionString;
    /// <summary>
    /// Stays null until Main sets it after the executable update, so any assembly resolved before
    /// then is loaded only from what is already on disk.
    /// </summary>
    private static string _assemblyResolverConnectionString;
    private static bool _isServConta;
    private static string _utilizator;
    private static string _parola;
    private static string _codLimba;
    private static string _fisierSetariIni;
    private static string _serverLocal;
    private static string _serverClient;

    /// <summary>
    /// Serializes ResolveAssembly so two threads never compare and rewrite the same module file at
    /// the same time.
    /// </summary>
    private static readonly Lock _syncResolveAssembly = new();

    /// <summary>
    /// Pipe name that umsg mode connects to on the local machine.
    /// </summary>
    private static string _pipeName = "ElveNo";

    internal static string AppName;
    internal static string ParolaSA = "<sa-password>";
    internal static readonly string ParolaSAVeche = "<old-sa-password>";

    private static string[] _args = Environment.GetCommandLineArgs();
    /// <summary>
    /// _args holds the executable path as element 0, and only whole-argument matches count.
    /// "noupdate" or "offline" turns off both the executable update and module downloads, so
    /// Assemblies is loaded from disk as it is.
    /// </summary>
    private static bool _descarcaModule = !_args.Contains("noupdate") && !_args.Contains("offline");

    /// <summary>
    /// Runs before Main, so a missing configuration file stops the process before any argument
    /// handling, including umsg mode. The Resolving hook is active for every later assembly load.
    /// </summary>
    static Program()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // For example, an assembly named "Nexus X" lowercases to "nexus x" and sets _isSenior.
        _isSenior = Path.GetFileName(Assembly.GetExecutingAssembly().GetName().Name).ToLower().StartsWith("nexus ");
        AppName = _isSenior ? "ElveNo" : "ElveNo";
        _fisierSetariIni = Path.Combine(AppContext.BaseDirectory, "PontAutentif.ini");
        if (!File.Exists(_fisierSetariIni))
        {
            MessageBox.Show("Nu exista fisierul de configurare: " + _fisierSetariIni);
            Environment.Exit(0);
        }
        // Resolving fires only after the default context fails its own probing, which is how
        // assemblies kept in the Assemblies folder reach ResolveAssembly.
        AssemblyLoadContext.Default.Resolving += ResolveAssembly;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
    }

    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            // With exactly two arguments and "umsg" first, the second argument is sent over the
            // pipe and the process ends without login, checks or UI.
            if (args.Length == 2 && args[0] == "umsg")
            {
                SendMessage(args);
                return;
            }
            // A relaunch by ActualizeazaExecutabil writes the JSON parameters into this stream; an
            // empty read means a normal start that must go through the login dialog.
            string parametri = Console.In.ReadToEnd();
            if (parametri == string.Empty)
            {
                Login();
                // Stored under "Parametri" so ActualizeazaExecutabil can hand the same login to
                // the relaunched process; these property names must match the ones read in the
                // else branch.
                AppContext.SetData("Parametri", JsonSerializer.Serialize(new
                {
                    ServerLocal = _serverLocal,
                    ServerClient = _serverClient,
                    Utilizator = _utilizator,
                    Parola = _parola,
                    IsServConta = _isServConta,
                    CodLimba = _codLimba
                }));
            }
            else
            {
                AppContext.SetData("Parametri", parametri);
                // GetProperty throws when a property is missing, which lands in TratError and
                // stops startup.
                JsonDocument param = JsonDocument.Parse(parametri);
                _serverLocal = param.RootElement.GetProperty("ServerLocal").GetString();
                _serverClient = param.RootElement.GetProperty("ServerClient").GetString();
                _utilizator = param.RootElement.GetProperty("Utilizator").GetString();
                _parola = param.RootElement.GetProperty("Parola").GetString();
                _isServConta = param.RootElement.GetProperty("IsServConta").GetBoolean();
                _codLimba = param.RootElement.GetProperty("CodLimba").GetString();
            }
            // Both strings connect to master as sa with a 15 second timeout; the user's own
            // credentials are only passed on to the main form.
            _localConnectionString = GetConnectionString(_serverLocal, "sa", ParolaSA, 15);
            _clientConnectionString = GetConnectionString(_serverClient, "sa", ParolaSA, 15);

            // Shown modelessly while the blocking checks and downloads below run on this same
            // thread.
            WaitForm wf = new WaitForm();
            wf.Show();
         
            // The local server checks run before the update, so a locked or too old local server
            // stops startup even when a newer executable is stored.
            VerificareExecutie(_localConnectionString);

            // May not return: when the client server holds a newer build, this relaunches the
            // process and calls Environment.Exit.
            ActualizeazaExecutabil(_clientConnectionString);

            // Runs before any module download, so renamed .old copies from an earlier run are
            // cleared before new ones can appear.
            StergeFisiereVechiNefolosite();

            _assemblyResolverConnectionString = _clientConnectionString;
            // The client server gets its own checks only when its name differs from the local one,
            // so the same three procedures are not run twice on one server.
            if (_serverClient != _serverLocal)
            {
                VerificareExecutie(_clientConnectionString);
            }

            _assemblyResolverConnectionString = _clientConnectionString;
            // Goes through the database-aware resolver, so the file is refreshed in Assemblies
            // before it is loaded.
            Assembly assemblyMain = ResolveAssembly("Nexus.dll");
            if (assemblyMain == null)
            {
                throw new Exception("Nu exista biblioteca Nexus.dll");
            }
            // The order and types must match a public constructor of Nexus.ElveNo; the delegate
            // hands the main form this same resolver.
            object[] ctorArgs = new object[9] { ParolaSA, new Func<string, Assembly>(ResolveAssembly), _serverLocal, _serverClient, _utilizator, _parola, _isServConta, _isSenior,_codLimba };
            // The type lookup is case-sensitive; CreateInstance returns null when the type is
            // absent, and the check below turns that into an exception.
            object instance = assemblyMain.CreateInstance("Nexus.ElveNo", false, BindingFlags.Instance | BindingFlags.Public | BindingFlags.CreateInstance, null, ctorArgs, null, null);
            if (!(instance is Form mainForm))
            {
                throw new Exception("Exista biblioteca Nexus.dll, dar nu exista metoda publica main ElveNo");
            }
            // For AppName "ElveNo", the key is App Paths/elveno with the default value "ElveNo";
            // the Replace only matters for names starting with "nexus ".
            EnsureKeyExists(Registry.CurrentUser, "Software/Microsoft/Windows/CurrentVersion/App Paths/" + AppName.ToLower().Replace("nexus ", string.Empty), AppName);
            SetValue(Registry.CurrentUser, "Software/Microsoft/Windows/CurrentVersion/App Paths/" + AppName.ToLower().Replace("nexus ", string.Empty), "Path", string.Empty);
            // Registers open and print verbs for the executable under the current user's
            // Applications key; "%1" is the file path the shell passes in.
            EnsureKeyExists(Registry.CurrentUser, "Software/Classes/Applications/" + AppName.ToLower().Replace("nexus ", string.Empty) + "/shell/open/command", Path.Combine(Application.StartupPath, _isSenior ? "ElveNo.exe" : "ElveNo.exe") + " \"%1\"");
            EnsureKeyExists(Registry.CurrentUser, "Software/Classes/Applications/" + AppName.ToLower().Replace("nexus ", string.Empty) + "/shell/print/command", "rundll32 " + Path.Combine(Application.StartupPath, _isSenior ? "ElveNo.exe" : "ElveNo.exe") + " ,OpenAs_RunDLL \"%1\"");
            wf.Close();
            wf.Dispose();
            // Runs the main form's message loop on this STA thread until the form closes.
            Application.Run(mainForm);
        }
        catch (Exception ex)
        {
            // Any startup failure, including a failed server check, is shown and logged, and Main
            // then returns.
            TratError(ex);
        }
    }

    /// <summary>
    /// Shows the login dialog modally. Cancelling exits the process; otherwise its six values fill
    /// the fields that Main serializes.
    /// </summary>
    private static void Login()
    {
        LoginForm formLogare = new LoginForm(_isSenior, _fisierSetariIni);
        try
        {
            if (formLogare.ShowDialog() != DialogResult.OK)
            {
                Environment.Exit(0);
            }
            _serverLocal = formLogare.ServerLocal;
            _serverClient = formLogare.ServerClient;
            _utilizator = formLogare.User;
            _parola = formLogare.Parola;
            _isServConta = formLogare.IsServConta;
            _codLimba = formLogare.CodLimba;
        }
        finally
        {
            formLogare.Dispose();
        }
    }
    private static void ActualizeazaExecutabil(string connectionString)
    {
        if (!_descarcaModule)
        {
            return;
        }
        string path = Environment.ProcessPath;
        // Removes the copy renamed by a previous update; File.Delete does not throw when the file
        // is absent.
        File.Delete(path + ".old");
        try
        {
            AssemblyName asmName = Assembly.GetExecutingAssembly().GetName();
            Version ver = asmName.Version;
            byte[] buffer = null;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using SqlCommand cmd = conn.CreateCommand();
                // A CommandTimeout of 0 means no limit, so a large blob is not cut off by the
                // command timeout.
                cmd.CommandTimeout = 0;
                cmd.CommandType = CommandType.Text;
                // Versiunile se compara mai jos ca Version, nu ca text (10.0.0.0 e mai nou decat 9.0.0.0)
                cmd.CommandText = "SELECT Versiune,Blob FROM Assemblies WHERE Nume=@name";
                cmd.Parameters.Add(new SqlParameter("name", asmName.Name));
                using SqlDataReader rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        Version ver2 = Version.Parse(rdr.GetString("Versiune"));
                        // Only strictly higher versions replace ver, so buffer ends up holding the
                        // blob of the highest version found, or stays null.
                        if (ver2 > ver)
                        {
                            ver = ver2;
                            buffer = (byte[])rdr.GetValue("Blob");
                        }
                    }
                }
            }
            if (buffer != null)
            {
                // The running file is renamed rather than deleted, so the new build can be written
                // at the same path and the old one restored from .old if writing fails.
                File.Move(path, path + ".old", overwrite: true);
                DecompressFile(buffer, path);
                using Process proc = new Process();
                proc.StartInfo.FileName = path;
                // Skip(1) drops the executable path, so the child gets only the original user
                // arguments.
                proc.StartInfo.Arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1));
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardInput = true;
                proc.Start();
                // Passes the login parameters, so the child's Main reads a non-empty stdin and
                // skips the login dialog.
                proc.StandardInput.Write(AppContext.GetData("Parametri"));
                proc.StandardInput.Close();
                // Ends this older process at once; the rest of Main never runs in it.
                Environment.Exit(0);
            }
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (Exception ex)
        {
            // A missing write permission is swallowed above and skips the update. For other
            // failures, such as a bad blob, DecompressFile has already deleted the half-written
            // file, so path is missing and the .old copy is moved back. Startup then continues
            // with the current executable after the message.
            if (!File.Exists(path) && File.Exists(path + ".old"))
            {
                File.Move(path + ".old", path, overwrite: true);
            }
            MessageBox.Show(ex.ToString(), "Eroare la actualizare");
        }
    }
    /// <summary>
    /// Shows the full exception text, then appends the time and that text to Jurnal/yyyyMMdd.log
    /// beside the executable, one file per day. If any step fails, the secondary exception is shown
    /// instead.
    /// </summary>
    private static void TratError(Exception ex)
    {
        try
        {
            MessageBox.Show(ex.ToString(), "Eroare " + AppName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            string pathJournal = Path.Combine(Application.StartupPath, "Jurnal");
            Directory.CreateDirectory(pathJournal);
            File.AppendAllText(Path.Combine(pathJournal, DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now.ToString("HH:mm:ss") + Environment.NewLine + ex.ToString());
        }
        catch (Exception ex2)
        {
            MessageBox.Show(ex2.ToString());
        }
    }
    /// <summary>
    /// Builds a SQL-authentication string to master with pooling off and no reconnect retries, so
    /// each using block opens and fully closes its own connection. User and password are trimmed,
    /// and the server certificate is accepted without validation.
    /// </summary>
    internal static string GetConnectionString(string server, string utiliz, string parola, int timeout = 15)
    {
        SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder
        {
            ApplicationName = "ElveNo",
            ConnectTimeout = timeout,
            DataSource = server,
            InitialCatalog = "master",
            IntegratedSecurity = false,
            MultipleActiveResultSets = false,
            PersistSecurityInfo = false,
            Pooling = false,
            UserID = utiliz.Trim(),
            Password = parola.Trim(),
            ConnectRetryCount = 0,
            TrustServerCertificate = true 
        };
        return csb.ConnectionString;
    }

    /// <summary>
    /// Runs the three server procedures in this order; the first one that fails throws, and the
    /// later ones are skipped.
    /// </summary>
    private static void VerificareExecutie(string connectionString)
    {
        VerificareActualizare(connectionString);
        VerificareVersiuneServer(connectionString);
        VerificareSIDAdmin(connectionString);
    }
    /// <summary>
    /// Returns true only when the connection opens and, for any user other than sa (trimmed,
    /// case-insensitive), the CREATE APPLICATION ROLE statement also succeeds. Every exception is
    /// swallowed and reported as false.
    /// </summary>
    internal static bool CheckConnection(string server, string utiliz, string parola, int timeout)
    {
        bool isConnected = false;
        try
        {
            using SqlConnection conn = new SqlConnection(GetConnectionString(server, utiliz, parola, timeout));
            conn.Open();
            if (utiliz.Trim().ToLower() != "sa")
            {
                using SqlCommand comm = conn.CreateCommand();
                comm.CommandType = CommandType.Text;
                comm.CommandText = "CREATE APPLICATION ROLE appframework WITH PASSWORD=@password";
                comm.Parameters.Add(new SqlParameter("appframework", utiliz));
                comm.Parameters.Add(new SqlParameter("password", parola));
                comm.ExecuteNonQuery();
            }
            return true;
        }
        catch
        {
        }
        return isConnected;
    }
    private static void VerificareActualizare(string connectionString)
    {
        using SqlConnection conn = new SqlConnection(connectionString);
        conn.Open();
        using SqlCommand cmd = conn.CreateCommand();
        cmd.CommandTimeout = 0;
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = "sp_lock";
        // Any non-null first value from sp_lock counts as a lock; no rows gives null and lets
        // startup go on.
        if (cmd.ExecuteScalar() != null)
        {
            throw new Exception("Programul " + AppName + " este blocat permanent");
        }
    }
    private static void VerificareVersiuneServer(string connectionString)
    {
        using SqlConnection conn = new SqlConnection(connectionString);
        conn.Open();
        using SqlCommand cmd = conn.CreateCommand();
        cmd.CommandTimeout = 0;
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = "sp_version";
        // as int? yields null for a missing result or any non-int type, and null is rejected just
        // like a low number. For example, 21999999 fails while 22000000 passes.
        int? numVersiune = cmd.ExecuteScalar() as int?;
        if (!numVersiune.HasValue || numVersiune < 22000000)
        {
            throw new Exception($"Versiunea serverului de SQL Server ({numVersiune}) nu este acceptata (minim 2.2.0).\r\nActualizati versiunea manual (poate fi gasita pe www.producator.example)");
        }      
    }
    private static void VerificareSIDAdmin(string connectionString)
    {
        using SqlConnection conn = new SqlConnection(connectionString);
        conn.Open();
        using SqlCommand cmd = conn.CreateCommand();
        cmd.CommandTimeout = 0;
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = "sp_sidadmin";
        // Only a missing result (no rows) gives null here; a SQL NULL comes back as DBNull.Value
        // and passes this check.
        if (cmd.ExecuteScalar() == null)
        {
            throw new Exception("Verificarea administratorului a esuat pentru " + (_isSenior ? "ElveNo" : "ElveNo") + ".");
        }
    }

    /// <summary>
    /// Overload used by Main and handed to the main form: wraps the given string into an
    /// AssemblyName and resolves it in the default context.
    /// </summary>
    private static Assembly ResolveAssembly(string assemblyName)
    {
        return ResolveAssembly(AssemblyLoadContext.Default, new AssemblyName(assemblyName));
    }
    /// <summary>
    /// Handler for the Resolving event, also shared by the string overload. It maps a name to a
    /// .dll in Assemblies, refreshes that file from the database when the stored metadata differs,
    /// then loads it. It returns null, leaving the load failure to the runtime, when no file
    /// exists.
    /// </summary>
    private static Assembly ResolveAssembly(AssemblyLoadContext alc, AssemblyName assemblyName)
    {
        lock (_syncResolveAssembly)
        {
            // && binds tighter than ||, so .resources names not starting with "system"
            // (case-sensitive) are skipped, as is any name starting with "winforms-appplication".
            // Only "system" .resources names reach the culture branch below.
            if (assemblyName.Name.EndsWith(".resources") && !assemblyName.Name.StartsWith("system") || assemblyName.Name.StartsWith("winforms-appplication"))
            {
                return null;
            }

            string path = Path.Combine(AppContext.BaseDirectory, "Assemblies");
            if (assemblyName.Name.EndsWith(".resources") && !string.IsNullOrWhiteSpace(assemblyName.CultureName))
            {
                // Satellite resources go into a subfolder named by the two-letter language; for
                // example, culture ro-RO gives Assemblies/ro.
                path = Path.Combine(path, assemblyName.CultureInfo.TwoLetterISOLanguageName);
            }
            string file = Path.Combine(path, assemblyName.Name + ".dll");
            // Before Main sets the connection string, or with updates off, only the disk copy is
            // considered.
            if (!string.IsNullOrWhiteSpace(_assemblyResolverConnectionString) && _descarcaModule)
            {
                var (versionDb, cultureDb, publicKeyTokenDb, fileVersionDb, idDb) = GetDatabaseFileInfo(assemblyName.Name);
                // An empty version means the table has no row for this name, so the disk copy is
                // used unchanged.
                if (versionDb != string.Empty)
                {
                    var (versionDsc, cultureDsc, publicKeyTokenDsc, fileVersionDsc) = GetDiscFileInfo(file);
                    // All four values must match. A missing or unreadable disk file yields empty
                    // strings, so it always differs from the database row and is downloaded.
                    if (versionDb != versionDsc || cultureDb != cultureDsc || publicKeyTokenDb != publicKeyTokenDsc || fileVersionDb != fileVersionDsc)
                    {
                        DownloadFile(idDb, file);
                    }
                }
            }
            if (File.Exists(file))
            {
                // A loaded file stays in use; DecompressFile copes with that on a later download
                // by renaming it.
                return alc.LoadFromAssemblyPath(file);
            }
        }
        return null;
    }
    /// <summary>
    /// Reads every row for the name and keeps the one with the highest Versiune. With no rows it
    /// returns empty strings and ID 0. Version.Parse throws on a malformed Versiune, and that
    /// exception leaves the resolver.
    /// </summary>
    private static (string version, string culture, string publicKeyToken, string fileVersion, int id) GetDatabaseFileInfo(string name)
    {
        (string version, string culture, string publicKeyToken, string fileVersion, int id) result = (string.Empty, string.Empty, string.Empty, string.Empty, 0);
        using SqlConnection conn = new SqlConnection(_assemblyResolverConnectionString);
        conn.Open();
        using SqlCommand cmd = conn.CreateCommand();
        cmd.CommandTimeout = 0;
        cmd.CommandType = CommandType.Text;
        cmd.Parameters.AddWithValue("nume", name);
        cmd.CommandText = "SELECT Versiune,Cultura,TokenPublic,VersiuneFisier,ID FROM Assemblies WHERE Nume=@nume";
        using SqlDataReader rdr = cmd.ExecuteReader();
        if (rdr.HasRows)
        {
            Version ver = new Version();
            while (rdr.Read())
            {
                Version ver2 = Version.Parse(rdr.GetString("Versiune"));
                if (ver2 > ver)
                {
                    ver = ver2;
                    result.version = rdr.GetString("Versiune").Trim();
                    result.culture = rdr.GetString("Cultura").Trim();
                    // Lowercased to match the hex form that GetDiscFileInfo builds.
                    result.publicKeyToken = rdr.GetString("TokenPublic").Trim().ToLower();
                    result.fileVersion = rdr.GetString("VersiuneFisier");
                    result.id = rdr.GetInt32("ID");
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Reads the on-disk assembly's version, two-letter culture, public key token and file version
    /// in the forms the database uses. A missing file gives all empties, and a read error keeps
    /// whatever fields were set before it.
    /// </summary>
    private static (string version, string culture, string publicKeyToken, string fileVersion) GetDiscFileInfo(string file)
    {
        (string version, string culture, string publicKeyToken, string fileVersion) result = (string.Empty, string.Empty, string.Empty, string.Empty);
        if (!File.Exists(file))
        {
            return result;
        }
        try
        {
            AssemblyName asmName = AssemblyName.GetAssemblyName(file);
            result.version = asmName.Version.ToString();
            if (!string.IsNullOrWhiteSpace(asmName.CultureName))
            {
                result.culture = asmName.CultureInfo.TwoLetterISOLanguageName;
            }
            // Token bytes become lowercase hex without dashes; for example, bytes 0A-1B become
            // "0a1b".
            result.publicKeyToken = BitConverter.ToString(asmName.GetPublicKeyToken()).Replace("-", string.Empty).ToLower();
            result.fileVersion = FileVersionInfo.GetVersionInfo(file).FileVersion.Replace("nexus ", string.Empty).Replace(',', '.');
        }
        catch
        {
        }
        return result;
    }
    /// <summary>
    /// Fetches the compressed blob by ID and writes it, decompressed, to file, creating the folder
    /// first. It returns false and writes nothing when the scalar is not a byte array, as when no
    /// row matches.
    /// </summary>
    private static bool DownloadFile(int id, string file)
    {
        using SqlConnection conn = new SqlConnection(_assemblyResolverConnectionString);
        conn.Open();
        using SqlCommand cmd = conn.CreateCommand();
        cmd.CommandTimeout = 0;
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = "SELECT Blob FROM Assemblies WHERE ID=@ID";
        cmd.Parameters.AddWithValue("ID", id);
        if (cmd.ExecuteScalar() is byte[] buffer)
        {
            string folder = Path.GetDirectoryName(file);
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
    /// Inflates raw Deflate data, with no gzip or zlib header, from buffer into file, replacing its
    /// contents.
    /// </summary>
    private static void DecompressFile(byte[] buffer, string file)
    {
        FileStream fs = null;
        try
        {
            try
            {
                fs = File.Create(file);
            }
            catch (IOException ex) when (ex.Message.Contains("being used by another process"))
            {
                // A file in use can be renamed but not recreated, so it moves to a free .oldN name
                // and a fresh file takes the original path; StergeFisiereVechiNefolosite removes
                // such copies in Assemblies on a later start.
                string sNewFileName = IndexedFilename(file);
                File.Move(file, sNewFileName);
                fs = File.Create(file);
            }
            using MemoryStream ms = new MemoryStream(buffer);
            using DeflateStream gs = new DeflateStream(ms, CompressionMode.Decompress);
            gs.CopyTo(fs);
        }
        catch (Exception)
        {
            // Fisierul scris pe jumatate nu ramane, iar apelantul afla de eroare
            if (fs != null)
            {
                fs.Close();
                File.Delete(file);
            }
            throw;
        }
        finally
        {
            // Also reached after the catch has closed the stream; closing it again does nothing.
            fs?.Close();
        }
    }
    /// <summary>
    /// Last-resort handler: Exception objects go through TratError, and any other thrown object is
    /// shown with its type name.
    /// </summary>
    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            TratError(ex);
        }
        else
        {
            MessageBox.Show(e.ExceptionObject?.ToString() + Environment.NewLine + e.ExceptionObject?.GetType().ToString());
        }
    }

    /// <summary>
    /// Connects to the local pipe within 2000 ms and writes args[1] as text. When nothing is
    /// listening in time, the connect throws and the text is dropped silently.
    /// </summary>
    private static void SendMessage(string[] args)
    {
        using NamedPipeClientStream namedPipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.WriteThrough);
        try
        {
            namedPipe.Connect(2000);
        }
        catch (Exception)
        {
            return;
        }
        if (namedPipe.IsConnected)
        {
            using StreamWriter sw = new StreamWriter(namedPipe);
            sw.Write(args[1]);
            sw.Flush();
        }
    }

    /// <summary>
    /// Walks the slash-separated path one level at a time, opening each subkey writable or creating
    /// it, so "A/B/C" ends at C even if none of them existed. It sets the default value only when
    /// one is given, and returns the deepest key.
    /// </summary>
    private static RegistryKey EnsureKeyExists(RegistryKey rootKey, string keys, string? defaultValue = null)
    {
        if (rootKey == null)
        {
            throw new Exception("Nu s-a putut accesa registry");
        }
        RegistryKey current = rootKey;
        string[] subKeys = keys.Split("/");
        foreach (string key in subKeys)
        {
            current = current.OpenSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree) ?? current.CreateSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (current == null)
            {
                throw new Exception("Nu s-a putut accesa registry");
            }
        }
        if (defaultValue != null)
        {
            current.SetValue(string.Empty, defaultValue);
        }
        return current;
    }
    /// <summary>
    /// Creates the path if needed, then sets the named value; EnsureKeyExists gets no default here,
    /// so the key's default value is left as it is.
    /// </summary>
    private static void SetValue(RegistryKey rootKey, string keys, string valueName, string value)
    {
        EnsureKeyExists(rootKey, keys).SetValue(valueName, value);
    }

    /// <summary>
    /// Returns the first unused name of the form name.ext.oldN, counting from 1. For example,
    /// Nexus.dll with Nexus.dll.old1 present gives Nexus.dll.old2; the original path comes back
    /// only when it does not exist.
    /// </summary>
    private static string IndexedFilename(string fisier)
    {
        string fileToRename;
        int toAppend = 0;
        string name = Path.GetFileNameWithoutExtension(fisier);
        string ext = Path.GetExtension(fisier);
        string path = Path.GetDirectoryName(fisier);

        fileToRename = fisier;

        while (File.Exists(fileToRename))
        {
            fileToRename = Path.Combine(path, $"{name}{ext}.old{toAppend += 1}");
        }

        return fileToRename;
    }

    /// <summary>
    /// Deletes leftover copies matching *.old* in the top level of Assemblies only. A file still in
    /// use fails to delete and is tried again on the next start.
    /// </summary>
    private static void StergeFisiereVechiNefolosite()
    {
        if (Directory.Exists(AppContext.BaseDirectory + "Assemblies"))
        {
            foreach (string fisier in Directory.EnumerateFiles(AppContext.BaseDirectory + "Assemblies", "*.old*"))
            {
                try
                {
                    File.Delete(fisier);
                }
                catch {}
            }
        }
    }
}
