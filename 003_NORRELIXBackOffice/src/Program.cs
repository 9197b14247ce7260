/*
 * Drives Back Office startup: it marks this machine's install profile, then loops until a working
 * database connection is configured, running the first-run wizard and the local server bootstrap
 * when no settings exist. Next it checks the licence, ensures a default administrator, and hands
 * control to a loop of login followed by the main window. DbConfig holds the connection settings.
 * Load prefers the shared settings store over the older line-per-value file, while Save writes
 * both, so every pass of the setup loop re-reads whatever the settings screens just saved.
 */
using System;
using System.IO;
using System.Data.Common;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Runs before database setup so the setup loop can read this machine's install mode for
        // its status message; a failure here only shows a warning and startup carries on.
        EnsureMachineInstallProfile();

        // First-run config
        if (!EnsureDatabaseConfigured())
            return;

        // The licence check, licence dialog and admin checks all share this one connection; any
        // exception inside the block ends startup with a connection-failure message, so the login
        // loop is never reached.
        try
        {
            using var cn = DbHelper.Open();
            var license = LicenseService.ValidateInstalledLicense(cn);
            if (!license.IsLicenseUsable)
            {
                using (var licenseForm = new FrmLicenseManager(true, license.Message))
                {
                    if (licenseForm.ShowDialog() != DialogResult.OK)
                        return;
                }

                // Validates again on the same open connection because the licence dialog may have
                // installed a licence; a second failure exits, with fallback text when Message is
                // null.
                license = LicenseService.ValidateInstalledLicense(cn);
                if (!license.IsLicenseUsable)
                {
                    MessageBox.Show(license.Message ?? "License is still invalid.", "Back Office");
                    return;
                }
            }

            // A true result means a default account was just created; the permission repair is
            // tried only when it returns false, so at most one of the two notices appears.
            if (DbHelper.EnsureDefaultAdminUser(cn))
            {
                MessageBox.Show(
                    "No Back Office users were found, so a default account was created.\n\nUsername: Admin\nPIN: 1234\n\nChange this immediately after logging in.",
                    "Back Office",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else if (DbHelper.RepairInitialAdminPermissions(cn))
            {
                MessageBox.Show(
                    "The initial Admin account permissions were repaired.\n\nUsername: Admin\nPIN: 1234\n\nChange this PIN immediately after logging in.",
                    "Back Office",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Database connection failed. " + ex.Message, "Back Office");
            return;
        }

        // One pass per login session: cancelling the login dialog, or closing the main window
        // without a logout request, ends the program.
        while (true)
        {
            using (var login = new FrmLogin())
            {
                if (login.ShowDialog() != DialogResult.OK)
                    break;
            }

            Application.Run(new FrmMain());

            if (!BackOfficeSession.LogoutRequested)
                break;

            // Clears the previous user's session before the login dialog is shown again.
            BackOfficeSession.Clear();
        }
    }

    private static void EnsureMachineInstallProfile()
    {
        try
        {
            NORRELIX.Shared.MachineInstallProfile.MarkBackOfficeInstall();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Back Office could not write the local machine setup profile.\n\n" + ex.Message,
                "PrinoRia Back Office Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Returns true only after a real connection has opened; it returns false when the user cancels
    /// the wizard or the settings prompt. Every other path falls through to the next pass, which
    /// reloads settings from disk.
    /// </summary>
    private static bool EnsureDatabaseConfigured()
{
    while (true)
    {
        var cfg = DbConfig.Load();
        var machineProfile = NORRELIX.Shared.MachineInstallProfile.Load();
        string connectionError = null;

        // Because the && stops early, TryOpenDatabase runs only when settings exist and are
        // complete; otherwise connectionError stays null and the error text is left out of the
        // prompt.
        if (DbConfig.Exists() && cfg.IsConfigured && TryOpenDatabase(cfg, out connectionError))
        {
            return true;
        }

        // First run: the wizard records the machine role, then the settings screen opens
        // pre-filled with the recommended values for that role.
        if (!DbConfig.Exists())
        {
            if (!RunFirstRunWizard())
                return false;

            // Only launch DB settings if wizard completed
            using (var settings = new FrmSettings(true, CreateRecommendedBackOfficeConfig()))
            {
                settings.ShowDialog();
            }

            // A bootstrap failure only warns; the loop then re-checks the saved settings, so an
            // unreachable server leads to the settings prompt on the next pass.
            if (!TryFinalizeBackOfficeFirstRun(out var bootstrapSummary))
            {
                MessageBox.Show(
                    "Back Office saved the local database settings, but the bundled local server runtime is not ready yet.\n\n" + bootstrapSummary + "\n\nFix this first, then test/save again. Do not continue until local MariaDB is installed and running.",
                    "PrinoRia Back Office Setup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        else
        {
            var friendlyStatus = DbConfig.Exists()
                ? "The saved database settings are incomplete or the connection could not be opened."
                : "No database settings file was found yet.";

            var openSettings = MessageBox.Show(
                "This Back Office machine is currently marked as: " + FormatMode(machineProfile.Mode) + "\n\n"
                + "Back Office database connection is not configured yet or could not be opened.\n\n"
                + "Next step:\n"
                + "Open Back Office Database Settings now and point this server/workstation to the correct MariaDB database.\n\n"
                + "Current config file:\n"
                + DbConfig.ConfigPath + "\n\n"
                + "Machine profile:\n"
                + NORRELIX.Shared.RuntimePaths.MachineProfilePath + "\n\n"
                + "Status:\n"
                + friendlyStatus
                + (DbConfig.Exists() && cfg.IsConfigured ? "\n\nError:\n" + connectionError : string.Empty),
                "PrinoRia Back Office Setup",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);

            if (openSettings != DialogResult.OK)
                return false;

            // The false argument and null config open the settings screen without first-run
            // defaults, unlike the wizard path above.
            using (var settings = new FrmSettings(false, null))
            {
                settings.ShowDialog();
            }
        }

        // important:
        // after returning from first-run wizard / settings,
        // loop again so app reloads latest config from disk
    }
    }

    private static bool RunFirstRunWizard()
    {
        using var wizard = new FrmFirstRunWizard();
        if (wizard.ShowDialog() != DialogResult.OK)
            return false;

        // The third argument is true only when Mixed is chosen.
        var mode = wizard.SelectedMode;
        NORRELIX.Shared.MachineInstallProfile.SetInstallRole(
            mode,
            true,
            mode == NORRELIX.Shared.MachineInstallMode.Mixed);

        return true;
    }

    /// <summary>
    /// Only Server and Mixed machines get local server values. Till or unassigned machines keep the
    /// property defaults, whose empty Database and Username leave IsConfigured false.
    /// </summary>
    private static DbConfig CreateRecommendedBackOfficeConfig()
    {
        var machineMode = NORRELIX.Shared.MachineInstallProfile.Load().Mode;
        var cfg = new DbConfig();

        if (machineMode == NORRELIX.Shared.MachineInstallMode.Server || machineMode == NORRELIX.Shared.MachineInstallMode.Mixed)
        {
            cfg.Host = "127.0.0.1";
            cfg.Port = 3306;
            cfg.Database = "prinoria";
            cfg.Username = "prinoria_app";
            cfg.Password = string.Empty;
        }

        return cfg;
    }

    private static bool TryFinalizeBackOfficeFirstRun(out string summary)
    {
        try
        {
            var cfg = DbConfig.Load();
            if (!cfg.IsConfigured)
            {
                summary = "Database settings are still incomplete.";
                return false;
            }

            var bootstrapOk = NORRELIX.Shared.ServerRuntimeBootstrap.TryBootstrapLocalRuntime(
                cfg.Host,
                cfg.Port,
                cfg.Database,
                cfg.Username,
                cfg.Password,
                out var bootstrapMessage);

            // The runtime is probed even when the bootstrap failed, so the summary always carries
            // both the runtime status and the bootstrap message.
            var status = NORRELIX.Shared.ServerRuntimeBootstrap.ProbeLocalRuntime();
            summary = status.BuildSummary() + "\n\nBootstrap:\n" + bootstrapMessage;
            if (!bootstrapOk)
                return false;

            MessageBox.Show(
                "Back Office first-run setup saved.\n\n" + summary,
                "PrinoRia Back Office Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return true;
        }
        catch (Exception ex)
        {
            // Every path assigns summary, including this catch, which turns any exception into a
            // failed result.
            summary = "Bundled local runtime bootstrap failed.\n\n" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Opens a connection and disposes it at once, purely as a reachability test; the exception
    /// message is passed back so the prompt can show it.
    /// </summary>
    private static bool TryOpenDatabase(DbConfig cfg, out string error)
    {
        error = null;

        try
        {
            using var cn = new MySqlConnection(cfg.ToConnectionString());
            cn.Open();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string FormatMode(NORRELIX.Shared.MachineInstallMode mode)
    {
        // Any mode not listed, including new enum values, is shown as "Unassigned".
        return mode switch
        {
            NORRELIX.Shared.MachineInstallMode.Server => "Server / Back Office",
            NORRELIX.Shared.MachineInstallMode.Till => "Till",
            NORRELIX.Shared.MachineInstallMode.Mixed => "Mixed",
            _ => "Unassigned"
        };
    }
}

/// <summary>
/// Holds the connection settings. The property defaults point at a local server on port 3306 and
/// leave the database and user blank.
/// </summary>
internal class DbConfig
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 3306;
    public string Database { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";

    /// <summary>
    /// The password is not required, so settings with an empty password still count as configured.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Host) &&
        Port > 0 &&
        !string.IsNullOrWhiteSpace(Database) &&
        !string.IsNullOrWhiteSpace(Username);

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

    // --- paths/persistence ---
    private static string ConfigDir => NORRELIX.Shared.RuntimePaths.BackOfficeConfigDir;
    public static string ConfigPath => NORRELIX.Shared.RuntimePaths.BackOfficeDbConfigPath;

    public static bool Exists()
    {
        return NORRELIX.Shared.SharedDbConfigStore.Exists() ||
               !string.IsNullOrWhiteSpace(NORRELIX.Shared.RuntimePaths.ResolveFirstExisting(NORRELIX.Shared.RuntimePaths.BackOfficeDbConfigCandidates()));
    }

    /// <summary>
    /// Writes to the shared store first, then the older file in Host, Port, Database, Username,
    /// Password line order, which is the order Load reads back.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(ConfigDir);
        NORRELIX.Shared.SharedDbConfigStore.Save(Host, Port, Database, Username, Password);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Host);
        sb.AppendLine(Port.ToString());
        sb.AppendLine(Database);
        sb.AppendLine(Username);
        sb.AppendLine(Password ?? string.Empty);

        File.WriteAllText(ConfigPath, sb.ToString());
    }

    /// <summary>
    /// When the shared store exists, its values are returned and the older file is ignored.
    /// Otherwise the first existing candidate file is read, and a missing file gives the property
    /// defaults.
    /// </summary>
    public static DbConfig Load()
    {
        var cfg = new DbConfig();

        if (NORRELIX.Shared.SharedDbConfigStore.Exists())
        {
            var shared = NORRELIX.Shared.SharedDbConfigStore.Load();
            cfg.Host = shared.Host;
            cfg.Port = shared.Port;
            cfg.Database = shared.Database;
            cfg.Username = shared.Username;
            cfg.Password = shared.Password;
            return cfg;
        }

        var legacyPath = NORRELIX.Shared.RuntimePaths.ResolveFirstExisting(NORRELIX.Shared.RuntimePaths.BackOfficeDbConfigCandidates());
        if (string.IsNullOrWhiteSpace(legacyPath))
            return cfg;

        var lines = File.ReadAllLines(legacyPath);
        if (lines.Length > 0) cfg.Host = lines[0];
        if (lines.Length > 1 && int.TryParse(lines[1], out var port)) cfg.Port = port;
        if (lines.Length > 2) cfg.Database = lines[2];
        if (lines.Length > 3) cfg.Username = lines[3];
        if (lines.Length > 4) cfg.Password = lines[4];

        return cfg;
    }
}
