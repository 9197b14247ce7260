/*
 * Keeps a small key=value text file that records what role this machine was installed for, and
 * holds a readiness report for the server runtime. Load reads the file leniently into a
 * MachineInstallProfile, Save rewrites it in full, and the Mark and SetInstallRole helpers each
 * run Load, then change the role, then Save. This means a later installer step adds to earlier
 * ones rather than replacing them. ServerRuntimeStatus is a set of readiness flags that
 * BuildSummary turns into a readable multi-line report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NORRELIX.Shared
{

    internal sealed class MachineInstallProfile
    {
        public MachineInstallMode Mode { get; set; }
        public bool BackOfficeEnabled { get; set; }
        public bool PosEnabled { get; set; }
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

        public static bool Exists()
        {
            return File.Exists(RuntimePaths.MachineProfilePath);
        }

        /// <summary>
        /// A missing file yields a profile with default mode and flags and timestamps set to now.
        /// Malformed values are ignored one by one, so each field that cannot be read keeps its
        /// default.
        /// </summary>
        public static MachineInstallProfile Load()
        {
            MachineInstallProfile profile = new MachineInstallProfile();
            if (!Exists())
                return profile;

            // Keys are matched without regard to case, and a repeated key keeps its last value.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in File.ReadAllLines(RuntimePaths.MachineProfilePath))
            {
                string line = (rawLine ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                // The split is at the first equals sign, so the value may itself contain one. A
                // line with no equals sign, or one that starts with it and so has no key, is
                // skipped; for example, "mode = Till" gives the key mode and the value Till.
                int idx = line.IndexOf('=');
                if (idx <= 0)
                    continue;

                string key = line.Substring(0, idx).Trim();
                string value = line.Substring(idx + 1).Trim();
                values[key] = value;
            }

            string modeText;
            if (values.TryGetValue("mode", out modeText))
            {
                MachineInstallMode mode;
                // Mode names are matched without regard to case; unknown text leaves the mode at
                // its default.
                if (Enum.TryParse(modeText, true, out mode))
                    profile.Mode = mode;
            }

            profile.BackOfficeEnabled = ReadBool(values, "backoffice_enabled");
            profile.PosEnabled = ReadBool(values, "pos_enabled");

            string createdUtc;
            // Save writes timestamps in round-trip form. These styles read a value with no offset
            // as UTC and return a UTC DateTime either way.
            if (values.TryGetValue("created_utc", out createdUtc)
                && DateTime.TryParse(createdUtc, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out DateTime createdValue))
            {
                profile.CreatedUtc = createdValue;
            }

            string updatedUtc;
            if (values.TryGetValue("updated_utc", out updatedUtc)
                && DateTime.TryParse(updatedUtc, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out DateTime updatedValue))
            {
                profile.UpdatedUtc = updatedValue;
            }

            return profile;
        }

        /// <summary>
        /// Every save rewrites the whole file from these six lines, so any other keys in the file
        /// are lost. CreatedUtc is kept from Load and UpdatedUtc is stamped with the current time.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(RuntimePaths.SharedConfigDir);
            UpdatedUtc = DateTime.UtcNow;

            string[] lines =
            {
                "# PrinoRia machine install profile",
                "mode=" + Mode.ToString(),
                "backoffice_enabled=" + (BackOfficeEnabled ? "1" : "0"),
                "pos_enabled=" + (PosEnabled ? "1" : "0"),
                "created_utc=" + CreatedUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                "updated_utc=" + UpdatedUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
            };

            File.WriteAllLines(RuntimePaths.MachineProfilePath, lines);
        }

        /// <summary>
        /// Enables the back-office role while keeping the POS flag as it was loaded. An
        /// uninitialized machine becomes Server and a Till becomes Mixed; Server and Mixed stay
        /// unchanged.
        /// </summary>
        public static MachineInstallProfile MarkBackOfficeInstall()
        {
            MachineInstallProfile profile = Load();
            profile.BackOfficeEnabled = true;
            if (profile.Mode == MachineInstallMode.Unknown)
                profile.Mode = MachineInstallMode.Server;
            else if (profile.Mode == MachineInstallMode.Till)
                profile.Mode = MachineInstallMode.Mixed;
            profile.Save();
            return profile;
        }

        /// <summary>
        /// The mirror of MarkBackOfficeInstall: an uninitialized machine becomes Till and a Server
        /// becomes Mixed, while the back-office flag is left as it was loaded.
        /// </summary>
        public static MachineInstallProfile MarkPosInstall()
        {
            MachineInstallProfile profile = Load();
            profile.PosEnabled = true;
            if (profile.Mode == MachineInstallMode.Unknown)
                profile.Mode = MachineInstallMode.Till;
            else if (profile.Mode == MachineInstallMode.Server)
                profile.Mode = MachineInstallMode.Mixed;
            profile.Save();
            return profile;
        }

        /// <summary>
        /// Overwrites the mode and both flags exactly as given, with no merging. The file is still
        /// loaded first so that the original CreatedUtc survives.
        /// </summary>
        public static MachineInstallProfile SetInstallRole(MachineInstallMode mode, bool backOfficeEnabled, bool posEnabled)
        {
            MachineInstallProfile profile = Load();
            profile.Mode = mode;
            profile.BackOfficeEnabled = backOfficeEnabled;
            profile.PosEnabled = posEnabled;
            profile.Save();
            return profile;
        }

        /// <summary>
        /// Returns true for "1" or for any casing of "true"; a missing key, "0", "yes" or any other
        /// text gives false.
        /// </summary>
        private static bool ReadBool(IDictionary<string, string> values, string key)
        {
            string raw;
            if (!values.TryGetValue(key, out raw))
                return false;

            if (raw == "1")
                return true;

            bool parsed;
            return bool.TryParse(raw, out parsed) && parsed;
        }
    }

    internal sealed class ServerRuntimeStatus
    {
        public bool LocalDbServiceDetected { get; set; }
        public string LocalDbServiceName { get; set; }
        public bool LocalDbServiceRunning { get; set; }
        public bool LocalWebServiceDetected { get; set; }
        public string LocalWebServiceName { get; set; }
        public bool LocalWebServiceRunning { get; set; }
        public bool WebRuntimeFilesDetected { get; set; }
        public string WebRuntimePath { get; set; }
        public bool SharedServiceConfigExists { get; set; }
        public bool PosConfigExists { get; set; }
        public bool SharedWebConfigExists { get; set; }
        public bool MariaDbRuntimePayloadDetected { get; set; }
        public bool ApacheRuntimePayloadDetected { get; set; }
        public bool PhpRuntimePayloadDetected { get; set; }
        public bool RuntimeTemplatesDetected { get; set; }
        public bool RuntimeToolsDetected { get; set; }
        public bool GeneratedMariaDbIniExists { get; set; }
        public bool GeneratedApacheSiteConfExists { get; set; }
        public bool GeneratedPhpIniExists { get; set; }
        public bool InstalledWebSourceDetected { get; set; }
        public bool LocalDbLoginVerified { get; set; }
        public bool LocalDbDatabaseVerified { get; set; }

        /// <summary>
        /// Each line turns flags into text; a detected service shows its name with "(running)" or
        /// "(installed, not running)", for example "DB Service: X (running)". The final Trim drops
        /// the trailing line break.
        /// </summary>
        public string BuildSummary()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Server Runtime Readiness");
            sb.AppendLine("DB Service: " + (LocalDbServiceDetected ? (LocalDbServiceName + (LocalDbServiceRunning ? " (running)" : " (installed, not running)")) : "not detected"));
            sb.AppendLine("Web Service: " + (LocalWebServiceDetected ? (LocalWebServiceName + (LocalWebServiceRunning ? " (running)" : " (installed, not running)")) : "not detected"));
            sb.AppendLine("Web Runtime Files: " + (WebRuntimeFilesDetected ? WebRuntimePath : "not detected"));
            sb.AppendLine("Runtime Payloads: MariaDB=" + YesNo(MariaDbRuntimePayloadDetected)
                + " Apache=" + YesNo(ApacheRuntimePayloadDetected)
                + " PHP=" + YesNo(PhpRuntimePayloadDetected));
            sb.AppendLine("Templates: " + YesNo(RuntimeTemplatesDetected) + " | Scripts: " + YesNo(RuntimeToolsDetected));
            sb.AppendLine("Installed Web Source: " + YesNo(InstalledWebSourceDetected));
            sb.AppendLine("service-db.json: " + (SharedServiceConfigExists ? "present" : "missing"));
            sb.AppendLine("pos-db.json: " + (PosConfigExists ? "present" : "missing"));
            sb.AppendLine("web-db.php: " + (SharedWebConfigExists ? "present" : "missing"));
            sb.AppendLine("my.ini: " + (GeneratedMariaDbIniExists ? "present" : "missing"));
            sb.AppendLine("apache-site.conf: " + (GeneratedApacheSiteConfExists ? "present" : "missing"));
            sb.AppendLine("php.ini: " + (GeneratedPhpIniExists ? "present" : "missing"));
            sb.AppendLine("DB Exists: " + YesNo(LocalDbDatabaseVerified) + " | App Login: " + YesNo(LocalDbLoginVerified));
            return sb.ToString().Trim();
        }

        private static string YesNo(bool value)
        {
            return value ? "yes" : "no";
        }
    }
}
