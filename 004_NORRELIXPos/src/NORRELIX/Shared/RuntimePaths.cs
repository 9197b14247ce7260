/*
 * Builds every folder and file path the programs share from two roots. A machine-wide data folder
 * under the common application data directory holds configuration, database data, logs, backups
 * and web content. A folder under Program Files holds installed runtimes, templates and tools.
 * Each property combines its parent property with a fixed name when it is read, so nothing but the
 * two roots is stored and no folder is created here; callers that write must create directories
 * themselves, as the config stores do before saving. The candidate lists and ResolveFirstExisting
 * together pick which database config file to read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NORRELIX.SharedBranding;

namespace NORRELIX.Shared
{
    internal static class RuntimePaths
    {
        /// <summary>
        /// This is read once, when the class is first used; on a usual Windows setup it is
        /// C:\ProgramData, so every data path below starts there.
        /// </summary>
        private static readonly string CommonAppDataRoot =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// For a 32-bit process on 64-bit Windows this returns the x86 Program Files folder, so the
        /// install paths follow the bitness of the process.
        /// </summary>
        private static readonly string ProgramFilesRoot =
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        /// <summary>
        /// This is the top of all writable shared data; every data, config, log and web path below
        /// is nested in it, so changing this name moves them all.
        /// </summary>
        public static string PrinoRiaRoot
        {
            get { return Path.Combine(CommonAppDataRoot, "PrinoRia"); }
        }

        public static string SharedConfigDir
        {
            get { return Path.Combine(PrinoRiaRoot, "Config"); }
        }

        /// <summary>
        /// Web content lives under the data root, not the install root, so the site, uploads,
        /// sessions and cache sit beside the other machine data.
        /// </summary>
        public static string WebDataRoot
        {
            get { return Path.Combine(PrinoRiaRoot, "Web"); }
        }

        public static string LiveWebSiteRoot
        {
            get { return Path.Combine(WebDataRoot, "site"); }
        }

        public static string WebConfigDir
        {
            get { return Path.Combine(WebDataRoot, "config"); }
        }

        public static string WebLogsDir
        {
            get { return Path.Combine(WebDataRoot, "logs"); }
        }

        public static string WebUploadsDir
        {
            get { return Path.Combine(WebDataRoot, "uploads"); }
        }

        public static string WebUploadsProductsDir
        {
            get { return Path.Combine(WebUploadsDir, "products"); }
        }

        public static string WebUploadsStoresDir
        {
            get { return Path.Combine(WebUploadsDir, "stores"); }
        }

        public static string WebSessionsDir
        {
            get { return Path.Combine(WebDataRoot, "sessions"); }
        }

        public static string WebCacheDir
        {
            get { return Path.Combine(WebDataRoot, "cache"); }
        }

        public static string DataRoot
        {
            get { return Path.Combine(PrinoRiaRoot, "Data"); }
        }

        public static string LogsRoot
        {
            get { return Path.Combine(PrinoRiaRoot, "Logs"); }
        }

        public static string BackupsRoot
        {
            get { return Path.Combine(PrinoRiaRoot, "Backups"); }
        }

        public static string MariaDbDataDir
        {
            get { return Path.Combine(DataRoot, "MariaDB"); }
        }

        public static string MariaDbLogsDir
        {
            get { return Path.Combine(LogsRoot, "MariaDB"); }
        }

        public static string PosConfigDir
        {
            get { return Path.Combine(PrinoRiaRoot, "POS"); }
        }

        public static string BackOfficeConfigDir
        {
            get { return Path.Combine(PrinoRiaRoot, "BackOffice"); }
        }

        /// <summary>
        /// Read and written by the machine profile code; it sits in the same Config folder as the
        /// shared database JSON and PHP files.
        /// </summary>
        public static string MachineProfilePath
        {
            get { return Path.Combine(SharedConfigDir, "machine-profile.txt"); }
        }

        public static string ServiceDbJsonPath
        {
            get { return Path.Combine(SharedConfigDir, "service-db.json"); }
        }

        public static string PosDbJsonPath
        {
            get { return Path.Combine(SharedConfigDir, "pos-db.json"); }
        }

        /// <summary>
        /// This and WebConfigDbPhpPath are two copies of the same PHP settings, one in the shared
        /// config folder and one in the web config folder; the database store writes both with
        /// identical text.
        /// </summary>
        public static string WebDbPhpPath
        {
            get { return Path.Combine(SharedConfigDir, "web-db.php"); }
        }

        public static string WebConfigDbPhpPath
        {
            get { return Path.Combine(WebConfigDir, "db.php"); }
        }

        public static string InstallRoot
        {
            get { return Path.Combine(ProgramFilesRoot, "PrinoRia"); }
        }

        public static string InstalledRuntimeRoot
        {
            get { return Path.Combine(InstallRoot, "Runtime"); }
        }

        public static string InstalledRuntimeMariaDbPath
        {
            get { return Path.Combine(InstalledRuntimeRoot, "MariaDB"); }
        }

        /// <summary>
        /// Each bundled runtime (database server, web server, PHP) has its own folder with a
        /// "current" child, and the Current properties point into that child rather than at the
        /// parent.
        /// </summary>
        public static string InstalledRuntimeMariaDbCurrentPath
        {
            get { return Path.Combine(InstalledRuntimeMariaDbPath, "current"); }
        }

        public static string InstalledRuntimeApachePath
        {
            get { return Path.Combine(InstalledRuntimeRoot, "Apache"); }
        }

        public static string InstalledRuntimeApacheCurrentPath
        {
            get { return Path.Combine(InstalledRuntimeApachePath, "current"); }
        }

        public static string InstalledRuntimePhpPath
        {
            get { return Path.Combine(InstalledRuntimeRoot, "PHP"); }
        }

        public static string InstalledRuntimePhpCurrentPath
        {
            get { return Path.Combine(InstalledRuntimePhpPath, "current"); }
        }

        public static string InstalledRuntimeTemplatesPath
        {
            get { return Path.Combine(InstalledRuntimeRoot, "Templates"); }
        }

        public static string InstalledRuntimeToolsPath
        {
            get { return Path.Combine(InstalledRuntimeRoot, "Tools"); }
        }

        /// <summary>
        /// Path.Combine with three parts gives Runtime\Sites\internal under the install root.
        /// </summary>
        public static string InstalledRuntimeSitePath
        {
            get { return Path.Combine(InstalledRuntimeRoot, "Sites", "internal"); }
        }

        public static string InstalledWebPackingPath
        {
            get { return Path.Combine(InstallRoot, "Web", "Packing"); }
        }

        /// <summary>
        /// Despite the Installed prefix, this returns the live site under the data root, the same
        /// path as LiveWebSiteRoot.
        /// </summary>
        public static string InstalledWebRuntimeSitePath
        {
            get { return LiveWebSiteRoot; }
        }

        /// <summary>
        /// The generated database ini goes in the shared Config folder, while the web server and
        /// PHP files below go in the web config folder.
        /// </summary>
        public static string GeneratedMariaDbIniPath
        {
            get { return Path.Combine(SharedConfigDir, "my.ini"); }
        }

        public static string GeneratedApacheSiteConfPath
        {
            get { return Path.Combine(WebConfigDir, "apache-site.conf"); }
        }

        public static string GeneratedPhpIniPath
        {
            get { return Path.Combine(WebConfigDir, "php.ini"); }
        }

        public static string GeneratedRuntimeAppConfigPhpPath
        {
            get { return Path.Combine(WebConfigDir, "app-config.php"); }
        }

        public static string PosDbConfigPath
        {
            get { return Path.Combine(PosConfigDir, "dbconfig.txt"); }
        }

        public static string BackOfficeDbConfigPath
        {
            get { return Path.Combine(BackOfficeConfigDir, "dbconfig.txt"); }
        }

        /// <summary>
        /// Lazy sequence in priority order: the per-role file under the shared root first, then a
        /// dbconfig.txt in a separate folder directly under the common data root.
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
        /// Stops at the first path that exists, so later candidates are not checked once one is
        /// found. Returns an empty string, never null, when none exist, so callers should test for
        /// empty.
        /// </summary>
        public static string ResolveFirstExisting(IEnumerable<string> candidates)
        {
            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                    return candidate;
            }

            return string.Empty;
        }
    }
}
