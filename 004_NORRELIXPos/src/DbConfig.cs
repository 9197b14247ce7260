/*
 * Holds the till's database connection settings and terminal code. It loads them from up to three
 * files in a fixed order of preference and saves them to two of them. PosDatabase caches what Load
 * returns, so Save clears that cache to make the next connection use the new values.
 */
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    internal class DbConfig
    {
        public string Host { get; set; } = "127.0.0.1";
        public string Database { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public int Port { get; set; } = 3306;
        public string PosCode { get; set; } = "POS1";
        /// <summary>
        /// Password may be blank. Settings that fail this check make PosDatabase.OpenConnection
        /// throw before any connection attempt.
        /// </summary>
        public bool IsConfigured
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Host)
                    && Port > 0
                    && !string.IsNullOrWhiteSpace(Database)
                    && !string.IsNullOrWhiteSpace(Username);
            }
        }
        /// <summary>
        /// Pooled connections are used, at most 30 per pool, with an 8 second connect timeout and a
        /// 30 second default command timeout. The uint cast expects a positive Port, which
        /// IsConfigured checks before PosDatabase builds this string.
        /// </summary>
        public string ToConnectionString()
        {
            var csb = new MySqlConnectionStringBuilder
            {
                Server = Host,
                Port = (uint)Port,
                Database = Database,
                UserID = Username,
                Password = Password ?? "",
                Pooling = true,
                MinimumPoolSize = 0,
                MaximumPoolSize = 30,
                ConnectionTimeout = 8,
                DefaultCommandTimeout = 30
            };
            return csb.ConnectionString;
        }
        private static string ConfigDir
        {
            get { return NORRELIX.Shared.RuntimePaths.PosConfigDir; }
        }
        public static string ConfigPath
        {
            get { return NORRELIX.Shared.RuntimePaths.PosDbConfigPath; }
        }
        /// <summary>
        /// True if any of the three sources that Load reads from is present.
        /// </summary>
        public static bool Exists()
        {
            return NORRELIX.Shared.SharedDbConfigStore.Exists(NORRELIX.Shared.RuntimePaths.PosDbJsonPath)
                || NORRELIX.Shared.SharedDbConfigStore.Exists()
                || !string.IsNullOrWhiteSpace(
                    NORRELIX.Shared.RuntimePaths.ResolveFirstExisting(
                        NORRELIX.Shared.RuntimePaths.PosDbConfigCandidates()));
        }
        /// <summary>
        /// Writes the connection fields as JSON and again as a six-line text file, in the order
        /// Load reads them back. PosCode goes only to the text file, as its sixth line.
        /// </summary>
        public void Save()
        {
            System.IO.Directory.CreateDirectory(ConfigDir);
            NORRELIX.Shared.SharedDbConfigStore.SaveJson(
                NORRELIX.Shared.RuntimePaths.PosDbJsonPath,
                Host,
                Port,
                Database,
                Username,
                Password);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(Host);
            sb.AppendLine(Port.ToString());
            sb.AppendLine(Database);
            sb.AppendLine(Username);
            sb.AppendLine(Password ?? "");
            sb.AppendLine(PosCode ?? "");
            System.IO.File.WriteAllText(ConfigPath, sb.ToString());
            PosDatabase.InvalidateConfiguration();
        }
        /// <summary>
        /// The per-terminal JSON wins over the shared JSON, and either one wins over the text file
        /// for the connection fields. If the text file is found, it still supplies the terminal
        /// code. Absent or unparsable values keep the defaults; for example, a non-numeric port
        /// line leaves 3306.
        /// </summary>
        public static DbConfig Load()
        {
            DbConfig c = new DbConfig();
            bool jsonExists = NORRELIX.Shared.SharedDbConfigStore.Exists(NORRELIX.Shared.RuntimePaths.PosDbJsonPath);
            bool sharedSqlJsonExists = !jsonExists && NORRELIX.Shared.SharedDbConfigStore.Exists();
            if (jsonExists)
            {
                NORRELIX.Shared.SharedDbConfigRecord json = NORRELIX.Shared.SharedDbConfigStore.Load(
                    NORRELIX.Shared.RuntimePaths.PosDbJsonPath);
                c.Host = json.Host;
                c.Port = json.Port;
                c.Database = json.Database;
                c.Username = json.Username;
                c.Password = json.Password;
            }
            else if (sharedSqlJsonExists)
            {
                NORRELIX.Shared.SharedDbConfigRecord json = NORRELIX.Shared.SharedDbConfigStore.Load();
                c.Host = json.Host;
                c.Port = json.Port;
                c.Database = json.Database;
                c.Username = json.Username;
                c.Password = json.Password;
            }

            var path = NORRELIX.Shared.RuntimePaths.ResolveFirstExisting(
                NORRELIX.Shared.RuntimePaths.PosDbConfigCandidates());
            if (string.IsNullOrWhiteSpace(path))
                return c;

            var lines = System.IO.File.ReadAllLines(path);
            if (!jsonExists && !sharedSqlJsonExists)
            {
                if (lines.Length > 0) c.Host = lines[0];
                int p;
                if (lines.Length > 1 && int.TryParse(lines[1], out p)) c.Port = p;
                if (lines.Length > 2) c.Database = lines[2];
                if (lines.Length > 3) c.Username = lines[3];
                if (lines.Length > 4) c.Password = lines[4];
            }
            // A blank or missing sixth line keeps the default "POS1".
            if (lines.Length > 5 && !string.IsNullOrWhiteSpace(lines[5]))
                c.PosCode = lines[5];
            return c;
        }
    }
}
