/*
 * Asks which role this back-office machine plays and shows a read-only report of the local server
 * runtime it can detect. The report comes from ServerRuntimeBootstrap.ProbeLocalRuntime, which
 * runs once in the constructor and is never refreshed while the form is open. The chosen role is
 * exposed through SelectedMode. Continue closes the dialog with OK, while Cancel or Escape closes
 * it with Cancel. Only the Server and Mixed roles can be picked here.
 */
using System.Drawing;
using System.Windows.Forms;
using NORRELIX.Shared;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Holds no state beyond its controls, and the two radio buttons are the only input.
    /// </summary>
    internal sealed class FrmFirstRunWizard : Form
    {
        readonly RadioButton optServer = new RadioButton();
        readonly RadioButton optMixed = new RadioButton();
        readonly TextBox txtRuntimeSummary = new TextBox();
        readonly Button btnContinue = new Button();
        readonly Button btnCancel = new Button();

        /// <summary>
        /// Reads the radio buttons at call time: Mixed when optMixed is checked, otherwise Server.
        /// It never yields Till or an unassigned value.
        /// </summary>
        public MachineInstallMode SelectedMode
        {
            get { return optMixed.Checked ? MachineInstallMode.Mixed : MachineInstallMode.Server; }
        }

        /// <summary>
        /// Builds the layout and runs the runtime probe before the form is shown, so a slow probe
        /// delays the window from appearing.
        /// </summary>
        public FrmFirstRunWizard()
        {
            Text = "PrinoRia Back Office First Run";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(780, 620);
            MinimumSize = new Size(620, 500);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The scrolling content row takes all spare height while the button row sizes to its
            // buttons. This keeps Continue and Cancel visible at any window size.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var content = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(20)
            };

            var rootStack = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 4,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            rootStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 4; i++)
            {
                rootStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            var header = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold, GraphicsUnit.Point),
                Text = "Set up this machine for Back Office",
                Margin = new Padding(0, 0, 0, 8)
            };

            var description = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 0, 0, 16),
                Text = "This is the first Back Office run on this machine. Choose how this workstation should behave. " +
                       "After this step, PrinoRia will open Database Settings so you can point it at the correct MariaDB server and database."
            };

            var modeGroup = new GroupBox
            {
                Text = "Machine Role",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 14)
            };

            var modeContent = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 4,
                Margin = new Padding(0),
                Padding = new Padding(12)
            };
            modeContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            modeContent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            modeContent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            modeContent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            modeContent.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            optServer.AutoSize = true;
            // Server is pre-selected, so pressing Continue without any change yields Server.
            optServer.Checked = true;
            optServer.Text = "Server / Back Office only";
            optServer.Margin = new Padding(0, 2, 0, 4);
            optServer.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point);

            var serverHelp = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Margin = new Padding(24, 0, 0, 14),
                Text = "Use this on the main office/server machine. It will host Back Office work and may later host the bundled database and internal web runtime."
            };

            optMixed.AutoSize = true;
            optMixed.Text = "Mixed machine (Back Office + POS on the same PC)";
            optMixed.Margin = new Padding(0, 2, 0, 4);
            optMixed.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold, GraphicsUnit.Point);

            var mixedHelp = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Margin = new Padding(24, 0, 0, 0),
                Text = "Use this when the same computer will be both the Back Office workstation and an active till."
            };

            // Both radio buttons share modeContent as their parent, which makes Windows Forms
            // treat them as one exclusive group.
            modeContent.Controls.Add(optServer, 0, 0);
            modeContent.Controls.Add(serverHelp, 0, 1);
            modeContent.Controls.Add(optMixed, 0, 2);
            modeContent.Controls.Add(mixedHelp, 0, 3);
            modeGroup.Controls.Add(modeContent);

            var runtimeGroup = new GroupBox
            {
                Text = "Bundled Server Runtime Readiness",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };

            var runtimeContent = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(12)
            };
            runtimeContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            runtimeContent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The summary row has a fixed height of 170 pixels. Longer output scrolls inside the
            // text box rather than growing the group.
            runtimeContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 170F));

            var runtimeHelp = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 0, 0, 10),
                Text = "For Server or Mixed installs, PrinoRia will prefer local defaults in the next step: host 127.0.0.1, port 3306, database prinoria, user prinoria_app. " +
                       "This runtime summary shows what the machine can already see before Database Settings opens."
            };

            txtRuntimeSummary.Dock = DockStyle.Fill;
            txtRuntimeSummary.Multiline = true;
            txtRuntimeSummary.ReadOnly = true;
            txtRuntimeSummary.ScrollBars = ScrollBars.Both;
            // With wrapping off, each summary line stays on one row in the fixed-width font, and
            // the horizontal scrollbar handles long lines.
            txtRuntimeSummary.WordWrap = false;
            txtRuntimeSummary.BorderStyle = BorderStyle.FixedSingle;
            txtRuntimeSummary.BackColor = SystemColors.Window;
            txtRuntimeSummary.Font = new Font("Consolas", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            txtRuntimeSummary.Margin = new Padding(0);
            // The probe runs here on the UI thread, once per form, and its plain-text summary goes
            // straight into the box.
            txtRuntimeSummary.Text = ServerRuntimeBootstrap.ProbeLocalRuntime().BuildSummary();

            runtimeContent.Controls.Add(runtimeHelp, 0, 0);
            runtimeContent.Controls.Add(txtRuntimeSummary, 0, 1);
            runtimeGroup.Controls.Add(runtimeContent);

            rootStack.Controls.Add(header, 0, 0);
            rootStack.Controls.Add(description, 0, 1);
            rootStack.Controls.Add(modeGroup, 0, 2);
            rootStack.Controls.Add(runtimeGroup, 0, 3);
            content.Controls.Add(rootStack);

            btnContinue.Text = "Continue";
            btnContinue.Size = new Size(120, 40);
            btnContinue.Margin = new Padding(8, 0, 0, 0);
            btnContinue.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            btnContinue.Click += delegate
            {
                // An OK result is what marks the role as confirmed, and Close then ends the
                // dialog.
                DialogResult = DialogResult.OK;
                Close();
            };

            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(120, 40);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            // Together with CancelButton below, Escape also ends the dialog with Cancel.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            // A right-to-left flow with Cancel added first places Cancel at the far right and
            // Continue to its left. Turning wrapping off keeps both on one row.
            var buttonsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(20, 10, 20, 14),
                Margin = new Padding(0)
            };
            buttonsPanel.Controls.Add(btnCancel);
            buttonsPanel.Controls.Add(btnContinue);

            root.Controls.Add(content, 0, 0);
            root.Controls.Add(buttonsPanel, 0, 1);
            Controls.Add(root);

            // Enter confirms with Continue, and Escape cancels.
            AcceptButton = btnContinue;
            CancelButton = btnCancel;

            // Focus goes to the Server option, and the summary's selection is cleared so its text
            // does not appear highlighted when the form opens.
            Shown += delegate
            {
                optServer.Focus();
                txtRuntimeSummary.SelectionStart = 0;
                txtRuntimeSummary.SelectionLength = 0;
            };
        }
    }
}
