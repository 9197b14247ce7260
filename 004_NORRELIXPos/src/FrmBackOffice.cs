/*
 * Shows where the back-office executable is expected and starts it. The constructor builds the
 * whole layout in code and then calls RefreshPath. RefreshPath resolves a path, shows it in the
 * read-only box and enables the launch button only when that file exists. RefreshPath and Launch
 * both call ResolveBackOfficePath again, so a file added or removed after the window opens is
 * noticed on Refresh or at launch. A successful start closes the window, while a failure leaves it
 * open behind a warning box.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    public class FrmBackOffice : Form
    {
        /// <summary>
        /// Created in InitializeComponent and released in Dispose.
        /// </summary>
        private IContainer components;
        /// <summary>
        /// Read-only display of whatever ResolveBackOfficePath returned, which may be a path that
        /// does not exist.
        /// </summary>
        private readonly TextBox txtPath = new TextBox();
        private readonly Label lblStatus = new Label();
        private readonly Button btnRefresh = new Button();
        private readonly Button btnLaunch = new Button();
        private readonly Button btnClose = new Button();

        public FrmBackOffice()
        {
            // InitializeComponent must run first, because the settings below overwrite its size,
            // title and scaling mode, so the window ends up 680x300 and titled "Back Office".
            InitializeComponent();

            Text = "Back Office";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(680, 300);
            MinimumSize = new Size(560, 260);

            // The four rows are the heading, the path group, an empty filler in the 100% row, and
            // the buttons; the filler keeps the buttons pinned to the bottom when the window is
            // resized.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(18),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var info = new Label
            {
                Text = "Launch the Back Office application from the POS workstation.",
                Dock = DockStyle.Top,
                AutoSize = true,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 14)
            };

            var pathGroup = new GroupBox
            {
                Text = "Back Office Executable",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12),
                Margin = new Padding(0, 0, 0, 12)
            };

            var pathTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            pathTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            pathTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            pathTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            txtPath.Dock = DockStyle.Top;
            txtPath.ReadOnly = true;
            txtPath.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            txtPath.Margin = new Padding(0, 0, 0, 10);
            txtPath.TabStop = false;

            lblStatus.Dock = DockStyle.Top;
            lblStatus.AutoSize = true;
            lblStatus.Margin = new Padding(0);
            lblStatus.Font = new Font("Segoe UI", 9f, FontStyle.Regular);

            pathTable.Controls.Add(txtPath, 0, 0);
            pathTable.Controls.Add(lblStatus, 0, 1);
            pathGroup.Controls.Add(pathTable);

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(105, 38);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            // Resolves the path again, so a file installed while the window is open can be found
            // without reopening it.
            btnRefresh.Click += (s, e) => RefreshPath();

            btnLaunch.Text = "Launch Back Office";
            btnLaunch.Size = new Size(160, 38);
            btnLaunch.Margin = new Padding(8, 0, 0, 0);
            btnLaunch.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btnLaunch.Click += (s, e) => Launch();

            btnClose.Text = "Close";
            btnClose.Size = new Size(105, 38);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => Close();

            // With right-to-left flow the first control added sits rightmost, so on screen the
            // buttons read Refresh, Launch, Close from left to right.
            var btnPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Margin = new Padding(0, 14, 0, 0)
            };
            btnPanel.Controls.Add(btnClose);
            btnPanel.Controls.Add(btnLaunch);
            btnPanel.Controls.Add(btnRefresh);

            root.Controls.Add(info, 0, 0);
            root.Controls.Add(pathGroup, 0, 1);
            root.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 2);
            root.Controls.Add(btnPanel, 0, 3);

            // Removes anything already on the form so the layout table is its only child.
            Controls.Clear();
            Controls.Add(root);

            // Enter triggers Launch and Esc triggers Close.
            AcceptButton = btnLaunch;
            CancelButton = btnClose;

            // Runs before Shown, so btnLaunch.Enabled already reflects whether the file exists
            // when the focus choice below is made.
            RefreshPath();

            // Focus goes to Launch when it can run, otherwise to Refresh so the user can retry
            // after installing.
            Shown += (s, e) =>
            {
                if (btnLaunch.Enabled)
                {
                    btnLaunch.Focus();
                }
                else
                {
                    btnRefresh.Focus();
                }
            };
        }

        private void RefreshPath()
        {
            var resolved = ResolveBackOfficePath();
            txtPath.Text = resolved ?? "";
            // ResolveBackOfficePath can return a path that does not exist as a fallback, so
            // existence is tested here rather than assumed.
            var exists = !string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved);
            lblStatus.Text = exists ? "Back Office executable found." : "Back Office executable not found.";
            // With a missing file the box still shows the expected location, but launching is
            // blocked.
            btnLaunch.Enabled = exists;
        }

        private void Launch()
        {
            var path = ResolveBackOfficePath();
            // Checked again because the file may have been removed since the last refresh.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                MessageBox.Show("Back Office executable not found.", "Back Office", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // On .NET Framework, Process.Start(string) uses the shell, so the executable
                // starts in its own process. The window closes only if the start did not throw.
                Process.Start(path)?.Dispose();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Launch failed. " + ex.Message, "Back Office", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private string ResolveBackOfficePath()
        {
            // The per-terminal setting may be null or blank; both cases drop it from the candidate
            // list below.
            var configured = ConfigStore.GetTerminalValue("backoffice_exe_path", string.Empty, false)?.Trim();
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // Array order is priority: the configured path, then the Program Files and Program
            // Files (x86) folders, then a BackOffice folder beside this application's folder, then
            // this application's own folder, then the Debug and Release build outputs four levels
            // up. GetFullPath collapses "..", so a base of C:\App\Pos\ gives
            // C:\App\BackOffice\NORRELIX.BackOffice.exe.
            var candidates = new[]
            {
                string.IsNullOrWhiteSpace(configured) ? null : configured,
                Path.Combine(programFiles, "PrinoRia", "BackOffice", "NORRELIX.BackOffice.exe"),
                Path.Combine(programFilesX86, "PrinoRia", "BackOffice", "NORRELIX.BackOffice.exe"),
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "BackOffice", "NORRELIX.BackOffice.exe")),
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NORRELIX.BackOffice.exe")),
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "NORRELIX.BackOffice", "bin", "Debug", "NORRELIX.BackOffice.exe")),
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "NORRELIX.BackOffice", "bin", "Release", "NORRELIX.BackOffice.exe"))
            };

            // First pass returns the highest-priority candidate that exists on disk.
            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // Second pass runs only when nothing exists. It returns the first non-blank candidate,
            // which is the configured path if set, otherwise the Program Files one, so the box
            // shows where the file is expected.
            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Child controls are disposed by the base Form; only the components container is released
        /// here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Its size, title and scaling mode are overwritten by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(900, 600);
            Text = "BackOffice";
        }
    }
}
