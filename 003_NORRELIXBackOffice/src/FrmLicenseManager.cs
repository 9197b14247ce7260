/*
 * Shows the installed licence and lets an administrator request and install one. The status box
 * shows LicenseService's summary of the installed licence and this machine's fingerprint. A licence
 * request is saved as a JSON file for the licensing desk; without a connection an offline request
 * code is made instead. A licence file or an offline activation code is installed only after
 * LicenseService has checked its signature and terms. At startup (startup = true) the form opens as
 * a dialog with the refusal message: Continue closes it with OK once a usable licence is in place,
 * and Exit closes it with Cancel, which ends the program. Opened from the menus it sits in a tab.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using NORRELIX.Pos;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Builds the licence screen in code and keeps the last validation result it displayed; every
    /// database call opens its own connection and disposes it before any UI update.
    /// </summary>
    internal sealed class FrmLicenseManager : Form
    {
        /// <summary>
        /// Set once, before the layout is built. It chooses the title, whether Minimize is offered,
        /// which footer buttons exist, and whether a successful install closes the form with OK.
        /// </summary>
        private readonly bool _startup;
        private readonly Label lblMessage = new Label { Name = "lblMessage" };
        private readonly TextBox txtStatus = new TextBox { Name = "txtStatus" };
        private readonly TextBox txtCustomer = new TextBox();
        private readonly ComboBox cmbTerm = new ComboBox();
        private readonly NumericUpDown numTills = new NumericUpDown();
        private readonly TextBox txtRequestCode = new TextBox();
        private readonly TextBox txtActivation = new TextBox();
        /// <summary>
        /// This is a field rather than a local because ShowStatus and RefreshStatus set its Enabled
        /// state in both modes. Outside startup it is never added to the footer, so those changes
        /// have no visible effect.
        /// </summary>
        private readonly Button btnContinue = new Button { Name = "btnContinue" };
        /// <summary>
        /// Holds the result from the last successful status read or usable install. A failed read
        /// leaves the earlier value in place.
        /// </summary>
        private LicenseValidationResult _current;

        /// <summary>
        /// message is only shown when startup is true. A null or blank message falls back to a
        /// default refusal text, and outside startup a fixed hint replaces it.
        /// </summary>
        public FrmLicenseManager(bool startup, string message)
        {
            _startup = startup;
            Text = startup ? "PrinoRia Back Office License Required" : "License";
            StartPosition = startup ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = !startup;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(820, 680);
            MinimumSize = new Size(640, 560);
            Font = new Font("Segoe UI", 9F);

            // The six rows are title, message, status, request, install and footer. Only the three
            // group rows take a share of the spare height, split 40/30/30, so the status box gets
            // the largest share.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(14),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 30F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 30F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var title = new Label
            {
                Text = "Back Office License",
                AutoSize = true,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 4)
            };

            lblMessage.AutoSize = true;
            // A width of 780 with height 0 (no height limit) makes the auto-sized label wrap long
            // refusal messages instead of widening past the window.
            lblMessage.MaximumSize = new Size(780, 0);
            lblMessage.ForeColor = Color.Maroon;
            lblMessage.Margin = new Padding(0, 0, 0, 8);
            lblMessage.Text = startup
                ? (string.IsNullOrWhiteSpace(message) ? "A valid license is required to start Back Office." : message)
                : "Request, install or review the license for this store.";
            // Maroon is kept only at startup, so the refusal text stands out; opened from the
            // menus the hint is grey.
            if (!startup)
                lblMessage.ForeColor = Color.DimGray;

            txtStatus.Dock = DockStyle.Fill;
            txtStatus.Multiline = true;
            txtStatus.ReadOnly = true;
            txtStatus.ScrollBars = ScrollBars.Vertical;
            txtStatus.BackColor = SystemColors.Window;
            txtStatus.TabStop = false;
            // The status text box sits in a one-cell table so that Group can dock that table to
            // fill the group box.
            var statusLayout = new TableLayoutPanel { ColumnCount = 1, RowCount = 1, Margin = new Padding(0) };
            statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            statusLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            statusLayout.Controls.Add(txtStatus, 0, 0);
            var grpStatus = Group("Status", statusLayout);

            root.Controls.Add(title, 0, 0);
            root.Controls.Add(lblMessage, 0, 1);
            root.Controls.Add(grpStatus, 0, 2);
            root.Controls.Add(BuildRequestGroup(), 0, 3);
            root.Controls.Add(BuildInstallGroup(), 0, 4);
            root.Controls.Add(BuildFooter(), 0, 5);
            Controls.Add(root);

            // The installed licence is read when the form loads and again from Refresh. At startup
            // Continue stays disabled until one of these reads reports a usable licence.
            Load += (s, e) => RefreshStatus();
        }

        /// <summary>
        /// Wraps content in a group box and docks the content to fill it. The 8-pixel bottom margin
        /// spaces groups stacked in the root table.
        /// </summary>
        private static GroupBox Group(string text, Control content)
        {
            var box = new GroupBox { Text = text, Dock = DockStyle.Fill, Padding = new Padding(8), Margin = new Padding(0, 0, 0, 8) };
            content.Dock = DockStyle.Fill;
            box.Controls.Add(content);
            return box;
        }

        /// <summary>
        /// The top row holds the request inputs and buttons, and wraps onto more lines when the
        /// window is narrow. The second row gives the remaining height to txtRequestCode, which is
        /// read-only and shows the last saved JSON or offline code so it can be copied.
        /// </summary>
        private Control BuildRequestGroup()
        {
            var layout = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = new Padding(0) };
            row.Controls.Add(new Label { Text = "Customer", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
            txtCustomer.Width = 200;
            row.Controls.Add(txtCustomer);
            row.Controls.Add(new Label { Text = "Term", AutoSize = true, Margin = new Padding(12, 7, 6, 0) });
            cmbTerm.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTerm.Width = 100;
            cmbTerm.Items.AddRange(new object[] { PosLicenseConstants.TermMonthly, PosLicenseConstants.TermAnnual, PosLicenseConstants.TermPerpetual, PosLicenseConstants.TermWeekly, PosLicenseConstants.TermTrial });
            // Selecting index 0 makes the monthly term the default, which is also the fallback the
            // Term property uses.
            cmbTerm.SelectedIndex = 0;
            row.Controls.Add(cmbTerm);
            row.Controls.Add(new Label { Text = "Tills per store", AutoSize = true, Margin = new Padding(12, 7, 6, 0) });
            // The range is 0 to 999 whole tills. The value is passed unchanged to LicenseService,
            // where 0 has the meaning given in the group caption.
            numTills.Minimum = 0;
            numTills.Maximum = 999;
            numTills.Width = 60;
            row.Controls.Add(numTills);

            var btnRequest = new Button { Text = "Save License Request...", AutoSize = true, Margin = new Padding(12, 0, 0, 0) };
            btnRequest.Click += (s, e) => SaveRequest();
            var btnOffline = new Button { Text = "Offline Request Code", AutoSize = true, Margin = new Padding(8, 0, 0, 0) };
            btnOffline.Click += (s, e) => MakeOfflineRequest();
            row.Controls.Add(btnRequest);
            row.Controls.Add(btnOffline);

            txtRequestCode.Multiline = true;
            txtRequestCode.ReadOnly = true;
            txtRequestCode.ScrollBars = ScrollBars.Vertical;
            txtRequestCode.Font = new Font("Consolas", 9F);
            txtRequestCode.Dock = DockStyle.Fill;
            txtRequestCode.Margin = new Padding(0, 6, 0, 0);

            layout.Controls.Add(row, 0, 0);
            layout.Controls.Add(txtRequestCode, 0, 1);
            return Group("Request a License (Tills per store 0 = this store's active tills)", layout);
        }

        /// <summary>
        /// The file button sits alone in the first row. In the second row the activation box fills
        /// the left column, and the Activate button sits in an auto-sized right column beside it.
        /// </summary>
        private Control BuildInstallGroup()
        {
            var layout = new TableLayoutPanel { ColumnCount = 2, RowCount = 2, Margin = new Padding(0) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var btnFile = new Button { Text = "Install License File...", AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
            btnFile.Click += (s, e) => InstallFile();
            // Top and Right anchoring keeps the button at the top-right of its cell, next to the
            // start of the pasted code.
            var btnActivate = new Button { Text = "Activate Code", AutoSize = true, Margin = new Padding(8, 6, 0, 0), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnActivate.Click += (s, e) => ActivateCode();

            txtActivation.Multiline = true;
            txtActivation.ScrollBars = ScrollBars.Vertical;
            txtActivation.Font = new Font("Consolas", 9F);
            txtActivation.Dock = DockStyle.Fill;
            txtActivation.Margin = new Padding(0, 6, 0, 0);

            layout.Controls.Add(btnFile, 0, 0);
            layout.Controls.Add(txtActivation, 0, 1);
            layout.Controls.Add(btnActivate, 1, 1);
            return Group("Install (license file, or paste the offline activation code)", layout);
        }

        /// <summary>
        /// Reads _startup, which the constructor sets before building the layout. With RightToLeft
        /// flow the first control added is rightmost, so at startup the order from the right is
        /// Exit, Continue, Refresh.
        /// </summary>
        private Control BuildFooter()
        {
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 6, 0, 0)
            };

            var btnClose = new Button { Text = _startup ? "Exit" : "Close", Size = new Size(110, 38), Margin = new Padding(8, 0, 0, 0) };
            var btnRefresh = new Button { Text = "Refresh", Size = new Size(110, 38), Margin = new Padding(8, 0, 0, 0) };
            btnRefresh.Click += (s, e) => RefreshStatus();

            if (_startup)
            {
                // The Click handler sets Cancel and closes explicitly. CancelButton also maps Esc
                // to Exit, so Esc leaves the startup dialog with Cancel too.
                btnClose.DialogResult = DialogResult.Cancel;
                btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
                btnContinue.Text = "Continue";
                btnContinue.Size = new Size(110, 38);
                btnContinue.Margin = new Padding(8, 0, 0, 0);
                btnContinue.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                // Continue starts disabled; only ShowStatus enables it, and only when the
                // displayed result is usable.
                btnContinue.Enabled = false;
                btnContinue.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
                footer.Controls.Add(btnClose);
                footer.Controls.Add(btnContinue);
                footer.Controls.Add(btnRefresh);
                CancelButton = btnClose;
            }
            else
            {
                // Outside startup the form lives in a tab, so Close asks TabHost to close that tab
                // rather than closing the form.
                btnClose.Click += (s, e) => TabHost.CloseFor(this);
                footer.Controls.Add(btnClose);
                footer.Controls.Add(btnRefresh);
            }

            return footer;
        }

        /// <summary>
        /// Any failure, including opening the database, is written into the status box instead of a
        /// message box. Continue is also disabled, so a failed read never leaves it enabled from an
        /// earlier good result.
        /// </summary>
        private void RefreshStatus()
        {
            try
            {
                using (var conn = DbHelper.Open())
                {
                    _current = LicenseService.ValidateInstalledLicense(conn);
                }

                ShowStatus(_current);
            }
            catch (Exception ex)
            {
                txtStatus.Text = "License status could not be read. " + ex.Message;
                btnContinue.Enabled = false;
            }
        }

        /// <summary>
        /// Composes the summary, the error code only when one is set, a blank line, then the
        /// machine name and short fingerprint. It also sets Continue from the same result.
        /// </summary>
        private void ShowStatus(LicenseValidationResult result)
        {
            var sb = new StringBuilder();
            sb.AppendLine(LicenseService.BuildSummary(result));
            if (!string.IsNullOrWhiteSpace(result.ErrorCode))
                sb.AppendLine("Code: " + result.ErrorCode);
            sb.AppendLine();
            sb.AppendLine("Machine: " + Environment.MachineName);
            sb.AppendLine("Fingerprint: " + LicenseService.ShortFingerprint(LicenseService.GetMachineFingerprint()));
            // A multiline TextBox only breaks lines on CRLF. The first Replace turns CRLF into LF
            // so the second does not double the CR. For example "A\r\nB\nC\r\n" becomes
            // "A\nB\nC\n", then "A\r\nB\r\nC\r\n", and Trim drops the trailing break.
            txtStatus.Text = sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n").Trim();
            btnContinue.Enabled = result.IsLicenseUsable;
        }

        /// <summary>
        /// The cast is exact because the control allows only whole numbers from 0 to 999.
        /// </summary>
        private int TillsPerStore => (int)numTills.Value;

        /// <summary>
        /// Falls back to the monthly term when nothing is selected or the selected item is not a
        /// string.
        /// </summary>
        private string Term => cmbTerm.SelectedItem as string ?? PosLicenseConstants.TermMonthly;

        /// <summary>
        /// The request JSON is built from the database before the file dialog opens, so a database
        /// error is reported without asking for a name. Cancelling the dialog discards the JSON and
        /// leaves txtRequestCode as it was.
        /// </summary>
        private void SaveRequest()
        {
            try
            {
                string json;
                using (var conn = DbHelper.Open())
                {
                    json = LicenseService.SerializeRequest(LicenseService.CreateLicenseRequest(conn, (txtCustomer.Text ?? string.Empty).Trim(), Term, TillsPerStore));
                }

                using (var dialog = new SaveFileDialog())
                {
                    dialog.Title = "Save License Request";
                    dialog.Filter = "License request (*.json)|*.json";
                    // The default name carries local time to the second, so repeated saves get
                    // distinct suggested names.
                    dialog.FileName = "license-request-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json";
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;

                    // UTF8Encoding(false) writes no byte-order mark, so the file begins directly
                    // with the JSON text.
                    File.WriteAllText(dialog.FileName, json, new UTF8Encoding(false));
                    txtRequestCode.Text = json;
                    MessageBox.Show(this, "License request saved to:\r\n" + dialog.FileName + "\r\n\r\nSend this file to your licensing provider.", "License", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The license request could not be made. " + ex.Message, "License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Unlike SaveRequest, this passes no customer name, only term and tills. The code is
        /// selected and focused so it can be copied straight away.
        /// </summary>
        private void MakeOfflineRequest()
        {
            try
            {
                using (var conn = DbHelper.Open())
                {
                    txtRequestCode.Text = LicenseService.CreateOfflineRequestCode(conn, Term, TillsPerStore);
                }

                txtRequestCode.SelectAll();
                txtRequestCode.Focus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The offline request code could not be made. " + ex.Message, "License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// CheckFileExists makes the dialog refuse a missing path, and cancelling returns with
        /// nothing changed. Install runs inside the using block, so it reads dialog.FileName before
        /// the dialog is disposed.
        /// </summary>
        private void InstallFile()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Install License File";
                dialog.Filter = "License files (*.json;*.lic)|*.json;*.lic|All files|*.*";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                Install(conn => LicenseService.InstallLicenseFile(conn, dialog.FileName));
            }
        }

        private void ActivateCode()
        {
            // The pasted text is passed on exactly as typed, with no trimming or empty check.
            // LicenseService's result decides whether it is acceptable.
            string code = txtActivation.Text;
            Install(conn => LicenseService.InstallOfflineActivation(conn, code));
        }

        /// <summary>
        /// Runs the given install call on a freshly opened connection. An exception is reported and
        /// nothing on screen changes. An unusable result is reported without refreshing the status
        /// box. Only a usable result updates _current, the status box and Continue.
        /// </summary>
        private void Install(Func<MySql.Data.MySqlClient.MySqlConnection, LicenseValidationResult> install)
        {
            LicenseValidationResult result;
            try
            {
                using (var conn = DbHelper.Open())
                {
                    result = install(conn);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The license could not be installed. " + ex.Message, "License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!result.IsLicenseUsable)
            {
                // A null Message falls back to "License is invalid." The error code is appended in
                // brackets only when it is not blank, for example "License is invalid. (E1)".
                MessageBox.Show(this, "The license was not installed.\r\n\r\n" + (result.Message ?? "License is invalid.") + (string.IsNullOrWhiteSpace(result.ErrorCode) ? "" : " (" + result.ErrorCode + ")"), "License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _current = result;
            ShowStatus(result);
            // The activation box is emptied only after success, so a rejected code stays in the
            // box to be corrected.
            txtActivation.Clear();
            MessageBox.Show(this, "License installed.\r\n\r\n" + LicenseService.BuildSummary(result), "License", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // At startup a successful install closes the form with OK at once, just as Continue
            // would, with no further click.
            if (_startup)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
