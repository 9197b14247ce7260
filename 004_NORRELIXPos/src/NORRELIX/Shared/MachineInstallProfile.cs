/*
 * Keeps a small key=value text file that records which roles this machine was set up for and when,
 * and rebuilds a profile object from it. Load reads every line into a case-insensitive map, then
 * copies the known keys into a fresh profile, keeping the defaults for anything missing or
 * unparsable. Save writes all fields back in a fixed order. The Mark and SetInstallRole helpers
 * each do one load, change and save round trip, so the file on disk is the only shared state and
 * each call sees what the previous one wrote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NORRELIX.SharedBranding;

namespace NORRELIX.Shared
{
    internal sealed class MachineInstallProfile
    {
        public MachineInstallMode Mode { get; set; }
        public bool BackOfficeEnabled { get; set; }
        public bool PosEnabled { get; set; }
        /// <summary>
        /// Both stamps start at construction time, and Load replaces them only when the file holds
        /// a parsable value.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

        public static bool Exists()
        {
            return File.Exists(RuntimePaths.MachineProfilePath);
        }

        public static MachineInstallProfile Load()
        {
            // A missing file yields a profile with both flags false and Mode at its enum default,
            // not an error.
            var profile = new MachineInstallProfile();
            if (!Exists())
                return profile;

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(RuntimePaths.MachineProfilePath))
            {
                var trimmed = (line ?? string.Empty).Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
                    continue;

                // Only the first '=' splits, so "a=b=c" gives key "a" and value "b=c". A line that
                // starts with '=' (split 0) or has none (split -1) is skipped.
                var split = trimmed.IndexOf('=');
                if (split <= 0)
                    continue;

                var key = trimmed.Substring(0, split).Trim();
                var value = trimmed.Substring(split + 1).Trim();
                // A repeated key overwrites the earlier one, so the last line wins.
                values[key] = value;
            }

            string modeRaw;
            if (values.TryGetValue("mode", out modeRaw))
            {
                MachineInstallMode parsedMode;
                // Parsing ignores case, so "mode=till" and "mode=Till" both give Till. An
                // unrecognised name leaves Mode unchanged.
                if (Enum.TryParse(modeRaw, true, out parsedMode))
                    profile.Mode = parsedMode;
            }

            profile.BackOfficeEnabled = ReadBool(values, "backoffice_enabled");
            profile.PosEnabled = ReadBool(values, "pos_enabled");

            string createdUtcRaw;
            // Save writes the round-trip "o" format. Assuming and adjusting to UTC means a stamp
            // without an offset is read as UTC and one with an offset is converted, so both come
            // back with Kind Utc.
            if (values.TryGetValue("created_utc", out createdUtcRaw)
                && DateTime.TryParse(
                    createdUtcRaw,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var parsedCreatedUtc))
            {
                profile.CreatedUtc = parsedCreatedUtc;
            }

            string updatedUtcRaw;
            if (values.TryGetValue("updated_utc", out updatedUtcRaw)
                && DateTime.TryParse(
                    updatedUtcRaw,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var parsedUpdatedUtc))
            {
                profile.UpdatedUtc = parsedUpdatedUtc;
            }

            return profile;
        }

        public void Save()
        {
            // WriteAllLines throws when the folder is missing, so the folder is created first;
            // this does nothing if it already exists.
            Directory.CreateDirectory(RuntimePaths.SharedConfigDir);
            // UpdatedUtc is refreshed on every save, while CreatedUtc keeps the loaded value, or
            // the construction time when no file existed.
            UpdatedUtc = DateTime.UtcNow;

            var lines = new[]
            {
                "# PrinoRia machine install profile",
                "mode=" + Mode.ToString(),
                "backoffice_enabled=" + (BackOfficeEnabled ? "1" : "0"),
                "pos_enabled=" + (PosEnabled ? "1" : "0"),
                "created_utc=" + CreatedUtc.ToString("o", CultureInfo.InvariantCulture),
                "updated_utc=" + UpdatedUtc.ToString("o", CultureInfo.InvariantCulture)
            };

            File.WriteAllLines(RuntimePaths.MachineProfilePath, lines);
        }

        public static MachineInstallProfile MarkBackOfficeInstall()
        {
            var profile = Load();
            profile.BackOfficeEnabled = true;

            // An unset machine becomes Server, and a Till gains back office and becomes Mixed.
            // Server and Mixed stay as they are, so calling this twice changes nothing more.
            if (profile.Mode == MachineInstallMode.Unknown)
                profile.Mode = MachineInstallMode.Server;
            else if (profile.Mode == MachineInstallMode.Till)
                profile.Mode = MachineInstallMode.Mixed;

            profile.Save();
            return profile;
        }

        public static MachineInstallProfile MarkPosInstall()
        {
            var profile = Load();
            profile.PosEnabled = true;

            // This mirrors MarkBackOfficeInstall: Unknown becomes Till and Server becomes Mixed,
            // so running both Mark methods in either order ends at Mixed with both flags true.
            if (profile.Mode == MachineInstallMode.Unknown)
                profile.Mode = MachineInstallMode.Till;
            else if (profile.Mode == MachineInstallMode.Server)
                profile.Mode = MachineInstallMode.Mixed;

            profile.Save();
            return profile;
        }

        public static MachineInstallProfile SetInstallRole(MachineInstallMode mode, bool backOfficeEnabled, bool posEnabled)
        {
            // The role and both flags are overwritten as given, without the merge rules above.
            // Loading first keeps the stored CreatedUtc.
            var profile = Load();
            profile.Mode = mode;
            profile.BackOfficeEnabled = backOfficeEnabled;
            profile.PosEnabled = posEnabled;
            profile.Save();
            return profile;
        }

        private static bool ReadBool(IDictionary<string, string> values, string key)
        {
            string raw;
            if (!values.TryGetValue(key, out raw))
                return false;

            // "1" is what Save writes. Any other text goes through bool.TryParse, which accepts
            // "true" or "false" in any case. Everything else, including "yes", "0" or a missing
            // key, reads as false.
            if (raw == "1")
                return true;

            bool parsed;
            return bool.TryParse(raw, out parsed) && parsed;
        }
    }
}
