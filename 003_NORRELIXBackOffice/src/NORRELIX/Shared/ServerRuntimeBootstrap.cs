/*
 * Prepares and inspects the local server runtime of a Server or Mixed machine. WriteServerRuntimeConfig
 * writes the database settings for every local consumer: the service and web site through
 * SharedDbConfigStore, and the till through pos-db.json. TryBootstrapLocalRuntime signs in to the
 * local MariaDB as its administrator (root without a password on a fresh runtime), creates the
 * database and the application login when they are missing, grants that login the database, checks
 * that the login works and then writes the runtime config. ProbeLocalRuntime fills a
 * ServerRuntimeStatus from what this machine shows: the runtime folders and generated files under
 * RuntimePaths, and whether the saved application login opens and sees its database. Windows
 * services are not looked for, so they always report as not detected.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

namespace NORRELIX.Shared
{
    internal static class ServerRuntimeBootstrap
    {
        private const string AdminUser = "root";
        private const string AdminPassword = "";

        public static void WriteServerRuntimeConfig(string host, int port, string database, string username, string password)
        {
            SharedDbConfigStore.Save(host, port, database, username, password);
            SharedDbConfigStore.SaveJson(RuntimePaths.PosDbJsonPath, host, port, database, username, password);
        }

        /// <summary>
        /// Only a server on this machine is bootstrapped. Returns false with the reason in message
        /// when the values are unusable, the administrator cannot sign in or a step fails.
        /// </summary>
        public static bool TryBootstrapLocalRuntime(string host, int port, string database, string username, string password, out string message)
        {
            var log = new StringBuilder();
            try
            {
                if (!IsLocalHost(host))
                {
                    message = "Host " + host + " is not this machine; only a local runtime can be bootstrapped.";
                    return false;
                }

                // Names go into the statements as identifiers, which cannot be parameters, so only
                // plain names are accepted.
                if (!IsPlainName(database) || !IsPlainName(username))
                {
                    message = "Database and username may contain only letters, digits and underscores.";
                    return false;
                }

                if (port <= 0)
                    port = 3306;

                var admin = new MySqlConnectionStringBuilder
                {
                    Server = host.Trim(),
                    Port = (uint)port,
                    UserID = AdminUser,
                    Password = AdminPassword,
                    ConnectionTimeout = 10
                };

                using (var conn = new MySqlConnection(admin.ConnectionString))
                {
                    conn.Open();
                    log.AppendLine("Connected to local MariaDB " + conn.ServerVersion + " on " + host + ":" + port + ".");

                    bool dbExisted = SchemaExists(conn, database);
                    Execute(conn, "CREATE DATABASE IF NOT EXISTS `" + database + "` CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;", null);
                    log.AppendLine(dbExisted ? "Database " + database + " already exists." : "Database " + database + " created.");

                    // The login is made for both loopback names, so it works over TCP to 127.0.0.1
                    // and through localhost alike.
                    foreach (string loginHost in new[] { "127.0.0.1", "localhost" })
                    {
                        string account = "'" + username + "'@'" + loginHost + "'";
                        bool loginExisted = LoginExists(conn, username, loginHost);
                        Execute(conn, "CREATE USER IF NOT EXISTS " + account + " IDENTIFIED BY @pwd;", password ?? string.Empty);
                        Execute(conn, "ALTER USER " + account + " IDENTIFIED BY @pwd;", password ?? string.Empty);
                        Execute(conn, "GRANT ALL PRIVILEGES ON `" + database + "`.* TO " + account + ";", null);
                        log.AppendLine((loginExisted ? "Login updated: " : "Login created: ") + account + ".");
                    }

                    Execute(conn, "FLUSH PRIVILEGES;", null);
                }

                var app = new MySqlConnectionStringBuilder
                {
                    Server = host.Trim(),
                    Port = (uint)port,
                    Database = database,
                    UserID = username,
                    Password = password ?? string.Empty,
                    ConnectionTimeout = 10
                };
                using (var conn = new MySqlConnection(app.ConnectionString))
                {
                    conn.Open();
                }
                log.AppendLine("Application login " + username + " opened database " + database + ".");

                WriteServerRuntimeConfig(host.Trim(), port, database, username, password);
                log.AppendLine("Runtime config written to " + RuntimePaths.SharedConfigDir + ".");

                message = log.ToString().Trim();
                return true;
            }
            catch (Exception ex)
            {
                log.AppendLine("Failed: " + ex.Message);
                message = log.ToString().Trim();
                return false;
            }
        }

        public static ServerRuntimeStatus ProbeLocalRuntime()
        {
            var status = new ServerRuntimeStatus
            {
                MariaDbRuntimePayloadDetected = RootedDirectoryExists(RuntimePaths.InstalledRuntimeMariaDbCurrentPath),
                ApacheRuntimePayloadDetected = RootedDirectoryExists(RuntimePaths.InstalledRuntimeApacheCurrentPath),
                PhpRuntimePayloadDetected = RootedDirectoryExists(RuntimePaths.InstalledRuntimePhpCurrentPath),
                RuntimeTemplatesDetected = RootedDirectoryExists(RuntimePaths.InstalledRuntimeTemplatesPath),
                RuntimeToolsDetected = RootedDirectoryExists(RuntimePaths.InstalledRuntimeToolsPath),
                InstalledWebSourceDetected = RootedDirectoryExists(RuntimePaths.InstalledRuntimeSitePath),
                WebRuntimeFilesDetected = RootedDirectoryExists(RuntimePaths.InstalledWebRuntimeSitePath),
                WebRuntimePath = RuntimePaths.InstalledWebRuntimeSitePath,
                SharedServiceConfigExists = File.Exists(RuntimePaths.ServiceDbJsonPath),
                PosConfigExists = File.Exists(RuntimePaths.PosDbJsonPath),
                SharedWebConfigExists = File.Exists(RuntimePaths.WebDbPhpPath),
                GeneratedMariaDbIniExists = File.Exists(RuntimePaths.GeneratedMariaDbIniPath),
                GeneratedApacheSiteConfExists = File.Exists(RuntimePaths.GeneratedApacheSiteConfPath),
                GeneratedPhpIniExists = File.Exists(RuntimePaths.GeneratedPhpIniPath)
            };

            SharedDbConfigRecord cfg = SharedDbConfigStore.Load();
            if (!cfg.IsConfigured || !IsLocalHost(cfg.Host))
                return status;

            try
            {
                var app = new MySqlConnectionStringBuilder
                {
                    Server = cfg.Host.Trim(),
                    Port = (uint)(cfg.Port > 0 ? cfg.Port : 3306),
                    UserID = cfg.Username,
                    Password = cfg.Password ?? string.Empty,
                    ConnectionTimeout = 5
                };
                using (var conn = new MySqlConnection(app.ConnectionString))
                {
                    conn.Open();
                    status.LocalDbLoginVerified = true;
                    status.LocalDbDatabaseVerified = SchemaExists(conn, cfg.Database);
                }
            }
            catch
            {
                // A login that cannot sign in leaves both checks at no.
            }

            return status;
        }

        private static bool IsLocalHost(string host)
        {
            string value = (host ?? string.Empty).Trim();
            return string.Equals(value, "127.0.0.1", StringComparison.Ordinal) ||
                   string.Equals(value, "localhost", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "::1", StringComparison.Ordinal) ||
                   string.Equals(value, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPlainName(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && Regex.IsMatch(value, "^[A-Za-z0-9_]{1,64}$");
        }

        /// <summary>
        /// Without a Program Files folder (as on Mono outside Windows) the install paths are not
        /// rooted and are reported as missing rather than looked up beside the working folder.
        /// </summary>
        private static bool RootedDirectoryExists(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path) && Directory.Exists(path);
        }

        private static bool SchemaExists(MySqlConnection conn, string database)
        {
            using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME=@db", conn))
            {
                cmd.Parameters.AddWithValue("@db", database ?? string.Empty);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        private static bool LoginExists(MySqlConnection conn, string user, string host)
        {
            using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM mysql.user WHERE User=@u AND Host=@h", conn))
            {
                cmd.Parameters.AddWithValue("@u", user);
                cmd.Parameters.AddWithValue("@h", host);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        private static void Execute(MySqlConnection conn, string sql, string password)
        {
            using (var cmd = new MySqlCommand(sql, conn))
            {
                if (password != null)
                    cmd.Parameters.AddWithValue("@pwd", password);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
