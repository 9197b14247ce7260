/*
 * Builds every folder and file location the install uses from two machine-wide roots. The common
 * application data folder holds configuration, web data, database data, logs and backups. The
 * Program Files folder holds the installed runtime tree. Each property recomputes its path with
 * Path.Combine on every read, so the class keeps no state beyond the two roots and creates nothing
 * on disk; callers must create folders before writing to them. The candidate methods feed
 * ResolveFirstExisting, which picks a database config file by trying the current location first
 * and a second folder after it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NORRELIX.Shared
{
    internal static class RuntimePaths
    {
        /// <summary>
        /// Both roots are read once, when the class is first used, and every path below is built on
        /// one of them.
        /// </summary>
        private static readonly string CommonAppDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private static readonly string ProgramFilesRoot = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        /// <summary>
        /// Root of all writable data: configuration, web, data, logs and backups all nest under it,
        /// so changing this one line moves all of them together.
        /// </summary>
        public static string PrinoRiaRoot => Path.Combine(CommonAppDataRoot, "PrinoRia");
        public static string SharedConfigDir => Path.Combine(PrinoRiaRoot, "Config");
        public static string WebDataRoot => Path.Combine(PrinoRiaRoot, "Web");
        public static string LiveWebSiteRoot => Path.Combine(WebDataRoot, "site");
        public static string WebConfigDir => Path.Combine(WebDataRoot, "config");
        public static string WebLogsDir => Path.Combine(WebDataRoot, "logs");
        public static string WebUploadsDir => Path.Combine(WebDataRoot, "uploads");
        public static string WebUploadsProductsDir => Path.Combine(WebUploadsDir, "products");
        public static string WebUploadsStoresDir => Path.Combine(WebUploadsDir, "stores");
        public static string WebSessionsDir => Path.Combine(WebDataRoot, "sessions");
        public static string WebCacheDir => Path.Combine(WebDataRoot, "cache");
        public static string DataRoot => Path.Combine(PrinoRiaRoot, "Data");
        public static string LogsRoot => Path.Combine(PrinoRiaRoot, "Logs");
        public static string BackupsRoot => Path.Combine(PrinoRiaRoot, "Backups");
        public static string MariaDbDataDir => Path.Combine(DataRoot, "MariaDB");
        public static string MariaDbLogsDir => Path.Combine(LogsRoot, "MariaDB");
        public static string PosConfigDir => Path.Combine(PrinoRiaRoot, "POS");
        public static string BackOfficeConfigDir => Path.Combine(PrinoRiaRoot, "BackOffice");
        public static string MachineProfilePath => Path.Combine(SharedConfigDir, "machine-profile.txt");
        /// <summary>
        /// The shared config folder gives each consumer its database settings in its own format:
        /// JSON for the service and POS, and PHP for the web site.
        /// </summary>
        public static string ServiceDbJsonPath => Path.Combine(SharedConfigDir, "service-db.json");
        public static string PosDbJsonPath => Path.Combine(SharedConfigDir, "pos-db.json");
        public static string WebDbPhpPath => Path.Combine(SharedConfigDir, "web-db.php");
        public static string WebConfigDbPhpPath => Path.Combine(WebConfigDir, "db.php");

        /// <summary>
        /// Install tree under Program Files, kept apart from the writable data root above.
        /// </summary>
        public static string InstallRoot => Path.Combine(ProgramFilesRoot, "PrinoRia");
        public static string InstalledRuntimeRoot => Path.Combine(InstallRoot, "Runtime");
        public static string InstalledRuntimeMariaDbPath => Path.Combine(InstalledRuntimeRoot, "MariaDB");
        public static string InstalledRuntimeMariaDbCurrentPath => Path.Combine(InstalledRuntimeMariaDbPath, "current");
        public static string InstalledRuntimeApachePath => Path.Combine(InstalledRuntimeRoot, "Apache");
        public static string InstalledRuntimeApacheCurrentPath => Path.Combine(InstalledRuntimeApachePath, "current");
        public static string InstalledRuntimePhpPath => Path.Combine(InstalledRuntimeRoot, "PHP");
        public static string InstalledRuntimePhpCurrentPath => Path.Combine(InstalledRuntimePhpPath, "current");
        public static string InstalledRuntimeTemplatesPath => Path.Combine(InstalledRuntimeRoot, "Templates");
        public static string InstalledRuntimeToolsPath => Path.Combine(InstalledRuntimeRoot, "Tools");
        public static string InstalledRuntimeSitePath => Path.Combine(InstalledRuntimeRoot, "Sites", "internal");
        public static string InstalledWebPackingPath => Path.Combine(InstallRoot, "Web", "Packing");

        /// <summary>
        /// Returns LiveWebSiteRoot under the writable data tree, not InstalledRuntimeSitePath under
        /// Program Files.
        /// </summary>
        public static string InstalledWebRuntimeSitePath => LiveWebSiteRoot;
        public static string GeneratedMariaDbIniPath => Path.Combine(SharedConfigDir, "my.ini");
        public static string GeneratedApacheSiteConfPath => Path.Combine(WebConfigDir, "apache-site.conf");
        public static string GeneratedPhpIniPath => Path.Combine(WebConfigDir, "php.ini");
        public static string GeneratedRuntimeAppConfigPhpPath => Path.Combine(WebConfigDir, "app-config.php");

        public static string PosDbConfigPath => Path.Combine(PosConfigDir, "dbconfig.txt");
        public static string BackOfficeDbConfigPath => Path.Combine(BackOfficeConfigDir, "dbconfig.txt");

        /// <summary>
        /// Yields paths lazily in precedence order; ResolveFirstExisting keeps the first one that
        /// exists, so a file at PosDbConfigPath always wins over the second folder.
        /// </summary>
        public static IEnumerable<string> PosDbConfigCandidates()
        {
            yield return PosDbConfigPath;
            yield return Path.Combine(CommonAppDataRoot, "NORRELIX_POS", "dbconfig.txt");
        }

        public static IEnumerable<string> BackOfficeDbConfigCandidates()
        {
            yield return BackOfficeDbConfigPath;
            yield return Path.Combine(CommonAppDataRoot, "NORRELIX_BACKOFFICE", "dbconfig.txt");
        }

        /// <summary>
        /// Checks candidates in the order given and stops at the first existing file, so later
        /// candidates are never examined. Returns an empty string, not null, when the sequence is
        /// empty or no file exists, so callers must test for empty.
        /// </summary>
        public static string ResolveFirstExisting(IEnumerable<string> candidates)
        {
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return string.Empty;
        }
    }
}
