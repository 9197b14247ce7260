/*
 * Starts the till by marking the machine as a till install, then loops until a saved database
 * configuration opens a connection, running a role wizard and settings dialog on first run. It
 * then checks the server schema and repeats PIN login followed by the sales screen. Shared state
 * lives in AppSession: the till code comes from the saved config, store fields come from the
 * stores row, and cashier fields are set at login and cleared at logout. Setup, schema or licence
 * failures end the program, while a bad PIN only reopens the login dialog.
 */
using System;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using NORRELIX.Shared;

namespace NORRELIX.Pos
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Both calls come before any form is created, because
            // SetCompatibleTextRenderingDefault throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Loads the till code from any saved config before setup runs; its errors are
            // swallowed, so a missing or broken config simply reaches the settings flow below.
            ApplyMachineIdentityFromConfig();
            EnsureMachineInstallProfile();

            // Each check returns false only after the user cancels or a failure has already been
            // shown, so the program exits without a login dialog.
            if (!EnsureDatabaseConfigured())
                return;

            if (!EnsureServerSchemaReady())
                return;

            // Each pass is one cashier shift: login, the sales screen, then back here only when a
            // logout was requested.
            while (true)
            {
                using (var login = new FrmLogin())
                {
                    if (login.ShowDialog() != DialogResult.OK)
                        break;

                    string loginError;
                    bool stopStartup;
                    // stopStartup separates licence failures, which show their own message and end
                    // the program, from PIN or connection errors, which are shown here before the
                    // login dialog reopens.
                    if (!TryInitializeCashierSession(login.CashierCode, out loginError, out stopStartup))
                    {
                        if (stopStartup)
                            break;
                        MessageBox.Show(loginError ?? "Login failed.", "Login", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        continue;
                    }
                }

                // Cleared before each run so the flag reflects only this run of the main form; if
                // it is still false afterwards, the program ends.
                AppSession.LogoutRequested = false;
                Application.Run(new FrmMainPos());
                if (!AppSession.LogoutRequested)
                    break;

                // Cashier identity is cleared so the next login starts blank; store and licence
                // fields are reloaded by the next successful login.
                AppSession.CashierCode = string.Empty;
                AppSession.CashierName = string.Empty;
                AppSession.CashierId = 0;
            }
        }
        /// <summary>
        /// A failure to write the profile only warns, and startup continues without it.
        /// </summary>
        static void EnsureMachineInstallProfile()
        {
            try
            {
                MachineInstallProfile.MarkPosInstall();
            }
            catch (Exception ex)
            {
                MessageBox.Show("POS could not write the local machine setup profile.\n\n" + ex.Message, "PrinoRia POS Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns true once a saved, complete config opens a connection, and false when the user
        /// cancels. With no config file it runs the role wizard and a first-run settings dialog
        /// with recommended values; with an incomplete or unreachable config it offers the plain
        /// settings dialog. In both cases the loop then checks again.
        /// </summary>
        static bool EnsureDatabaseConfigured()
        {
            while (true)
            {
                DbConfig cfg = PosDatabase.GetConfiguration();
                MachineInstallProfile machineProfile = MachineInstallProfile.Load();
                string initialConversionError = null;
                // Short-circuit order means a connection is attempted, and initialConversionError
                // filled, only for an existing, complete config.
                if (DbConfig.Exists() && cfg.IsConfigured && TryOpenDatabase(cfg, out initialConversionError))
                    return true;

                if (!DbConfig.Exists())
                {
                    if (!RunFirstRunWizard())
                        return false;

                    using (var frm = new FrmSettings(true, CreateRecommendedPosConfig()))
                        frm.ShowDialog();

                    ApplyMachineIdentityFromConfig();
                    // Both outcomes return to the top of the loop, where the freshly saved file
                    // decides whether to continue or prompt again.
                    if (FinalizePosFirstRunValidation())
                        continue;
                    // user may choose to retry settings via loop
                    continue;
                }

                string reason = DbConfig.Exists()
                    ? "The saved database settings are incomplete or the connection could not be opened."
                    : "No database settings file was found yet.";

                // Error text is appended only when a connection was actually attempted. Any answer
                // but OK abandons setup.
                if (MessageBox.Show(
                        "This POS machine is currently marked as: " + FormatMode(machineProfile.Mode) + "\n\n" +
                        "POS database connection is not configured yet or could not be opened.\n\n" +
                        "Next step:\n" +
                        "Open POS Database Settings now, enter the server database details, and confirm the till code for this workstation.\n\n" +
                        "Current config file:\n" + DbConfig.ConfigPath + "\n\n" +
                        "Machine profile:\n" + RuntimePaths.MachineProfilePath + "\n\n" +
                        "Status:\n" + reason +
                        ((DbConfig.Exists() && cfg.IsConfigured) ? ("\n\nError:\n" + initialConversionError) : string.Empty),
                        "PrinoRia POS Setup",
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Warning) != DialogResult.OK)
                    return false;

                using (var frm = new FrmSettings(false, null))
                    frm.ShowDialog();

                // The till code is re-read because the settings dialog may have saved a new one.
                ApplyMachineIdentityFromConfig();
            }
        }

        /// <summary>
        /// Cancelling the wizard aborts setup. The second argument to SetInstallRole is true only
        /// when the Mixed role is chosen.
        /// </summary>
        static bool RunFirstRunWizard()
        {
            using (var frm = new FrmFirstRunWizard())
            {
                if (frm.ShowDialog() != DialogResult.OK)
                    return false;
                MachineInstallMode selectedMode = frm.SelectedMode;
                MachineInstallProfile.SetInstallRole(selectedMode, selectedMode == MachineInstallMode.Mixed, true);
                return true;
            }
        }

        /// <summary>
        /// Mixed machines default to a server on the local loopback interface. Till-only machines
        /// leave the host empty, so the user must enter the server. Both use MySQL's default port
        /// 3306, the same database and user, a blank password, and till code POS1.
        /// </summary>
        static DbConfig CreateRecommendedPosConfig()
        {
            MachineInstallProfile profile = MachineInstallProfile.Load();
            var cfg = new DbConfig();
            if (profile.Mode == MachineInstallMode.Mixed)
            {
                cfg.Host = "127.0.0.1";
                cfg.Port = 3306;
                cfg.Database = "prinoria";
                cfg.Username = "prinoria_pos";
                cfg.Password = string.Empty;
            }
            else
            {
                cfg.Host = string.Empty;
                cfg.Port = 3306;
                cfg.Database = "prinoria";
                cfg.Username = "prinoria_pos";
                cfg.Password = string.Empty;
            }
            cfg.PosCode = "POS1";
            return cfg;
        }

        /// <summary>
        /// Runs after the first-run settings. It refreshes the till code, checks the schema, fills
        /// the store profile (its errors are ignored), and validates the licence for the current
        /// store and till. Each failure shows its own message and returns false.
        /// </summary>
        static bool FinalizePosFirstRunValidation()
        {
            try
            {
                ApplyMachineIdentityFromConfig();
                if (!EnsureServerSchemaReady())
                    return false;
                ResolveStoreProfile();
                using (var conn = PosDatabase.OpenConnection())
                {
                    var license = PosLicenseService.ValidateInstalledLicense(conn, AppSession.StoreCode, AppSession.PosCode);
                    AppSession.PosLicenseStatus = license;
                    if (!license.IsLicenseUsable)
                    {
                        MessageBox.Show(
                            PosLicenseService.BuildSummary(license) + "\n\nUpdate the server connection, till code, or the store license in Back Office, then try setup again.",
                            "PrinoRia POS Setup",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return false;
                    }

                    MessageBox.Show(
                        "POS first-run setup saved.\n\n" + PosLicenseService.BuildSummary(license),
                        "PrinoRia POS Setup",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("POS first-run validation failed. " + ex.Message, "PrinoRia POS Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        static void ApplyMachineIdentityFromConfig()
        {
            try
            {
                var cfg = PosDatabase.GetConfiguration();
                // A blank till code leaves the current AppSession value unchanged.
                if (!string.IsNullOrWhiteSpace(cfg.PosCode))
                    AppSession.PosCode = cfg.PosCode.Trim();
            }
            catch
            {
                // The settings dialog will handle invalid configuration.
            }
        }

        static bool TryOpenDatabase(DbConfig cfg, out string error)
        {
            return PosDatabase.TryOpenConnection(cfg, out error);
        }

        static string FormatMode(MachineInstallMode mode)
        {
            // Any value other than the three named roles is shown as Unassigned.
            switch (mode)
            {
                case MachineInstallMode.Server:
                    return "Server / Back Office";
                case MachineInstallMode.Till:
                    return "Till";
                case MachineInstallMode.Mixed:
                    return "Mixed";
                default:
                    return "Unassigned";
            }
        }

        /// <summary>
        /// Opens its own connection. A failed validation and an exception both show a message and
        /// return false, so callers only need to stop.
        /// </summary>
        static bool EnsureServerSchemaReady()
        {
            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    string error;
                    if (PosSchemaVerifier.TryValidate(conn, out error))
                        return true;
                    MessageBox.Show(error, "PrinoRia Server Upgrade Required", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("POS could not validate the server database schema. " + ex.Message, "PrinoRia Server Validation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// The steps run in order: authenticate, resolve the store, validate the licence against
        /// that store and till, then prime the config cache. Only a licence failure sets
        /// stopStartup. An exception while connecting or authenticating becomes error text, so the
        /// login is retried.
        /// </summary>
        static bool TryInitializeCashierSession(string code, out string error, out bool stopStartup)
        {
            error = null;
            stopStartup = false;

            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    if (!TryAuthenticateCashier(conn, code, out error))
                        return false;

                    // Errors are ignored so login still proceeds, with store fields kept from
                    // earlier; the licence is then checked against whatever store code AppSession
                    // holds.
                    try { ResolveStoreProfile(conn); } catch { }

                    try
                    {
                        if (!ValidatePosLicenseStartup(conn))
                        {
                            stopStartup = true;
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("POS license validation failed. " + ex.Message, "PrinoRia POS License", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        stopStartup = true;
                        return false;
                    }

                    // A failure to prime the cache does not block the login.
                    try { ConfigStore.PrimeCache(conn); } catch { }

                    return true;
                }
            }
            catch (Exception ex)
            {
                AppSession.CashierName = "";
                AppSession.CashierId = 0;
                error = "Login failed. " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The trimmed PIN is hashed and matched against active users' pin_hash. The LEFT JOINs
        /// keep users without roles, whose roles column is NULL and becomes an empty string, so
        /// they get no access. If several active users share a hash, ORDER BY id with LIMIT 1 picks
        /// the lowest id.
        /// </summary>
        static bool TryAuthenticateCashier(MySqlConnection conn, string code, out string error)
        {
            error = null;
            code = (code ?? string.Empty).Trim();
            // The cashier fields are reset first so a failed attempt never leaves an earlier
            // cashier's name or id in place.
            AppSession.CashierCode = code;
            AppSession.CashierName = "";
            AppSession.CashierId = 0;

            if (string.IsNullOrWhiteSpace(code))
            {
                error = "Cashier PIN is required.";
                return false;
            }

            string pinHash = HashPin(code);

            using (var cmd = new MySqlCommand(@"
SELECT u.id, u.display_name, u.username,
       GROUP_CONCAT(r.name ORDER BY r.name SEPARATOR ', ') AS roles
FROM users u
LEFT JOIN user_roles ur ON ur.user_id = u.id
LEFT JOIN roles r ON r.id = ur.role_id
WHERE u.active = 1 AND u.pin_hash = @pin
GROUP BY u.id, u.display_name, u.username
ORDER BY id
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@pin", pinHash);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Roles arrive as one string joined by ", " in name order, for example
                        // "cashier, manager".
                        var roles = reader.IsDBNull(3) ? "" : reader.GetString(3);
                        if (!HasPosAccess(roles))
                        {
                            error = "User is not allowed to use POS.";
                            return false;
                        }

                        AppSession.CashierId = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
                        var displayName = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        var username = reader.IsDBNull(2) ? "" : reader.GetString(2);
                        // The display name falls back to the username when blank. The username
                        // replaces the cashier code only when it is non-blank.
                        AppSession.CashierName = string.IsNullOrWhiteSpace(displayName) ? username : displayName;
                        if (!string.IsNullOrWhiteSpace(username))
                            AppSession.CashierCode = username;
                        return true;
                    }
                }
            }

            error = "Invalid cashier PIN.";
            AppSession.CashierName = "";
            AppSession.CashierId = 0;
            return false;
        }

        /// <summary>
        /// Example: "admin, Cashier" splits into "admin" and " Cashier"; the second trims to
        /// "Cashier", matches ignoring case, and returns true. "supervisor" returns false, and so
        /// does an empty or whitespace string.
        /// </summary>
        static bool HasPosAccess(string roles)
        {
            if (string.IsNullOrWhiteSpace(roles))
                return false;
            foreach (var raw in roles.Split(','))
            {
                var role = (raw ?? string.Empty).Trim();
                if (string.Equals(role, "cashier", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(role, "manager", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Opens its own connection and swallows every error, leaving the store fields unchanged.
        /// </summary>
        static void ResolveStoreProfile()
        {
            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    ResolveStoreProfile(conn);
                }
            }
            catch
            {
            }
        }

        static void ResolveStoreProfile(MySqlConnection conn)
        {
            // An id of 0 means no store was found, so EnsureStore is called with the current code
            // and name to get one.
            long storeId = PosSchema.ResolveStoreIdOrFirst(conn, AppSession.StoreCode);
            if (storeId == 0)
            {
                storeId = PosSchema.EnsureStore(conn, AppSession.StoreCode, AppSession.StoreName);
            }

            using (var cmd = new MySqlCommand(@"
SELECT code, name, address, phone, email, vat_number, registration_number, manager_name
FROM stores
WHERE id=@id
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@id", storeId);
                using (var reader = cmd.ExecuteReader())
                {
                    // If no row is read, every store field keeps its previous value. NULL columns
                    // become empty strings, except the code, which keeps the current value.
                    if (reader.Read())
                    {
                        AppSession.StoreCode = reader.IsDBNull(0) ? AppSession.StoreCode : reader.GetString(0);
                        AppSession.StoreName = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        AppSession.StoreAddress = reader.IsDBNull(2) ? "" : reader.GetString(2);
                        AppSession.StorePhone = reader.IsDBNull(3) ? "" : reader.GetString(3);
                        AppSession.StoreEmail = reader.IsDBNull(4) ? "" : reader.GetString(4);
                        AppSession.StoreVatNumber = reader.IsDBNull(5) ? "" : reader.GetString(5);
                        AppSession.StoreRegistrationNumber = reader.IsDBNull(6) ? "" : reader.GetString(6);
                        AppSession.StoreManagerName = reader.IsDBNull(7) ? "" : reader.GetString(7);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the connection-taking overload; exceptions are shown and turned into false.
        /// </summary>
        static bool ValidatePosLicenseStartup()
        {
            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    return ValidatePosLicenseStartup(conn);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("POS license validation failed. " + ex.Message, "PrinoRia POS License", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        static bool ValidatePosLicenseStartup(MySqlConnection conn)
        {
            var license = PosLicenseService.ValidateInstalledLicense(conn, AppSession.StoreCode, AppSession.PosCode);
            // The result is stored before the check, so AppSession holds the latest status even
            // when the licence is unusable.
            AppSession.PosLicenseStatus = license;
            if (license.IsLicenseUsable)
                return true;

            MessageBox.Show(
                PosLicenseService.BuildSummary(license) + "\n\nOpen Back Office License Manager to import or renew the correct store/till license.",
                "PrinoRia POS License",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Computes SHA-256 over the UTF-8 bytes of the PIN. The "x2" format turns the 32-byte hash
        /// into 64 lowercase hex characters, which must match the form stored in users.pin_hash,
        /// because the query compares the strings exactly. A null PIN is hashed as an empty string.
        /// </summary>
        internal static string HashPin(string pin)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var data = System.Text.Encoding.UTF8.GetBytes(pin ?? string.Empty);
                var hash = sha.ComputeHash(data);
                var sb = new System.Text.StringBuilder();
                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

    }
}
