/*
 * Shows a first-run dialog that asks whether this computer is a till only or a till that also runs
 * back office on the same PC. The caller reads SelectedMode after the dialog closes, and the
 * DialogResult tells Continue (OK) apart from Cancel. The dialog stores nothing itself: it only
 * lays out the two choices, preselects the till option and maps the checked radio button to a
 * MachineInstallMode value.
 */
using System.Drawing;
using System.Windows.Forms;
using NORRELIX.Shared;

namespace NORRELIX.Pos
{
    internal sealed class FrmFirstRunWizard : Form
    {
        private readonly RadioButton optTill = new RadioButton();
        private readonly RadioButton optMixed = new RadioButton();
        private readonly Button btnContinue = new Button();
        private readonly Button btnCancel = new Button();

        /// <summary>
        /// Only optMixed is checked. Any other state, including the default with optTill checked,
        /// gives Till.
        /// </summary>
        public MachineInstallMode SelectedMode
        {
            get { return optMixed.Checked ? MachineInstallMode.Mixed : MachineInstallMode.Till; }
        }

        public FrmFirstRunWizard()
        {
            Text = "PrinoRia POS First Run";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(700, 420);
            MinimumSize = new Size(560, 360);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // Five rows: title, intro, role box, a filler row at 100% that takes up spare height,
            // and the buttons, which stay pinned to the bottom as the window grows.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20),
                ColumnCount = 1,
                RowCount = 5,
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var title = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 15F, FontStyle.Bold, GraphicsUnit.Point),
                Text = "Set up this machine for POS",
                Margin = new Padding(0, 0, 0, 10)
            };

            var intro = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                MaximumSize = new Size(0, 0),
                Margin = new Padding(0, 0, 0, 16),
                Text = "This is the first POS run on this machine. Choose how this workstation should behave. After this step, PrinoRia will open POS Settings so you can enter the server database connection and assign the till code for this workstation."
            };

            var box = new GroupBox
            {
                Text = "Machine role",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(14, 12, 14, 14),
                Margin = new Padding(0)
            };

            var boxLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 4,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            boxLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            boxLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            boxLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            boxLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            boxLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            optTill.AutoSize = true;
            // Till is preselected, so pressing Continue straight away chooses Till mode.
            optTill.Checked = true;
            optTill.Text = "Till / POS only";
            optTill.Margin = new Padding(0, 2, 0, 4);

            var tillHelp = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Margin = new Padding(24, 0, 0, 14),
                Text = "Use this on a cashier workstation that will connect to a server machine over the LAN."
            };

            optMixed.AutoSize = true;
            optMixed.Text = "Mixed machine (POS + Back Office on the same PC)";
            optMixed.Margin = new Padding(0, 2, 0, 4);

            var mixedHelp = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Margin = new Padding(24, 0, 0, 0),
                Text = "Use this when the same computer will be both a till and a Back Office/server workstation."
            };

            // Both radio buttons share the same parent, boxLayout, so checking one unchecks the
            // other.
            boxLayout.Controls.Add(optTill, 0, 0);
            boxLayout.Controls.Add(tillHelp, 0, 1);
            boxLayout.Controls.Add(optMixed, 0, 2);
            boxLayout.Controls.Add(mixedHelp, 0, 3);
            box.Controls.Add(boxLayout);

            btnContinue.Text = "Continue";
            btnContinue.Size = new Size(120, 40);
            btnContinue.Margin = new Padding(8, 0, 0, 0);
            btnContinue.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            // Continue sets OK before closing, so the caller can tell this path apart from Cancel
            // or from closing the window with its close button.
            btnContinue.Click += delegate
            {
                DialogResult = DialogResult.OK;
                Close();
            };

            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(120, 40);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            // Cancel sets DialogResult.Cancel both as the button's property and in its handler,
            // and the handler also calls Close, so the form closes whether it was shown modally or
            // not.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 16, 0, 0)
            };
            // Right-to-left flow puts Continue, which is added first, at the far right, with
            // Cancel to its left.
            buttons.Controls.Add(btnContinue);
            buttons.Controls.Add(btnCancel);

            root.Controls.Add(title, 0, 0);
            root.Controls.Add(intro, 0, 1);
            root.Controls.Add(box, 0, 2);
            // This empty panel fills the stretching row, so the button bar sits at the bottom
            // instead of right under the role box.
            root.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 3);
            root.Controls.Add(buttons, 0, 4);

            Controls.Add(root);

            // Enter acts as Continue and Esc acts as Cancel.
            AcceptButton = btnContinue;
            CancelButton = btnCancel;
            // Focus only takes effect once the form is visible, so it is moved to the Till option
            // in Shown rather than in the constructor.
            Shown += delegate { optTill.Focus(); };
        }
    }
}
