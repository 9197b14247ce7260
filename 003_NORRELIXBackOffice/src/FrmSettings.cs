/*
 * Edits the back-office database connection and acts on it through three buttons. Construction
 * builds the layout, and then LoadConfig fills the inputs and shows the machine role from
 * MachineInstallProfile. Test, Save and Bootstrap each build a fresh DbConfig from the text boxes
 * through ReadConfigFromForm, so they act on what is typed now rather than on what was loaded.
 * Save writes both the connection file and the shared server runtime config. It then uses the
 * returned profile to refresh the role label and the Bootstrap button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using NORRELIX.Shared;

namespace NORRELIX.BackOffice
{
    class FrmSettings : Form
    {
        /// <summary>
        /// When true, LoadConfig replaces the window title and status text with first-run wording.
        /// It changes nothing about how the form tests or saves.
        /// </summary>
        private readonly bool _setupMode;
        /// <summary>
        /// Used only when no saved DbConfig exists, because a saved file always takes precedence.
        /// If this is also null, a default DbConfig is used.
        /// </summary>
        private readonly DbConfig _initialConfig;

        readonly TextBox txtHost = new TextBox();
        readonly TextBox txtPort = new TextBox();
        readonly TextBox txtDb = new TextBox();
        readonly TextBox txtUser = new TextBox();
        readonly TextBox txtPass = new TextBox();
        readonly Label lblStatus = new Label();
        readonly Label lblProfile = new Label();
        /// <summary>
        /// A field rather than a local because LoadConfig and SaveConfig both set its Enabled state
        /// from the machine role.
        /// </summary>
        readonly Button btnBootstrap = new Button();

        /// <summary>
        /// Builds every control before calling LoadConfig, because LoadConfig writes into the text
        /// boxes and labels created here.
        /// </summary>
        public FrmSettings(bool setupMode = false, DbConfig initialConfig = null)
        {
            _setupMode = setupMode;
            _initialConfig = initialConfig;

            Text = "Back Office Settings";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(720, 520);
            MinimumSize = new Size(600, 460);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(16),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The rows are header, content, status and buttons. Only the content row takes spare
            // height, so on resize the status bar and buttons stay at the bottom while the fields
            // scroll.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 12)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lblHeader = new Label
            {
                Text = "Database Settings",
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 3)
            };

            var lblSubHeader = new Label
            {
                Text = "Configure the MariaDB connection used by this Back Office machine.",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = Color.DimGray,
                Margin = new Padding(0)
            };

            header.Controls.Add(lblHeader, 0, 0);
            header.Controls.Add(lblSubHeader, 0, 1);

            var content = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            var contentStack = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            contentStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            contentStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            contentStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 5,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            // The label column is a fixed 140 pixels, and the input column takes all remaining
            // width.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (var i = 0; i < 5; i++)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            // Applies the same styling to all five inputs, so each fills its grid cell and lines
            // up with its label's 3-pixel top and 9-pixel bottom margins.
            Action<TextBox> styleInput = delegate(TextBox box)
            {
                box.Dock = DockStyle.Fill;
                box.Margin = new Padding(0, 3, 0, 9);
                box.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            };

            styleInput(txtHost);
            styleInput(txtPort);
            styleInput(txtDb);
            styleInput(txtUser);
            styleInput(txtPass);
            txtPort.TextAlign = HorizontalAlignment.Right;

            // Masks the password only on screen. ReadConfigFromForm still reads the text
            // unchanged.
            txtPass.UseSystemPasswordChar = true;

            // The two arrays are paired by index: row i gets labels[i] in column 0 and inputs[i]
            // in column 1. Adding a field therefore means adding to both arrays at the same
            // position.
            var labels = new[] { "Host", "Port", "Database", "Username", "Password" };
            var inputs = new[] { txtHost, txtPort, txtDb, txtUser, txtPass };
            for (var i = 0; i < labels.Length; i++)
            {
                grid.Controls.Add(new Label
                {
                    Text = labels[i],
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(0, 3, 12, 9)
                }, 0, i);
                grid.Controls.Add(inputs[i], 1, i);
            }

            var grpConn = new GroupBox
            {
                Text = "MariaDB Connection",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 12)
            };
            grpConn.Controls.Add(grid);

            // Placeholder text that LoadConfig overwrites with the role read from the machine
            // profile.
            lblProfile.Text = "Machine Role: Server / Back Office";
            lblProfile.AutoSize = true;
            lblProfile.Dock = DockStyle.Top;
            lblProfile.AutoEllipsis = true;
            lblProfile.Padding = new Padding(12);
            lblProfile.Margin = new Padding(0);

            var grpProfile = new GroupBox
            {
                Text = "Machine Profile",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };
            grpProfile.Controls.Add(lblProfile);

            contentStack.Controls.Add(grpConn, 0, 0);
            contentStack.Controls.Add(grpProfile, 0, 1);
            content.Controls.Add(contentStack);

            lblStatus.Text = "Status: Not tested";
            lblStatus.AutoSize = true;
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.AutoEllipsis = true;
            lblStatus.Padding = new Padding(12, 9, 12, 9);
            lblStatus.Margin = new Padding(0, 12, 0, 0);
            lblStatus.BackColor = Color.FromArgb(245, 247, 250);

            var btnTest = new Button
            {
                Text = "Test Connection",
                Size = new Size(135, 42),
                Margin = new Padding(8, 0, 0, 0)
            };
            btnTest.Click += delegate { TestConnection(); };

            btnBootstrap.Text = "Bootstrap Runtime";
            btnBootstrap.Size = new Size(145, 42);
            btnBootstrap.Margin = new Padding(8, 0, 0, 0);
            btnBootstrap.Click += delegate { BootstrapLocalRuntime(); };

            var btnSave = new Button
            {
                Text = "Save",
                Size = new Size(115, 42),
                Margin = new Padding(8, 0, 0, 0),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point)
            };
            btnSave.Click += delegate { SaveConfig(); };

            // A right-to-left flow puts the first control added at the right edge. The order below
            // therefore shows Save rightmost, then Bootstrap, then Test Connection.
            var buttonsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Margin = new Padding(0, 12, 0, 0)
            };
            buttonsPanel.Controls.Add(btnSave);
            buttonsPanel.Controls.Add(btnBootstrap);
            buttonsPanel.Controls.Add(btnTest);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(content, 0, 1);
            root.Controls.Add(lblStatus, 0, 2);
            root.Controls.Add(buttonsPanel, 0, 3);
            Controls.Add(root);

            // Enter runs Test Connection, not Save, so pressing Enter in a field never writes
            // config.
            AcceptButton = btnTest;
            // Must run after all controls exist. It fills the inputs and, in setup mode, replaces
            // the default "Not tested" status.
            LoadConfig();

            // Focus is set on Shown because a control cannot take focus before the form is
            // visible. SelectAll lets the user type straight over the loaded host.
            Shown += delegate
            {
                txtHost.Focus();
                txtHost.SelectAll();
            };
        }

        private void AddLabel(Control parent, string text, int x, int y)
        {
            var lbl = new Label { Text = text, AutoSize = true };
            lbl.Location = new Point(x, y);
            parent.Controls.Add(lbl);
        }

        void LoadConfig()
        {
            // Picks the source in this order: the saved DbConfig if one exists, otherwise
            // _initialConfig, otherwise a fresh default.
            DbConfig cfg = DbConfig.Exists() ? DbConfig.Load() : (_initialConfig ?? new DbConfig());

            txtHost.Text = cfg.Host;
            txtPort.Text = cfg.Port.ToString();
            txtDb.Text = cfg.Database;
            txtUser.Text = cfg.Username;
            txtPass.Text = cfg.Password;
            MachineInstallProfile profile = MachineInstallProfile.Load();
            lblProfile.Text = "Machine Role: " + FormatMode(profile.Mode) + " | Profile: " + RuntimePaths.MachineProfilePath;
            // Bootstrap is offered only to the Server and Mixed roles. Till and any other value
            // disable it.
            btnBootstrap.Enabled = profile.Mode == MachineInstallMode.Server ||
                                   profile.Mode == MachineInstallMode.Mixed;

            if (_setupMode)
            {
                Text = "PrinoRia Back Office First-Run Settings";
                lblStatus.Text = "Setup Mode: Save the database connection for this Back Office machine.";
                lblStatus.ForeColor = Color.Navy;
            }
        }

        /// <summary>
        /// Builds a new DbConfig from the current text on every call and caches nothing, so each
        /// button sees the latest edits.
        /// </summary>
        DbConfig ReadConfigFromForm()
        {
            var cfg = new DbConfig();
            // Host, database and username are trimmed, so " localhost " becomes "localhost". The
            // password is taken untrimmed because leading or trailing spaces can be part of it.
            cfg.Host = txtHost.Text.Trim();
            cfg.Database = txtDb.Text.Trim();
            cfg.Username = txtUser.Text.Trim();
            cfg.Password = txtPass.Text; // keep as-is

            int port;
            // If the port text is not a whole number, such as "33o6" or empty, Port keeps whatever
            // a new DbConfig starts with and no error is shown.
            if (int.TryParse(txtPort.Text.Trim(), out port))
                cfg.Port = port;

            return cfg;
        }

        void TestConnection()
        {
            // Opens a real connection with the typed values and disposes it straight away. Success
            // means only that Open returned.
            var cfg = ReadConfigFromForm();
            try
            {
                using (var conn = new MySqlConnection(cfg.ToConnectionString()))
                {
                    // Open runs on the UI thread, so the dialog stops responding until the server
                    // answers or the connector gives up.
                    conn.Open();
                    lblStatus.Text = "Status: Connection OK";
                    lblStatus.ForeColor = Color.Green;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a refused host or a rejected login, is caught and its
                // message shown in the status bar. A failed test therefore never closes the form.
                lblStatus.Text = "Status: Failed - " + ex.Message;
                lblStatus.ForeColor = Color.Maroon;
            }
        }

        void SaveConfig()
        {
            // Saves without testing first, in a fixed order: the DbConfig file, then the shared
            // server runtime config with the same five values, then the machine profile marked as
            // a back-office install.
            var cfg = ReadConfigFromForm();
            cfg.Save();
            ServerRuntimeBootstrap.WriteServerRuntimeConfig(cfg.Host, cfg.Port, cfg.Database, cfg.Username, cfg.Password);
            // The returned profile drives the label and the Bootstrap button below. They therefore
            // show the role as stored after marking, not the role loaded when the form opened.
            MachineInstallProfile profile = MachineInstallProfile.MarkBackOfficeInstall();
            lblStatus.Text = "Status: Saved DB config and shared server runtime config.";
            lblStatus.ForeColor = Color.Black;
            lblProfile.Text = "Machine Role: " + FormatMode(profile.Mode) + " | Profile: " + RuntimePaths.MachineProfilePath;
            btnBootstrap.Enabled = profile.Mode == MachineInstallMode.Server ||
                                   profile.Mode == MachineInstallMode.Mixed;
        }

        void BootstrapLocalRuntime()
        {
            // Passes the typed values to the bootstrap call even if they have not been saved.
            DbConfig cfg = ReadConfigFromForm();
            string message;
            bool started = ServerRuntimeBootstrap.TryBootstrapLocalRuntime(
                cfg.Host,
                cfg.Port,
                cfg.Database,
                cfg.Username,
                cfg.Password,
                out message);
            // A true return is reported only as "attempted". The message box shows the details
            // from the out message, whether the call succeeded or failed.
            lblStatus.Text = started ? "Status: Local runtime bootstrap attempted." : "Status: Local runtime bootstrap failed.";
            lblStatus.ForeColor = started ? Color.DarkGreen : Color.Maroon;
            MessageBox.Show(message, "PrinoRia Local Runtime Bootstrap", MessageBoxButtons.OK, started ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Any value not listed here shows as "Unassigned".
        /// </summary>
        private static string FormatMode(MachineInstallMode mode)
        {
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
    }
}
