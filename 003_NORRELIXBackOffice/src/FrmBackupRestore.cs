/*
 * Backs the Back Office database up to a SQL file and restores one, with the MariaDB client tools:
 * mariadb-dump (or mysqldump) writes the backup and the mariadb (or mysql) client reads a file back
 * into the configured database. The tools are looked for in the bundled runtime's bin folder under
 * RuntimePaths first and then on the PATH. Both run with the saved connection settings; the
 * password is handed over in the MYSQL_PWD environment variable rather than on the command line.
 * Backups are offered in the Backups folder under RuntimePaths, named after the database and time.
 * A restore replaces the tables the file holds, so it asks for confirmation first.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using NORRELIX.Shared;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Form that drives both flows: the click handlers collect a file path (and, for a restore, a
    /// confirmation), RunGuarded wraps the work with logging and message boxes, and the static
    /// BackupDatabase and RestoreDatabase build the tool arguments and hand them to Run. Being
    /// internal static, those two can also be called without the form.
    /// </summary>
    internal sealed class FrmBackupRestore : Form
    {
        /// <summary>
        /// FindTool loops over folders before names, so this order only decides between the two
        /// names within one folder. There, mariadb-dump is preferred over mysqldump.
        /// </summary>
        private static readonly string[] DumpToolNames = { "mariadb-dump", "mysqldump" };
        /// <summary>
        /// Same preference rule as the dump tools: within one folder, mariadb is chosen over mysql.
        /// </summary>
        private static readonly string[] ClientToolNames = { "mariadb", "mysql" };

        private readonly Label lblConnection = new Label();
        private readonly TextBox txtLog = new TextBox();
        private readonly Button btnBackup = new Button();
        private readonly Button btnRestore = new Button();

        /// <summary>
        /// The constructor builds the layout, then loads the settings and logs which tools were
        /// found. That lookup only feeds the log; each backup or restore searches again.
        /// </summary>
        public FrmBackupRestore()
        {
            Text = "Backup & Restore";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(760, 480);
            MinimumSize = new Size(560, 380);

            // The four rows are title, connection text, log and buttons. Only the log row is
            // percent-sized, so it takes all spare height when the window is resized.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(14),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var title = new Label
            {
                Text = "Backup & Restore",
                UseMnemonic = false,
                AutoSize = true,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 6)
            };

            lblConnection.AutoSize = true;
            lblConnection.ForeColor = Color.DimGray;
            lblConnection.Margin = new Padding(0, 0, 0, 10);

            txtLog.Dock = DockStyle.Fill;
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Font = new Font("Consolas", 9F);

            btnBackup.Text = "Back Up Now";
            btnBackup.Size = new Size(140, 38);
            btnBackup.Margin = new Padding(8, 0, 0, 0);
            btnBackup.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnBackup.Click += (s, e) => BackupClicked();

            btnRestore.Text = "Restore...";
            btnRestore.Size = new Size(140, 38);
            btnRestore.Margin = new Padding(8, 0, 0, 0);
            btnRestore.Click += (s, e) => RestoreClicked();

            // With right-to-left flow, the first control added (Restore) sits at the far right and
            // Back Up Now sits to its left.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            buttons.Controls.Add(btnRestore);
            buttons.Controls.Add(btnBackup);

            root.Controls.Add(title, 0, 0);
            root.Controls.Add(lblConnection, 0, 1);
            root.Controls.Add(txtLog, 0, 2);
            root.Controls.Add(buttons, 0, 3);
            Controls.Add(root);

            // Settings are read here only for display. Each click calls DbConfig.Load again, so
            // the values in use are those saved at click time.
            DbConfig cfg = DbConfig.Load();
            lblConnection.Text = "Database: " + cfg.Database + " on " + cfg.Host + ":" + cfg.Port + "\r\nBackup folder: " + RuntimePaths.BackupsRoot;
            Log("Backup tool: " + (FindTool(DumpToolNames) ?? "not found"));
            Log("Restore tool: " + (FindTool(ClientToolNames) ?? "not found"));
        }

        private void BackupClicked()
        {
            DbConfig cfg = DbConfig.Load();
            using (var dialog = new SaveFileDialog())
            {
                // The folder is created before the dialog opens so that InitialDirectory points at
                // an existing folder even before the first backup.
                Directory.CreateDirectory(RuntimePaths.BackupsRoot);
                dialog.Title = "Back Up Database";
                dialog.Filter = "SQL backup (*.sql)|*.sql";
                dialog.InitialDirectory = RuntimePaths.BackupsRoot;
                // The suggested name is the database name, a dash, an eight-digit date, a dash, a
                // six-digit 24-hour time and .sql, so names sort by time.
                dialog.FileName = cfg.Database + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".sql";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                // The work runs synchronously inside the using block, on the UI thread. The window
                // is busy until the tool exits, and dialog.FileName is still readable when the
                // lambda runs.
                RunGuarded("Backup", () => BackupDatabase(cfg, dialog.FileName), "Backup written to " + dialog.FileName);
            }
        }

        private void RestoreClicked()
        {
            DbConfig cfg = DbConfig.Load();
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Restore Database";
                dialog.Filter = "SQL backup (*.sql)|*.sql|All files|*.*";
                dialog.InitialDirectory = RuntimePaths.BackupsRoot;
                // RestoreDatabase checks the file again because it can also be called without this
                // dialog.
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                var answer = MessageBox.Show(
                    this,
                    "Restore " + Path.GetFileName(dialog.FileName) + " into database " + cfg.Database + "?\r\n\r\nThe tables in the backup replace the current ones.",
                    "Restore Database",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                // Any answer other than Yes, including closing the box, cancels without touching
                // the database.
                if (answer != DialogResult.Yes)
                    return;

                RunGuarded("Restore", () => RestoreDatabase(cfg, dialog.FileName), "Restored " + dialog.FileName + " into " + cfg.Database);
            }
        }

        /// <summary>
        /// Every exception from the action, including Run's report of a non-zero exit, is caught
        /// here, logged and shown, so it never reaches the click handler. The finally block
        /// re-enables both buttons and clears the wait cursor on success and failure alike.
        /// </summary>
        private void RunGuarded(string title, Action action, string doneMessage)
        {
            btnBackup.Enabled = false;
            btnRestore.Enabled = false;
            UseWaitCursor = true;
            try
            {
                Log(title + " started...");
                action();
                Log(doneMessage);
                MessageBox.Show(this, doneMessage, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log(title + " failed: " + ex.Message);
                MessageBox.Show(this, title + " failed. " + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                UseWaitCursor = false;
                btnBackup.Enabled = true;
                btnRestore.Enabled = true;
            }
        }

        /// <summary>
        /// Each entry is stamped with the local time of day only, with two spaces before the text.
        /// </summary>
        private void Log(string line)
        {
            txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + line + "\r\n");
        }

        /// <summary>
        /// The tool is located first, so a missing tool fails before any folder is created.
        /// Path.GetFullPath resolves a relative path against the current directory, and the same
        /// full path is used for the folder and for the result file.
        /// </summary>
        internal static void BackupDatabase(DbConfig cfg, string path)
        {
            string tool = FindTool(DumpToolNames) ?? throw new FileNotFoundException("mariadb-dump was not found in the runtime folder or on the PATH.");
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            // GetDirectoryName gives null for a root path, so the folder is created only when
            // there is one.
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);

            // --result-file makes the tool write the file itself; Run just drains stdout.
            // --single-transaction dumps InnoDB tables from one consistent snapshot, and
            // --add-drop-table puts DROP TABLE before each CREATE, which is why a restore replaces
            // tables.
            string args = ConnectionArguments(cfg)
                + " --single-transaction --routines --triggers --add-drop-table --default-character-set=utf8mb4"
                + " --result-file=" + Quote(Path.GetFullPath(path)) + " " + Quote(cfg.Database);
            Run(tool, args, cfg.Password, null);
        }

        /// <summary>
        /// The file is checked before the tool is looked up, so a missing file is reported even
        /// when the client is also missing.
        /// </summary>
        internal static void RestoreDatabase(DbConfig cfg, string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Backup file not found.", path);

            string tool = FindTool(ClientToolNames) ?? throw new FileNotFoundException("The mariadb client was not found in the runtime folder or on the PATH.");
            // The database name is passed as the client's default database, so unqualified
            // statements in the file run against it. No file option is given: Run feeds the file
            // through standard input.
            string args = ConnectionArguments(cfg) + " --default-character-set=utf8mb4 " + Quote(cfg.Database);
            Run(tool, args, cfg.Password, path);
        }

        /// <summary>
        /// The bundled runtime's bin folder wins over the PATH; on Windows the .exe name is tried.
        /// </summary>
        private static string FindTool(string[] names)
        {
            // The runtime bin folder comes first, then the PATH entries in their order. The Where
            // filter drops blank and relative entries such as ".", so the current directory is
            // never searched through PATH.
            var folders = new[] { Path.Combine(RuntimePaths.InstalledRuntimeMariaDbCurrentPath, "bin") }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator));
            foreach (string folder in folders.Where(f => !string.IsNullOrWhiteSpace(f) && Path.IsPathRooted(f)))
            {
                foreach (string name in names)
                {
                    // In each folder, name.exe is tried before the bare name, and the first
                    // existing file wins. If the runtime bin holds only mysqldump.exe and PATH
                    // holds mariadb-dump.exe, the runtime copy is used.
                    foreach (string candidate in new[] { Path.Combine(folder, name + ".exe"), Path.Combine(folder, name) })
                    {
                        if (File.Exists(candidate))
                            return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// --protocol=TCP forces a network connection even when the host is localhost. The port is
        /// a plain number and is left unquoted.
        /// </summary>
        private static string ConnectionArguments(DbConfig cfg)
        {
            return "--protocol=TCP --host=" + Quote(cfg.Host) + " --port=" + cfg.Port + " --user=" + Quote(cfg.Username);
        }

        /// <summary>
        /// The value is wrapped in double quotes and each embedded quote gets a backslash, so ab"c
        /// becomes "ab\"c". Null becomes "".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Runs the tool to the end; a non-zero exit raises its error output. When inputPath is
        /// given, the file is streamed to the tool's standard input.
        /// </summary>
        private static void Run(string tool, string args, string password, string inputPath)
        {
            // UseShellExecute must be false both for the stream redirection and for
            // EnvironmentVariables to reach the child process. CreateNoWindow keeps a console
            // window from appearing.
            var info = new ProcessStartInfo(tool, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = inputPath != null
            };
            // The variable is set only in the child's start environment, not in this process. A
            // null password is sent as empty.
            info.EnvironmentVariables["MYSQL_PWD"] = password ?? string.Empty;

            using (var process = Process.Start(info))
            {
                // Both output streams are read asynchronously before any input is written.
                // Otherwise a tool that fills its output pipe while the file is still streaming
                // would block, and the copy below would never finish.
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                if (inputPath != null)
                {
                    using (var input = File.OpenRead(inputPath))
                    {
                        try
                        {
                            // Copying to BaseStream sends the file's raw bytes with no text
                            // re-encoding, leaving the character set to --default-character-set.
                            input.CopyTo(process.StandardInput.BaseStream);
                        }
                        catch (IOException)
                        {
                            // The tool stopped reading early; its exit code and error text tell why.
                        }
                    }
                    // Closing standard input signals end of file; without it the client would wait
                    // for more input and WaitForExit would never return. An IOException here means
                    // the pipe is already closed.
                    try { process.StandardInput.Close(); } catch (IOException) { }
                }

                process.WaitForExit();
                // Reading the results only after exit lets both streams finish. The error text is
                // kept for the exception, while stdout is awaited only so that its pipe is fully
                // drained.
                string error = stderr.Result;
                stdout.Wait();
                // Example message: "mariadb-dump.exe exited with code 2." followed by the trimmed
                // error output.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(Path.GetFileName(tool) + " exited with code " + process.ExitCode + ". " + error.Trim());
            }
        }
    }
}
