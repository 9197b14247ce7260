/*
 * Turns a comma-separated file of staff accounts into preview rows, then into user creates and
 * updates with their roles. BuildPreview maps the headers onto fixed keys, matches each row to an
 * existing user by username and checks the row: a username is required, a new user needs a PIN,
 * active must read as true or false, and every role must exist unless missing roles may be created.
 * Nothing is written while previewing. ImportPreview writes only rows marked CanImport, each on its
 * own so one failure does not stop the rest: it creates missing roles when allowed, inserts or
 * updates the user (a blank PIN on an update keeps the current PIN) and sets the user's roles when
 * the row names any, or always for a new user. ProductCsvImportService is its neighbour for
 * products.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Holds no state. Every call loads roles and users afresh from the given connection, so a
    /// preview shows the database as it was when the preview was built.
    /// </summary>
    internal static class UserCsvImportService
    {
        /// <summary>
        /// Returns one preview row for each non-blank data line, in file order. A row that fails a
        /// check is still returned, with Status Error and its reason. Only problems with the whole
        /// file throw: no path, no file, no data rows, or no known header.
        /// </summary>
        public static List<UserImportPreviewRow> BuildPreview(MySqlConnection conn, string filePath, bool createMissingRoles)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new Exception("Choose a CSV file first.");

            if (!File.Exists(filePath))
                throw new Exception("CSV file not found.");

            List<Dictionary<string, string>> rows = ParseCsv(filePath, out List<int> rowNumbers);
            if (rows.Count == 0)
                throw new Exception("The CSV file is empty.");

            Dictionary<string, long> roles = LoadRoleMap(conn);
            // Existing users are keyed by their trimmed username, ignoring case. If two stored
            // usernames differ only in case or padding, the first one GetUsers returns is used.
            Dictionary<string, UserItem> users = DbHelper.GetUsers(conn)
                .GroupBy(u => (u.Username ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // This set is shared across rows, so a username repeated in any letter case fails on
            // its second and later appearances while the first one can still import.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var preview = new List<UserImportPreviewRow>();

            for (int i = 0; i < rows.Count; i++)
            {
                // rowNumbers[i] lines up with rows[i] because ParseCsv adds to both lists in the
                // same step.
                preview.Add(BuildPreviewRow(rowNumbers[i], rows[i], roles, users, seen, createMissingRoles));
            }

            return preview;
        }

        /// <summary>
        /// Rows are written one at a time with no transaction, so rows before a failing one stay
        /// written. Rows not marked CanImport are skipped and do not count as created, updated or
        /// failed.
        /// </summary>
        public static UserImportResult ImportPreview(MySqlConnection conn, IEnumerable<UserImportPreviewRow> rows, bool createMissingRoles)
        {
            var result = new UserImportResult();
            // The role map is loaded again rather than taken from the preview, because roles may
            // change between preview and import. Roles created during this run are added to the
            // map, so later rows reuse them.
            Dictionary<string, long> roles = LoadRoleMap(conn);

            foreach (UserImportPreviewRow row in rows ?? Enumerable.Empty<UserImportPreviewRow>())
            {
                if (row == null || !row.CanImport || row.Request == null)
                    continue;

                try
                {
                    UserImportRequest request = row.Request;
                    var roleIds = new List<long>();
                    // RoleNames come from SplitRoles already trimmed and lower case, which matches
                    // the keys that LoadRoleMap builds.
                    foreach (string roleName in request.RoleNames)
                    {
                        if (!roles.TryGetValue(roleName, out long roleId))
                        {
                            // With role creation off, a role that has gone missing since the
                            // preview fails the row here, before any user is touched.
                            if (!createMissingRoles)
                                throw new Exception("Role not found: " + roleName);
                            roleId = DbHelper.EnsureRole(conn, roleName);
                            roles[roleName] = roleId;
                        }
                        roleIds.Add(roleId);
                    }

                    if (request.IsUpdate)
                    {
                        DbHelper.UpdateUser(conn, request.ExistingUserId, request.DisplayName, request.Pin, request.Active);
                        // Roles are replaced only when the row named some, so a blank roles cell
                        // leaves an existing user's roles unchanged.
                        if (roleIds.Count > 0)
                            DbHelper.SetUserRoles(conn, request.ExistingUserId, roleIds);
                        result.Updated++;
                    }
                    else
                    {
                        long userId = DbHelper.InsertUser(conn, request.Username, request.DisplayName, request.Pin, request.Active);
                        // A new user always gets SetUserRoles, even with an empty list when the
                        // row named no roles.
                        DbHelper.SetUserRoles(conn, userId, roleIds);
                        result.Created++;
                    }
                }
                catch (Exception ex)
                {
                    result.Failed++;
                    // RowNumber is the line in the file, so the message points to the line the
                    // user sees in the CSV, not to a position in the preview.
                    result.FailedMessages.Add("Row " + row.RowNumber.ToString(CultureInfo.InvariantCulture) + ": " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Starts as an Error row that cannot import. It switches to Ready only after every check
        /// passes, so any check that throws leaves Status Error with the exception text as the
        /// message.
        /// </summary>
        private static UserImportPreviewRow BuildPreviewRow(
            int rowNumber,
            Dictionary<string, string> row,
            Dictionary<string, long> roles,
            Dictionary<string, UserItem> users,
            HashSet<string> seen,
            bool createMissingRoles)
        {
            string username = Get(row, "username");
            var preview = new UserImportPreviewRow
            {
                RowNumber = rowNumber,
                Action = "Create",
                Username = username,
                DisplayName = Get(row, "display_name"),
                Active = true,
                RolesDisplay = Get(row, "roles"),
                Status = "Error",
                CanImport = false
            };

            try
            {
                if (string.IsNullOrWhiteSpace(username))
                    throw new Exception("Username is required.");

                // The name is recorded before the later checks run. So even if this row then
                // fails, for example for a missing PIN, a second row with the same username is
                // still rejected as a duplicate.
                if (!seen.Add(username))
                    throw new Exception("Username appears more than once in the file.");

                users.TryGetValue(username, out UserItem existing);
                preview.Action = existing == null ? "Create" : "Update";

                string pin = Get(row, "pin");
                // An existing user may leave the PIN blank; Request.Pin then stays empty.
                if (existing == null && string.IsNullOrWhiteSpace(pin))
                    throw new Exception("PIN is required for new users.");

                // Example: a blank display_name cell for existing user anna, whose display name is
                // Anna K, gives Anna K. For a new user the fallback is the username itself.
                string displayName = FirstNonBlank(Get(row, "display_name"), existing?.DisplayName, username);
                // The default passed is true for a new user and the current Active flag for an
                // existing one.
                bool active = ProductCsvImportService.ParseBoolOrDefault(Get(row, "active"), existing == null || existing.Active);

                List<string> roleNames = SplitRoles(Get(row, "roles"));
                // Missing roles are only noted here; nothing is created until ImportPreview runs.
                List<string> missing = roleNames.Where(r => !roles.ContainsKey(r)).ToList();
                if (missing.Count > 0 && !createMissingRoles)
                    throw new Exception("Role not found: " + string.Join(", ", missing));

                preview.DisplayName = displayName;
                preview.Active = active;
                // When no roles are named, an existing user's current roles are shown, since the
                // import leaves them as they are.
                preview.RolesDisplay = roleNames.Count > 0 ? string.Join(", ", roleNames) : (existing?.Roles ?? string.Empty);
                preview.Request = new UserImportRequest
                {
                    Username = username,
                    DisplayName = displayName,
                    Pin = pin,
                    Active = active,
                    RoleNames = roleNames,
                    IsUpdate = existing != null,
                    ExistingUserId = existing?.Id ?? 0
                };
                preview.Status = "Ready";
                preview.CanImport = true;
                // The role note takes priority. An update with a blank PIN that also creates a
                // role shows only "Role will be created".
                preview.Message = missing.Count > 0
                    ? "Role will be created: " + string.Join(", ", missing)
                    : (existing != null && string.IsNullOrWhiteSpace(pin) ? "Current PIN kept." : "Ready to import.");
            }
            catch (Exception ex)
            {
                preview.Message = ex.Message;
            }

            return preview;
        }

        /// <summary>
        /// Role names are kept as FrmRoleEdit saves them: trimmed and lower case.
        /// </summary>
        private static Dictionary<string, long> LoadRoleMap(MySqlConnection conn)
        {
            // The dictionary ignores case and its keys are lower-cased. If two roles differ only
            // in case or padding, the later one in GetRoles order wins.
            var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (RoleItem role in DbHelper.GetRoles(conn))
            {
                if (role != null && !string.IsNullOrWhiteSpace(role.Name))
                    map[role.Name.Trim().ToLowerInvariant()] = role.Id;
            }
            return map;
        }

        /// <summary>
        /// Example: " Admin; cashier/ADMIN " gives admin and cashier. Empty pieces and repeats are
        /// dropped, and the order of first appearance is kept.
        /// </summary>
        private static List<string> SplitRoles(string value)
        {
            return (value ?? string.Empty)
                .Split(new[] { ',', ';', '/', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(r => r.Trim().ToLowerInvariant())
                .Where(r => r.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The first line is the header; each later non-blank line is one row, numbered by its
        /// line in the file. Unknown headers are dropped.
        /// </summary>
        private static List<Dictionary<string, string>> ParseCsv(string filePath, out List<int> rowNumbers)
        {
            rowNumbers = new List<int>();
            var rows = new List<Dictionary<string, string>>();
            string[] lines = File.ReadAllLines(filePath);
            if (lines.Length == 0)
                return rows;

            // Unknown headers become empty strings rather than being removed, so the later columns
            // keep their positions and are matched by index.
            string[] headers = ProductCsvImportService.ParseCsvLine(lines[0]).Select(MapHeader).ToArray();
            if (headers.All(string.IsNullOrEmpty))
                throw new Exception("The CSV header row has no known columns.");

            for (int i = 1; i < lines.Length; i++)
            {
                // Skipped blank lines still advance i, so row numbers stay tied to the lines of
                // the file.
                if (string.IsNullOrWhiteSpace(lines[i]))
                    continue;

                List<string> fields = ProductCsvImportService.ParseCsvLine(lines[i]);
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int col = 0; col < headers.Length; col++)
                {
                    if (!string.IsNullOrEmpty(headers[col]))
                        values[headers[col]] = col < fields.Count ? fields[col].Trim() : string.Empty;
                }

                rows.Add(values);
                rowNumbers.Add(i + 1);
            }

            return rows;
        }

        private static string MapHeader(string header)
        {
            // Only letters and digits survive after lower-casing, so "Display Name",
            // "display_name" and "DISPLAY-NAME" all become displayname.
            string key = new string((header ?? string.Empty).Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            switch (key)
            {
                case "username":
                case "user":
                    return "username";
                case "displayname":
                case "name":
                    return "display_name";
                case "pin":
                    return "pin";
                case "active":
                    return "active";
                case "roles":
                case "role":
                case "rolenames":
                    return "roles";
                default:
                    return string.Empty;
            }
        }

        private static string Get(Dictionary<string, string> row, string key)
        {
            // A missing key reads as empty, never null, so callers can test it with
            // IsNullOrWhiteSpace alone.
            return row.TryGetValue(key, out string value) ? value : string.Empty;
        }

        private static string FirstNonBlank(params string[] values)
        {
            // Returns the first value that has non-space text, trimmed, or an empty string when
            // every value is null or blank.
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;
        }
    }
}
