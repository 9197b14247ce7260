/*
 * Reads the first command-line argument and either runs a self-test and exits, or starts the
 * day-end SMS, web-order print and online-ordering sync workers. The database self-test opens a
 * connection and rolls back an empty transaction, so it changes no data. The settings self-test is
 * handed to OnlineOrderingConnectorSettingsSelfTest. Without an argument, the workers run in a
 * console until Enter is pressed, or under the Windows service host through ServiceMain. Both
 * paths start the workers in the same order and stop them in reverse. DbConfig takes connection
 * settings from the shared store first and otherwise from a line-based file.
 */
using System;
using System.Data.Common;
using System.IO;
using System.ServiceProcess;
using MySql.Data.MySqlClient;
using NORRELIX.Shared;

namespace NORRELIX.BackOffice.ServiceHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Only the first argument is checked, ignoring case, and any later arguments are
            // ignored.
            if (args.Length > 0 && string.Equals(args[0], "--database-transaction-self-test", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    DbConfig config = DbConfig.Load();
                    // When Load finds no source, Database and Username stay empty, so this check
                    // fails.
                    if (!config.IsConfigured)
                    {
                        throw new InvalidOperationException("The shared service database configuration is missing.");
                    }

                    using (MySqlConnection connection = new MySqlConnection(config.ToConnectionString()))
                    {
                        connection.Open();
                        // The transaction is begun and at once rolled back, which shows the server
                        // accepts transactions for this login without writing anything.
                        using (MySqlTransaction transaction = connection.BeginTransaction())
                        {
                            transaction.Rollback();
                        }
                    }

                    Console.WriteLine("Database transaction self-test passed.");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Database transaction self-test failed: " + ex.GetType().Name + ": " + ex.Message);
                    // Exit code 1 lets a calling script detect the failure; only the exception
                    // type and message are printed.
                    Environment.ExitCode = 1;
                }

                // Returning here keeps a self-test run from falling through and starting the
                // workers.
                return;
            }

            if (args.Length > 0 && string.Equals(args[0], "--online-ordering-self-test", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    OnlineOrderingConnectorSettingsSelfTest.Run();
                    Console.WriteLine("Online Ordering settings self-test passed.");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Online Ordering settings self-test failed: " + ex.Message);
                    Environment.ExitCode = 1;
                }

                return;
            }

            // This is true when the program is launched from a console and false under the service
            // control manager, which takes the ServiceBase.Run path.
            if (Environment.UserInteractive)
            {
                DayEndSmsWorker smsWorker = new DayEndSmsWorker();
                WebOrderPrintWorker printWorker = new WebOrderPrintWorker();
                OnlineOrderingSyncWorker onlineOrderingWorker = new OnlineOrderingSyncWorker();
                smsWorker.Start();
                printWorker.Start();
                onlineOrderingWorker.Start();
                Console.WriteLine("PrinoRia background service running in console mode.");
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
                // Stopped in the reverse of the start order.
                onlineOrderingWorker.Stop();
                printWorker.Stop();
                smsWorker.Stop();
                return;
            }

            // ServiceBase.Run blocks until the service stops, and OnStart and OnStop drive the
            // workers.
            ServiceBase.Run(new ServiceBase[] { new ServiceMain() });
        }
    }

    internal sealed class ServiceMain : ServiceBase
    {
        /// <summary>
        /// Although the name mentions SMS, this service also runs the print and online-ordering
        /// workers.
        /// </summary>
        public const string ServiceNameValue = "PrinoRiaBackOfficeDayEndSms";
        private readonly DayEndSmsWorker _smsWorker = new DayEndSmsWorker();
        private readonly WebOrderPrintWorker _printWorker = new WebOrderPrintWorker();
        private readonly OnlineOrderingSyncWorker _onlineOrderingWorker = new OnlineOrderingSyncWorker();

        public ServiceMain()
        {
            ServiceName = ServiceNameValue;
            // With AutoLog off, ServiceBase writes no start and stop entries to the event log.
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            _smsWorker.Start();
            _printWorker.Start();
            _onlineOrderingWorker.Start();
        }

        protected override void OnStop()
        {
            _onlineOrderingWorker.Stop();
            _printWorker.Stop();
            _smsWorker.Stop();
        }
    }

    internal sealed class DbConfig
    {
        public bool IsConfigured
        {
            get
            {
                // Password is not checked, so an empty password still counts as configured. A port
                // line of "0" parses to 0 and makes this false.
                return !string.IsNullOrWhiteSpace(Host) && Port > 0 && !string.IsNullOrWhiteSpace(Database) && !string.IsNullOrWhiteSpace(Username);
            }
        }

        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 3306;
        public string Database { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = string.Empty;

        public string ToConnectionString()
        {
            var builder = new DbConnectionStringBuilder();
            builder["Server"] = Host;
            builder["Port"] = Port;
            builder["Database"] = Database;
            builder["Uid"] = Username;
            builder["Pwd"] = Password;
            return builder.ConnectionString;
        }

        private static string ConfigDir { get { return RuntimePaths.BackOfficeConfigDir; } }
        public static string ConfigPath { get { return RuntimePaths.BackOfficeDbConfigPath; } }

        public static bool Exists()
        {
            // This checks the same two sources, in the same order, that Load reads.
            return SharedDbConfigStore.Exists() || !string.IsNullOrWhiteSpace(RuntimePaths.ResolveFirstExisting(RuntimePaths.BackOfficeDbConfigCandidates()));
        }

        public static DbConfig Load()
        {
            DbConfig cfg = new DbConfig();
            // The shared store wins outright, and file values are never merged into it.
            if (SharedDbConfigStore.Exists())
            {
                SharedDbConfigRecord shared = SharedDbConfigStore.Load();
                cfg.Host = shared.Host;
                cfg.Port = shared.Port;
                cfg.Database = shared.Database;
                cfg.Username = shared.Username;
                cfg.Password = shared.Password;
                return cfg;
            }

            string selected = RuntimePaths.ResolveFirstExisting(RuntimePaths.BackOfficeDbConfigCandidates());
            if (string.IsNullOrWhiteSpace(selected)) return cfg;
            // Lines are read by position: host, port, database, username, password. Missing lines
            // keep their defaults.
            string[] lines = File.ReadAllLines(selected);
            if (lines.Length > 0) cfg.Host = lines[0];
            // A non-numeric port line leaves 3306 in place instead of failing.
            if (lines.Length > 1 && int.TryParse(lines[1], out int port)) cfg.Port = port;
            if (lines.Length > 2) cfg.Database = lines[2];
            if (lines.Length > 3) cfg.Username = lines[3];
            if (lines.Length > 4) cfg.Password = lines[4];
            return cfg;
        }
    }
}
