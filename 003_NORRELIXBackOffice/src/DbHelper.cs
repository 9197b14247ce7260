/*
 * Provides the back-office database access layer over MySQL connections. Open builds a connection
 * from the stored configuration and, once per distinct server, database and migration file set,
 * runs schema creation and pending migrations before handing the connection back. The remaining
 * methods take that open connection and run parameterised SQL for audit entries, roles and their
 * permission keys, users and PIN sign-in, debtor accounts, and online customer pay-on-collection
 * approvals. Audit entries and approval outbox rows take the acting user's id and name from
 * BackOfficeSession. The default administrator and its repair path both depend on the manager role
 * holding every key in BackOfficePermissions.AllKeys.
 */
using MySql.Data.MySqlClient;
using NORRELIX.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace NORRELIX.BackOffice
{
    internal static partial class DbHelper
    {
        /// <summary>
        /// Returns an open connection whose schema has been checked for this process; the caller
        /// owns it and must dispose it.
        /// </summary>
        public static MySqlConnection Open()
        {
            var connectionString = DbConfig.Load().ToConnectionString();
            var conn = new MySqlConnection(connectionString);

            try
            {
                // Schema initialisation must run on an already open connection, because it reads
                // DataSource and Database and executes DDL and migrations through it.
                conn.Open();
                EnsureSchemaInitialized(conn);
                return conn;
            }
            catch
            {
                // Any failure while opening or initialising disposes the connection before
                // rethrowing, so a caller never receives a half-prepared connection and nothing is
                // leaked.
                conn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Schema keys (see BuildSchemaInitializationKey) already brought up to date in this
        /// process, and the lock that guards both the set and the work that adds to it.
        /// </summary>
        private static readonly object SchemaInitializationSync = new object();
        private static readonly HashSet<string> InitializedSchemas = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Runs on every Open, but real schema work happens only the first time a given key is seen
        /// in this process; later calls only pay for listing the migration folder and one set
        /// lookup.
        /// </summary>
        private static void EnsureSchemaInitialized(MySqlConnection conn)
        {
            var migrationsDirectory = GetMigrationsDirectory();
            // The key is built outside the lock because it touches only the file system and
            // connection properties, not the shared set.
            var schemaKey = BuildSchemaInitializationKey(conn, migrationsDirectory);

            // The check and the work share one lock, so two threads opening connections at the
            // same moment cannot both run EnsureAll and the migrations for the same key.
            lock (SchemaInitializationSync)
            {
                if (InitializedSchemas.Contains(schemaKey))
                    return;

                // If either step throws, the key is never added to the set, so the next Open
                // retries the whole initialisation instead of treating the schema as ready.
                BackOfficeSchema.EnsureAll(conn);
                SchemaMigrationRunner.ApplyPending(conn, migrationsDirectory, "legacy-bootstrap");
                InitializedSchemas.Add(schemaKey);
            }
        }

        /// <summary>
        /// Combines server, database and the sorted migration file names into one string, for
        /// example "localhost|shop|001_init.sql|002_accounts.sql". Adding or renaming a .sql file
        /// changes the key and forces initialisation to run again; editing a file's contents does
        /// not, since only names are used.
        /// </summary>
        private static string BuildSchemaInitializationKey(MySqlConnection conn, string migrationsDirectory)
        {
            // Names are sorted case-insensitively so the key stays the same regardless of the
            // order the file system returns them. A missing folder gives the fixed text "missing",
            // which still yields one stable key per database.
            var migrationState = Directory.Exists(migrationsDirectory)
                ? string.Join(
                    "|",
                    Directory.GetFiles(migrationsDirectory, "*.sql")
                        .Select(Path.GetFileName)
                        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
                : "missing";
            // Null DataSource or Database become empty strings so the join never fails and the key
            // stays deterministic.
            return string.Join(
                "|",
                conn.DataSource ?? string.Empty,
                conn.Database ?? string.Empty,
                migrationState);
        }

        /// <summary>
        /// Migrations are looked up beside the running executable, not relative to the current
        /// working directory, so the result does not change with how the program was started.
        /// </summary>
        private static string GetMigrationsDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql", "migrations");
        }
        /// <summary>
        /// These Ensure methods only forward to BackOfficeSchema so callers can keep using DbHelper
        /// as the single entry point for schema checks.
        /// </summary>
        public static void EnsureCoreTables(MySqlConnection conn)
        {
            BackOfficeSchema.EnsureCoreTables(conn);
        }
        public static void EnsureConfigTable(MySqlConnection conn) => BackOfficeSchema.EnsureConfigTable(conn);
        public static void EnsureAuditTable(MySqlConnection conn) => BackOfficeSchema.EnsureAuditTable(conn);

        /// <summary>
        /// Writes one audit_log row for a back-office action. Blank actions and a null connection
        /// are ignored silently, and every error inside is swallowed, so callers can log after
        /// their own work without guarding the call.
        /// </summary>
        public static void LogAudit(MySqlConnection conn, string action, string details)
        {
            if (string.IsNullOrWhiteSpace(action) || conn == null) return;
            try
            {
                // The store id comes from GetDefaultStoreId, and its code is looked up separately;
                // if no stores row matches, the code stays empty rather than failing the insert.
                long storeId = GetDefaultStoreId(conn);
                string storeCode = "";
                using (var cmd = new MySqlCommand("SELECT code FROM stores WHERE id=@id LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@id", storeId);
                    var s = cmd.ExecuteScalar();
                    if (s != null && s != DBNull.Value) storeCode = s.ToString();
                }

                using (var cmdIns = new MySqlCommand(@"
INSERT INTO audit_log
(store_id, terminal_id, store_code, terminal_code, cashier_id, cashier_code, action, details)
VALUES
(@store_id, NULL, @store_code, @terminal_code, @cashier_id, @cashier_code, @action, @details);", conn))
                {
                    cmdIns.Parameters.AddWithValue("@store_id", storeId);
                    cmdIns.Parameters.AddWithValue("@store_code", storeCode ?? "");
                    // Back-office entries always use the fixed terminal code "BACKOFFICE" and a
                    // NULL terminal_id, which keeps them apart from entries written with a real
                    // terminal.
                    cmdIns.Parameters.AddWithValue("@terminal_code", "BACKOFFICE");
                    // A session UserId of zero or less, such as before sign-in, is stored as NULL
                    // instead of a fake id.
                    cmdIns.Parameters.AddWithValue(
                        "@cashier_id",
                        BackOfficeSession.UserId > 0 ? BackOfficeSession.UserId : (object)DBNull.Value);
                    // Username is preferred over DisplayName here, the opposite order from the
                    // approval outbox below, so the same user can appear under different names in
                    // the two tables.
                    cmdIns.Parameters.AddWithValue(
                        "@cashier_code",
                        BackOfficeSession.Username ?? BackOfficeSession.DisplayName ?? "");
                    cmdIns.Parameters.AddWithValue("@action", action);
                    cmdIns.Parameters.AddWithValue("@details", details ?? "");
                    cmdIns.ExecuteNonQuery();
                }
            }
            catch
            {
                // Never break business flow if audit logging fails
            }
        }

        public static void EnsureGrvTables(MySqlConnection conn)
        {
            BackOfficeSchema.EnsureGrvTables(conn);
        }

        public static void EnsurePluTables(MySqlConnection conn)
        {
            BackOfficeSchema.EnsurePluTables(conn);
        }

        public static void EnsureCashTables(MySqlConnection conn)
        {
            BackOfficeSchema.EnsureCashTables(conn);
        }
        public static void EnsureStockColumns(MySqlConnection conn)
        {
            BackOfficeSchema.EnsureStockColumns(conn);
        }

        public static void EnsureAccountsTables(MySqlConnection conn)
        {
            BackOfficeSchema.EnsureAccountsTables(conn);
        }

        public static void EnsureStoreProfileColumns(MySqlConnection conn)
        {
            BackOfficeSchema.EnsureStoreProfileColumns(conn);
        }

        public static void EnsureDefaultRoles(MySqlConnection conn)
        {
            BackOfficeSchema.EnsureDefaultRoles(conn);
        }
        /// <summary>
        /// Returns the id of the role with this exact name, creating it if no row matches. Callers
        /// use it to make sure a role exists before granting permissions or assigning users.
        /// </summary>
        public static long EnsureRole(MySqlConnection conn, string name)
        {
            using (var cmd = new MySqlCommand("SELECT id FROM roles WHERE name=@name LIMIT 1", conn))
            {
                cmd.Parameters.AddWithValue("@name", name);
                var res = cmd.ExecuteScalar();
                // ExecuteScalar returns null when no row matches, which is the only case that
                // falls through to the insert.
                if (res != null) return Convert.ToInt64(res);
            }

            using (var cmd = new MySqlCommand("INSERT INTO roles (name) VALUES (@name)", conn))
            {
                cmd.Parameters.AddWithValue("@name", name);
                cmd.ExecuteNonQuery();
                return cmd.LastInsertedId;
            }
        }

        /// <summary>
        /// Lists every role ordered by name; a NULL name would make GetString throw, so the roles
        /// table is expected to always hold a name.
        /// </summary>
        public static List<RoleItem> GetRoles(MySqlConnection conn)
        {
            var list = new List<RoleItem>();
            using (var cmd = new MySqlCommand("SELECT id, name FROM roles ORDER BY name", conn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    list.Add(new RoleItem
                    {
                        Id = r.GetInt64(0),
                        Name = r.GetString(1)
                    });
                }
            }
            return list;
        }
        
        /// <summary>
        /// Renames a role in place; an unknown id updates nothing and raises no error.
        /// </summary>
        public static void UpdateRole(MySqlConnection conn, long roleId, string name)
        {
            using (var cmd = new MySqlCommand("UPDATE roles SET name=@name WHERE id=@id;", conn))
            {
                cmd.Parameters.AddWithValue("@id", roleId);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the role's permission keys in a case-insensitive set, so keys that differ only
        /// in letter case count once. RepairInitialAdminPermissions compares the size of this set
        /// before and after granting keys.
        /// </summary>
        public static HashSet<string> GetRolePermissions(MySqlConnection conn, long roleId)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new MySqlCommand("SELECT permission_key FROM role_permissions WHERE role_id=@id ORDER BY permission_key;", conn))
            {
                cmd.Parameters.AddWithValue("@id", roleId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        if (!r.IsDBNull(0)) set.Add(r.GetString(0));
                    }
                }
            }
            return set;
        }

        /// <summary>
        /// Replaces a role's whole permission list: all existing rows are deleted, then each key is
        /// inserted. A null or empty sequence leaves the role with no permissions at all.
        /// </summary>
        public static void SetRolePermissions(
            MySqlConnection conn,
            long roleId,
            IEnumerable<string> permissionKeys)
        {
            // Delete and inserts share one transaction; if any insert throws, the transaction is
            // disposed without Commit and rolled back, so the role keeps its old permissions
            // instead of ending up half-cleared.
            using (var transaction = conn.BeginTransaction())
            {
                using (var deleteCmd = new MySqlCommand(
                    "DELETE FROM role_permissions WHERE role_id=@id;",
                    conn,
                    transaction))
                {
                    deleteCmd.Parameters.AddWithValue("@id", roleId);
                    deleteCmd.ExecuteNonQuery();
                }

                // Keys are inserted as given, with no trimming or removal of duplicates.
                foreach (var key in permissionKeys ?? Array.Empty<string>())
                {
                    using (var insertCmd = new MySqlCommand(
                        "INSERT INTO role_permissions (role_id, permission_key) VALUES (@id, @key);",
                        conn,
                        transaction))
                    {
                        insertCmd.Parameters.AddWithValue("@id", roleId);
                        insertCmd.Parameters.AddWithValue("@key", key);
                        insertCmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Collects the union of permission keys over all roles the user holds; DISTINCT and the
        /// case-insensitive set mean a key granted by two roles appears once. A user with no roles
        /// gets an empty set.
        /// </summary>
        public static HashSet<string> GetUserPermissionKeys(MySqlConnection conn, long userId)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new MySqlCommand(@"
SELECT DISTINCT rp.permission_key
FROM user_roles ur
JOIN role_permissions rp ON rp.role_id = ur.role_id
WHERE ur.user_id=@uid
ORDER BY rp.permission_key;", conn))
            {
                cmd.Parameters.AddWithValue("@uid", userId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        if (!r.IsDBNull(0))
                            keys.Add(r.GetString(0));
                    }
                }
            }
            return keys;
        }

        /// <summary>
        /// Returns every user with a comma-separated list of role names, used for display rather
        /// than permission checks.
        /// </summary>
        public static List<UserItem> GetUsers(MySqlConnection conn)
        {
            var list = new List<UserItem>();
            // The LEFT JOINs keep users who have no roles; for them GROUP_CONCAT yields NULL,
            // which becomes an empty Roles string. A user with two roles gets text such as
            // "cashier, manager".
            using (var cmd = new MySqlCommand(@"
SELECT u.id, u.username, u.display_name, u.active,
       GROUP_CONCAT(r.name ORDER BY r.name SEPARATOR ', ') AS roles
FROM users u
LEFT JOIN user_roles ur ON ur.user_id = u.id
LEFT JOIN roles r ON r.id = ur.role_id
GROUP BY u.id, u.username, u.display_name, u.active
ORDER BY u.username;", conn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // A NULL active flag counts as active here, the same default
                    // TryAuthenticateUser uses when signing in.
                    list.Add(new UserItem
                    {
                        Id = r.GetInt64(0),
                        Username = r.IsDBNull(1) ? "" : r.GetString(1),
                        DisplayName = r.IsDBNull(2) ? "" : r.GetString(2),
                        Active = r.IsDBNull(3) ? true : (r.GetInt32(3) == 1),
                        Roles = r.IsDBNull(4) ? "" : r.GetString(4)
                    });
                }
            }
            return list;
        }

        public static bool HasAnyUsers(MySqlConnection conn)
        {
            return CountUsers(conn) > 0;
        }

        /// <summary>
        /// Counts all rows in users, active or not, so an inactive user alone is enough to stop a
        /// default administrator being created.
        /// </summary>
        private static int CountUsers(MySqlConnection conn)
        {
            using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM users", conn))
            {
                var result = cmd.ExecuteScalar();
                // A null or DBNull result is treated as zero users rather than raising a
                // conversion error.
                return result == null || result == DBNull.Value
                    ? 0
                    : Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// True when at least one user_roles row links this user to this role.
        /// </summary>
        private static bool UserHasRole(MySqlConnection conn, long userId, long roleId)
        {
            using (var cmd = new MySqlCommand(
                "SELECT COUNT(*) FROM user_roles WHERE user_id=@user_id AND role_id=@role_id;",
                conn))
            {
                cmd.Parameters.AddWithValue("@user_id", userId);
                cmd.Parameters.AddWithValue("@role_id", roleId);
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Adds each key to the role without removing existing ones; INSERT IGNORE makes MySQL skip
        /// rows it rejects as duplicates, so calling this repeatedly with the same keys is
        /// harmless. Unlike SetRolePermissions, it runs without a transaction.
        /// </summary>
        private static void EnsureRoleHasPermissions(
            MySqlConnection conn,
            long roleId,
            IEnumerable<string> permissionKeys)
        {
            foreach (var key in permissionKeys ?? Array.Empty<string>())
            {
                using (var cmd = new MySqlCommand(
                    "INSERT IGNORE INTO role_permissions (role_id, permission_key) VALUES (@role_id, @permission_key);",
                    conn))
                {
                    cmd.Parameters.AddWithValue("@role_id", roleId);
                    cmd.Parameters.AddWithValue("@permission_key", key);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Creates the first administrator only when the users table is empty, returning true if it
        /// did and false otherwise. The new user holds only the manager role, which is first given
        /// every key in BackOfficePermissions.AllKeys, so it can reach every screen.
        /// </summary>
        public static bool EnsureDefaultAdminUser(MySqlConnection conn)
        {
            if (HasAnyUsers(conn))
                return false;

            // Default roles are ensured first so that the manager role and the other standard
            // roles exist before the user is tied to one of them.
            EnsureDefaultRoles(conn);
            var managerRoleId = EnsureRole(conn, "manager");
            EnsureRoleHasPermissions(conn, managerRoleId, BackOfficePermissions.AllKeys);

            // The user is created active with the fixed default PIN, which
            // RepairInitialAdminPermissions later recognises by its hash.
            var userId = InsertUser(conn, "Admin", "Admin", "1234", true);
            SetUserRoles(conn, userId, new[] { managerRoleId });
            return true;
        }

        /// <summary>
        /// Tops up the manager role's permissions for an install that still has only the untouched
        /// default administrator. It returns false unless exactly one user exists, that user is the
        /// active default Admin, and the stored hash equals the hash of the default PIN.
        /// </summary>
        public static bool RepairInitialAdminPermissions(MySqlConnection conn)
        {
            if (conn == null || CountUsers(conn) != 1)
                return false;

            const string defaultPin = "1234";

            long adminUserId;
            string pinHash;
            // Matches on the exact username, display name and active flag written by
            // EnsureDefaultAdminUser; a renamed or deactivated admin is not repaired.
            using (var userCmd = new MySqlCommand(@"
SELECT id, pin_hash
FROM users
WHERE username='Admin' AND display_name='Admin' AND active=1
LIMIT 1;", conn))
            using (var reader = userCmd.ExecuteReader())
            {
                if (!reader.Read())
                    return false;

                adminUserId = reader.GetInt64(0);
                pinHash = reader.IsDBNull(1) ? null : reader.GetString(1);
            }

            // Comparison ignores letter case, the same rule TryAuthenticateUser applies when
            // checking a PIN.
            if (!string.Equals(pinHash, HashPin(defaultPin), StringComparison.OrdinalIgnoreCase))
                return false;

            // Any keys that AllKeys has gained since the admin was created are added; keys already
            // granted are left as they are.
            var managerRoleId = EnsureRole(conn, "manager");
            var permissionCountBefore = GetRolePermissions(conn, managerRoleId).Count;
            EnsureRoleHasPermissions(conn, managerRoleId, BackOfficePermissions.AllKeys);
            var permissionCountAfter = GetRolePermissions(conn, managerRoleId).Count;

            // True only when new keys were actually granted and the admin holds the manager role.
            // For example, if the role had 10 keys and AllKeys now adds two more, the count goes
            // from 10 to 12 and the result depends only on the role check; if nothing was missing,
            // the result is false.
            return permissionCountAfter > permissionCountBefore
                && UserHasRole(conn, adminUserId, managerRoleId);
        }
        /// <summary>
        /// Checks a username and PIN and, on success, returns the user with roles and permission
        /// keys. On failure user stays null and error holds a message ready to show; the checks run
        /// in the order required fields, user exists, active, PIN set, PIN matches.
        /// </summary>
        public static bool TryAuthenticateUser(
            MySqlConnection conn,
            string username,
            string pin,
            out AuthUser user,
            out string error)
        {
            user = null;
            error = null;

            long id = 0;
            string dbUser = "";
            string displayName = "";
            string roles = "";
            bool isManager = false;

            if (string.IsNullOrWhiteSpace(username))
            {
                error = "Username is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(pin))
            {
                error = "PIN is required.";
                return false;
            }

            // Username lookup is done in SQL, so whether it matches letter case depends on the
            // column's collation. Roles are folded into one text column so a single row returns
            // everything needed.
            using (var cmd = new MySqlCommand(@"
SELECT u.id, u.username, u.display_name, u.pin_hash, u.active,
       GROUP_CONCAT(r.name ORDER BY r.name SEPARATOR ', ') AS roles
FROM users u
LEFT JOIN user_roles ur ON ur.user_id = u.id
LEFT JOIN roles r ON r.id = ur.role_id
WHERE u.username=@u
GROUP BY u.id, u.username, u.display_name, u.pin_hash, u.active
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@u", username);

                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                    {
                        error = "User not found.";
                        return false;
                    }

                    // A NULL active flag is treated as active; any other value than 1 blocks
                    // sign-in.
                    var active = r.IsDBNull(4) ? 1 : r.GetInt32(4);
                    if (active != 1)
                    {
                        error = "User is inactive.";
                        return false;
                    }

                    string storedHash = r.IsDBNull(3) ? null : r.GetString(3);
                    if (string.IsNullOrWhiteSpace(storedHash))
                    {
                        error = "User has no PIN set.";
                        return false;
                    }

                    // Only hashes are compared and the plain PIN is never read back from the
                    // table; differences in letter case between the two hashes are ignored.
                    string inputHash = HashPin(pin);
                    if (!string.Equals(storedHash, inputHash, StringComparison.OrdinalIgnoreCase))
                    {
                        error = "Invalid PIN.";
                        return false;
                    }

                    var roleText = r.IsDBNull(5) ? "" : r.GetString(5);

                    id = r.GetInt64(0);
                    dbUser = r.IsDBNull(1) ? "" : r.GetString(1);
                    displayName = r.IsDBNull(2) ? "" : r.GetString(2);
                    roles = roleText;
                    // Any role name that contains "manager" anywhere, ignoring case, sets
                    // IsManager. With roles "cashier, store manager" it is true.
                    isManager = roleText != null
                        && roleText.IndexOf("manager", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }

            // The user is built after the reader is disposed because GetUserPermissionKeys runs
            // its own reader, and a MySQL connection allows only one open reader at a time; that
            // is why the row values were first copied into locals.
            user = new AuthUser
            {
                Id = id,
                Username = dbUser,
                DisplayName = displayName,
                Roles = roles,
                IsManager = isManager,
                Permissions = GetUserPermissionKeys(conn, id)
            };
            return true;
        }

        /// <summary>
        /// Lists all debtor accounts ordered by account number. A NULL balance or credit limit
        /// reads as zero, and a NULL active flag as 1.
        /// </summary>
        public static List<AccountItem> GetAccounts(MySqlConnection conn)
        {
            var list = new List<AccountItem>();
            using (var cmd = new MySqlCommand(
                "SELECT id, store_id, account_no, name, balance, credit_limit, active FROM accounts ORDER BY account_no;", conn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    list.Add(new AccountItem
                    {
                        Id = r.GetInt64(0),
                        StoreId = r.GetInt64(1),
                        AccountNo = r.IsDBNull(2) ? "" : r.GetString(2),
                        Name = r.IsDBNull(3) ? "" : r.GetString(3),
                        Balance = r.IsDBNull(4) ? 0m : r.GetDecimal(4),
                        CreditLimit = r.IsDBNull(5) ? 0m : r.GetDecimal(5),
                        Active = r.IsDBNull(6) ? 1 : r.GetInt32(6)
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the account with this id, or null when no row matches; columns are read with the
        /// same defaults as GetAccounts.
        /// </summary>
        public static AccountItem GetAccountById(MySqlConnection conn, long id)
        {
            using (var cmd = new MySqlCommand(
                "SELECT id, store_id, account_no, name, balance, credit_limit, active FROM accounts WHERE id=@id LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    return new AccountItem
                    {
                        Id = r.GetInt64(0),
                        StoreId = r.GetInt64(1),
                        AccountNo = r.IsDBNull(2) ? "" : r.GetString(2),
                        Name = r.IsDBNull(3) ? "" : r.GetString(3),
                        Balance = r.IsDBNull(4) ? 0m : r.GetDecimal(4),
                        CreditLimit = r.IsDBNull(5) ? 0m : r.GetDecimal(5),
                        Active = r.IsDBNull(6) ? 1 : r.GetInt32(6)
                    };
                }
            }
        }

        /// <summary>
        /// Creates a debtor account under the default store. Balance is not supplied, so the new
        /// row takes whatever the table defines for it.
        /// </summary>
        public static void InsertAccount(MySqlConnection conn, string accountNo, string name, decimal creditLimit, bool active)
        {
            long storeId = GetDefaultStoreId(conn);
            using (var cmd = new MySqlCommand(@"INSERT INTO accounts (store_id, account_no, name, credit_limit, active)
VALUES (@sid, @no, @name, @limit, @active);", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@no", accountNo);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@limit", creditLimit);
                cmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Changes name, credit limit and active flag only; account number, store and balance stay
        /// as they are. An unknown id updates nothing and raises no error.
        /// </summary>
        public static void UpdateAccount(MySqlConnection conn, long id, string name, decimal creditLimit, bool active)
        {
            using (var cmd = new MySqlCommand(
                "UPDATE accounts SET name=@name, credit_limit=@limit, active=@active WHERE id=@id;", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@limit", creditLimit);
                cmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lists online customers with their linked debtor account, if any. Rows are ordered
        /// approved first, then by display name, with id as a final tie-breaker so the order is
        /// stable between loads.
        /// </summary>
        public static List<OnlineCustomerAccountItem> GetOnlineCustomerAccounts(MySqlConnection conn)
        {
            var list = new List<OnlineCustomerAccountItem>();

            // COALESCE turns the debtor number and name into empty strings for customers with no
            // linked account, while the LEFT JOIN keeps those customers in the list.
            using (var cmd = new MySqlCommand(@"
SELECT oc.id, oc.store_id, oc.external_customer_id, oc.display_name, oc.email, oc.phone,
       oc.active, oc.pay_on_collection_approved, oc.approval_version, oc.debtor_account_id,
       COALESCE(a.account_no, ''), COALESCE(a.name, ''), oc.last_synced_at
FROM online_customer_accounts oc
LEFT JOIN accounts a ON a.id = oc.debtor_account_id
ORDER BY oc.pay_on_collection_approved DESC, oc.display_name, oc.id;", conn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // External id and display name are read without a null check, so those columns
                    // must never be NULL; a NULL approval version reads as 1.
                    list.Add(new OnlineCustomerAccountItem
                    {
                        Id = r.GetInt64(0),
                        StoreId = r.GetInt64(1),
                        ExternalCustomerId = r.GetString(2),
                        DisplayName = r.GetString(3),
                        Email = ReadString(r, 4, ""),
                        Phone = ReadString(r, 5, ""),
                        Active = !r.IsDBNull(6) && r.GetInt32(6) == 1,
                        PayOnCollectionApproved = !r.IsDBNull(7) && r.GetInt32(7) == 1,
                        ApprovalVersion = r.IsDBNull(8) ? 1L : r.GetInt64(8),
                        DebtorAccountId = ReadNullableLong(r, 9),
                        DebtorAccountNo = ReadString(r, 10, ""),
                        DebtorName = ReadString(r, 11, ""),
                        LastSyncedAt = r.IsDBNull(12) ? (DateTime?)null : r.GetDateTime(12)
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Sets a customer's pay-on-collection approval and debtor link, and in the same
        /// transaction queues an outbox event carrying the change. Afterwards it writes an audit
        /// entry; the outbox row is what any consumer of online_customer_approval_outbox reads.
        /// </summary>
        public static void QueueOnlineCustomerApproval(
            MySqlConnection conn,
            OnlineCustomerAccountItem customer,
            long? debtorAccountId,
            bool approved)
        {
            // Id must be positive because it is the key of the update below; an empty selection
            // fails before any database work.
            if (customer == null || customer.Id <= 0)
                throw new ArgumentException("Select an online customer.");

            // Built before the transaction from the caller's object, for example "Approved online
            // customer Jane (C123)."; the audit entry records the values passed in, not values
            // re-read from the database.
            var description = (approved ? "Approved" : "Revoked")
                + " online customer "
                + customer.DisplayName
                + " ("
                + customer.ExternalCustomerId
                + ").";

            // Update and outbox insert commit together or not at all; if either throws, disposing
            // the uncommitted transaction rolls both back, so no event is queued for a change that
            // was not saved.
            using (var transaction = conn.BeginTransaction())
            {
                using (var update = new MySqlCommand(@"
UPDATE online_customer_accounts
SET pay_on_collection_approved=@approved, debtor_account_id=@debtor_account_id
WHERE id=@id;", conn, transaction))
                {
                    update.Parameters.AddWithValue("@approved", approved ? 1 : 0);
                    update.Parameters.AddWithValue(
                        "@debtor_account_id",
                        debtorAccountId.HasValue ? debtorAccountId.Value : (object)DBNull.Value);
                    update.Parameters.AddWithValue("@id", customer.Id);
                    // The update must touch exactly one row; otherwise the exception aborts the
                    // transaction before any outbox row is written.
                    if (update.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Online customer was not found.");
                }

                using (var outbox = new MySqlCommand(@"
INSERT INTO online_customer_approval_outbox
(event_id, store_id, external_customer_id, pay_on_collection_approved, debtor_account_id, requested_by_user_id, requested_by_name)
VALUES (@event_id,@store_id,@external_customer_id,@approved,@debtor_account_id,@user_id,@user_name);", conn, transaction))
                {
                    // A new GUID per call gives each queued event its own id, so approving the
                    // same customer twice queues two separate events.
                    outbox.Parameters.AddWithValue("@event_id", Guid.NewGuid().ToString());
                    outbox.Parameters.AddWithValue("@store_id", customer.StoreId);
                    outbox.Parameters.AddWithValue("@external_customer_id", customer.ExternalCustomerId);
                    outbox.Parameters.AddWithValue("@approved", approved ? 1 : 0);
                    outbox.Parameters.AddWithValue(
                        "@debtor_account_id",
                        debtorAccountId.HasValue ? debtorAccountId.Value : (object)DBNull.Value);
                    outbox.Parameters.AddWithValue(
                        "@user_id",
                        BackOfficeSession.UserId > 0 ? BackOfficeSession.UserId : (object)DBNull.Value);
                    // DisplayName is preferred here with a final fallback of "Back Office", unlike
                    // LogAudit, which prefers Username.
                    outbox.Parameters.AddWithValue(
                        "@user_name",
                        BackOfficeSession.DisplayName ?? BackOfficeSession.Username ?? "Back Office");
                    outbox.ExecuteNonQuery();
                }

                transaction.Commit();
            }

            // The audit entry is written only after Commit, outside the transaction, and LogAudit
            // swallows its own errors, so an audit failure never undoes or hides a queued
            // approval.
            LogAudit(conn, "online_customer_approval_queued", description);
        }
    }
}
