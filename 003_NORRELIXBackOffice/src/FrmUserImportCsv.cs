/*
 * Lets the user pick a CSV file, preview how each row would be handled, then import the rows
 * marked ready. LoadPreview sends the file path and the create-roles option to
 * UserCsvImportService.BuildPreview and keeps the returned rows in _rows, which fill the preview
 * list. ImportRows passes those same rows back to UserCsvImportService.ImportPreview, so a preview
 * must be loaded first. After an import the preview is built again from the file, and the dialog
 * ends with OK once anything was created or updated, which tells the caller to reload its user
 * list. Each call opens its own database connection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal sealed class FrmUserImportCsv : Form
    {
        private readonly TextBox txtFile = new TextBox();
        private readonly Button btnBrowse = new Button();
        private readonly Button btnLoad = new Button();
        private readonly Button btnTemplate = new Button();
        private readonly Button btnImport = new Button();
        private readonly Button btnClose = new Button();
        private readonly CheckBox chkCreateRoles = new CheckBox();
        private readonly Label lblSummary = new Label();
        private readonly TextBox txtHeaders = new TextBox();
        private readonly ListView lvPreview = new ListView();
        /// <summary>
        /// Holds the rows from the last preview. ImportRows sends them unchanged to the import, and
        /// a failed or empty preview leaves the list empty, which blocks importing.
        /// </summary>
        private List<UserImportPreviewRow> _rows = new List<UserImportPreviewRow>();

        public FrmUserImportCsv()
        {
            Text = "Import Users (CSV)";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1080, 640);
            MinimumSize = new Size(820, 520);

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 3;
            root.Padding = new Padding(10);
            root.Margin = new Padding(0);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            TableLayoutPanel top = new TableLayoutPanel();
            top.Dock = DockStyle.Top;
            top.AutoSize = true;
            top.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            top.ColumnCount = 1;
            top.RowCount = 3;
            top.Margin = new Padding(0, 0, 0, 10);
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            TableLayoutPanel fileRow = new TableLayoutPanel();
            fileRow.Dock = DockStyle.Top;
            fileRow.AutoSize = true;
            fileRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            fileRow.ColumnCount = 4;
            fileRow.RowCount = 1;
            fileRow.Margin = new Padding(0, 0, 0, 8);
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));

            Label lblFile = new Label();
            lblFile.Text = "CSV File";
            lblFile.AutoSize = true;
            lblFile.Dock = DockStyle.Fill;
            lblFile.TextAlign = ContentAlignment.MiddleLeft;
            lblFile.Margin = new Padding(0, 7, 10, 0);

            txtFile.Dock = DockStyle.Fill;
            txtFile.Font = new Font("Segoe UI", 9.5F);
            txtFile.Margin = new Padding(0, 2, 10, 2);

            btnBrowse.Text = "Browse";
            btnBrowse.Dock = DockStyle.Fill;
            btnBrowse.Margin = new Padding(0, 0, 8, 0);
            btnBrowse.Click += (s, e) => BrowseFile();

            btnLoad.Text = "Load Preview";
            btnLoad.Dock = DockStyle.Fill;
            btnLoad.Margin = new Padding(0);
            btnLoad.Click += (s, e) => LoadPreview();

            fileRow.Controls.Add(lblFile, 0, 0);
            fileRow.Controls.Add(txtFile, 1, 0);
            fileRow.Controls.Add(btnBrowse, 2, 0);
            fileRow.Controls.Add(btnLoad, 3, 0);

            FlowLayoutPanel options = new FlowLayoutPanel();
            options.Dock = DockStyle.Top;
            options.AutoSize = true;
            options.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            options.FlowDirection = FlowDirection.LeftToRight;
            options.WrapContents = true;
            options.Margin = new Padding(0, 0, 0, 8);

            chkCreateRoles.Text = "Create missing roles automatically";
            // On by default. The value is read both when building the preview and again when
            // importing.
            chkCreateRoles.Checked = true;
            chkCreateRoles.AutoSize = true;
            chkCreateRoles.Margin = new Padding(0, 7, 18, 0);

            btnTemplate.Text = "Download Template";
            btnTemplate.Size = new Size(150, 32);
            btnTemplate.Margin = new Padding(0, 0, 18, 0);
            btnTemplate.Click += (s, e) => OpenTemplate();

            lblSummary.Text = "Load a CSV file to preview create/update rows before importing.";
            lblSummary.AutoSize = true;
            lblSummary.Margin = new Padding(0, 7, 0, 0);

            options.Controls.Add(chkCreateRoles);
            options.Controls.Add(btnTemplate);
            options.Controls.Add(lblSummary);

            TableLayoutPanel headersRow = new TableLayoutPanel();
            headersRow.Dock = DockStyle.Top;
            headersRow.AutoSize = true;
            headersRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            headersRow.ColumnCount = 2;
            headersRow.RowCount = 1;
            headersRow.Margin = new Padding(0);
            headersRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headersRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            Label lblHeaders = new Label();
            lblHeaders.Text = "Headers";
            lblHeaders.AutoSize = true;
            lblHeaders.Dock = DockStyle.Fill;
            lblHeaders.TextAlign = ContentAlignment.TopLeft;
            lblHeaders.Margin = new Padding(0, 5, 10, 0);

            txtHeaders.Dock = DockStyle.Fill;
            txtHeaders.Multiline = true;
            txtHeaders.ReadOnly = true;
            txtHeaders.ScrollBars = ScrollBars.Vertical;
            txtHeaders.MinimumSize = new Size(0, 48);
            txtHeaders.Margin = new Padding(0);
            txtHeaders.Text = "Accepted headers: username/user, display_name/name, pin, active, roles/role_names. Roles can be separated with comma, semicolon, slash, or pipe.";

            headersRow.Controls.Add(lblHeaders, 0, 0);
            headersRow.Controls.Add(txtHeaders, 1, 0);

            top.Controls.Add(fileRow, 0, 0);
            top.Controls.Add(options, 0, 1);
            top.Controls.Add(headersRow, 0, 2);

            lvPreview.Dock = DockStyle.Fill;
            lvPreview.Margin = new Padding(0);
            lvPreview.View = View.Details;
            lvPreview.FullRowSelect = true;
            lvPreview.GridLines = true;
            lvPreview.HideSelection = false;
            lvPreview.MultiSelect = false;
            lvPreview.Columns.Add("Row", 60, HorizontalAlignment.Right);
            lvPreview.Columns.Add("Action", 90);
            lvPreview.Columns.Add("Username", 150);
            lvPreview.Columns.Add("Display Name", 190);
            lvPreview.Columns.Add("Active", 70, HorizontalAlignment.Center);
            lvPreview.Columns.Add("Roles", 220);
            lvPreview.Columns.Add("Status", 90);
            lvPreview.Columns.Add("Message", 320);

            // Example: usable 1000 leaves remaining = 1000-60-90-150-70-90 = 540. Display is
            // 540*30/100 = 162, roles is 540*34/100 = 183 and message is 540-162-183 = 195, which
            // together fill exactly 540.
            Action sizeColumns = () =>
            {
                if (lvPreview.Columns.Count < 8)
                {
                    return;
                }

                int usable = lvPreview.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                if (usable <= 0)
                {
                    return;
                }

                int rowWidth = 60;
                int actionWidth = 90;
                int usernameWidth = usable < 900 ? 120 : 150;
                int activeWidth = 70;
                int statusWidth = 90;
                // The 420 minimum, and the 150, 170 and 180 floors below it, keep the text columns
                // readable on narrow windows. The total can then be wider than the list, which
                // scrolls horizontally.
                int remaining = Math.Max(420, usable - rowWidth - actionWidth - usernameWidth - activeWidth - statusWidth);
                int displayWidth = Math.Max(150, (remaining * 30) / 100);
                int rolesWidth = Math.Max(170, (remaining * 34) / 100);
                int messageWidth = Math.Max(180, remaining - displayWidth - rolesWidth);

                lvPreview.Columns[0].Width = rowWidth;
                lvPreview.Columns[1].Width = actionWidth;
                lvPreview.Columns[2].Width = usernameWidth;
                lvPreview.Columns[3].Width = displayWidth;
                lvPreview.Columns[4].Width = activeWidth;
                lvPreview.Columns[5].Width = rolesWidth;
                lvPreview.Columns[6].Width = statusWidth;
                lvPreview.Columns[7].Width = messageWidth;
            };

            lvPreview.Resize += (s, e) => sizeColumns();

            btnImport.Text = "Import Ready Rows";
            btnImport.Size = new Size(150, 36);
            btnImport.Margin = new Padding(8, 0, 0, 0);
            btnImport.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnImport.Click += (s, e) => ImportRows();

            btnClose.Text = "Close";
            btnClose.Size = new Size(100, 36);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => Close();

            FlowLayoutPanel footer = new FlowLayoutPanel();
            footer.Dock = DockStyle.Fill;
            footer.AutoSize = true;
            footer.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            footer.FlowDirection = FlowDirection.RightToLeft;
            footer.WrapContents = false;
            footer.Margin = new Padding(0, 10, 0, 0);
            footer.Controls.Add(btnClose);
            footer.Controls.Add(btnImport);

            root.Controls.Add(top, 0, 0);
            root.Controls.Add(lvPreview, 0, 1);
            root.Controls.Add(footer, 0, 2);

            Controls.Add(root);
            CancelButton = btnClose;
            // Runs once before the form has its final size; the Resize handler corrects the widths
            // once the form is laid out.
            sizeColumns();
        }

        private void BrowseFile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                // Only .csv files are offered. The user can also type any path straight into the
                // text box, and that path is used as typed.
                dialog.Filter = "CSV Files (*.csv)|*.csv";
                dialog.Title = "Select User CSV";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    txtFile.Text = dialog.FileName;
                }
            }
        }

        private void OpenTemplate()
        {
            // The template is looked for only in the application's base directory, not in the
            // current working directory.
            string templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users_import_template.csv");
            if (!File.Exists(templatePath))
            {
                MessageBox.Show(this, "The import template file was not found in the application folder.", "Import Users", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Opening a file path through Process.Start hands it to the program registered for
                // .csv files. A missing association ends up in the catch below.
                System.Diagnostics.Process.Start(templatePath)?.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to open the template file. " + ex.Message, "Import Users", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void LoadPreview()
        {
            try
            {
                // The old preview is cleared before the new one is built, so an exception below
                // leaves both the rows and the list empty.
                _rows.Clear();
                lvPreview.Items.Clear();

                using (MySql.Data.MySqlClient.MySqlConnection conn = DbHelper.Open())
                {
                    // The create-roles choice is given to the preview as well, so the preview can
                    // reflect whether missing roles would be created.
                    _rows = UserCsvImportService.BuildPreview(conn, txtFile.Text, chkCreateRoles.Checked);
                }

                foreach (UserImportPreviewRow row in _rows)
                {
                    // Row numbers use the invariant culture, so they always show as plain digits.
                    ListViewItem item = new ListViewItem(row.RowNumber.ToString(CultureInfo.InvariantCulture));
                    item.SubItems.Add(row.Action);
                    item.SubItems.Add(row.Username ?? "");
                    item.SubItems.Add(row.DisplayName ?? "");
                    item.SubItems.Add(row.Active ? "Yes" : "No");
                    item.SubItems.Add(row.RolesDisplay ?? "");
                    item.SubItems.Add(row.Status);
                    item.SubItems.Add(row.Message ?? "");
                    lvPreview.Items.Add(item);
                }

                // Every row that cannot be imported counts as an error, whatever its reason.
                int ready = _rows.Count(x => x.CanImport);
                int invalid = _rows.Count(x => !x.CanImport);
                lblSummary.Text = $"Preview loaded. Ready: {ready}. Errors: {invalid}. Blank PIN on updates keeps the current PIN.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Preview failed. " + ex.Message, "Import Users", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ImportRows()
        {
            // Covers both a dialog with no preview loaded yet and a preview that failed or found
            // no rows.
            if (_rows == null || _rows.Count == 0)
            {
                MessageBox.Show(this, "Load a preview first.", "Import Users", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                UserImportResult result;
                using (MySql.Data.MySqlClient.MySqlConnection conn = DbHelper.Open())
                {
                    // The checkbox is read again here, so a change made after previewing reaches
                    // the import without a fresh preview.
                    result = UserCsvImportService.ImportPreview(conn, _rows, chkCreateRoles.Checked);
                }

                lblSummary.Text = $"Import complete. Created: {result.Created}. Updated: {result.Updated}. Failed: {result.Failed}.";
                if (result.FailedMessages.Count > 0)
                {
                    // Only the first ten failure messages are listed; the Failed count in the
                    // summary label still covers all of them.
                    MessageBox.Show(this, "Import completed with some failures:\r\n\r\n" + string.Join("\r\n", result.FailedMessages.Take(10)), "Import Users", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    MessageBox.Show(this, $"Import complete.\r\n\r\nCreated: {result.Created}\r\nUpdated: {result.Updated}", "Import Users", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // Setting DialogResult on a modal form closes it once this handler returns, so any
                // create or update ends the dialog with OK. The preview refresh below still runs
                // first.
                if (result.Created > 0 || result.Updated > 0)
                {
                    DialogResult = DialogResult.OK;
                }

                // Builds the preview again from the same file, so rows that were just created now
                // show their new state.
                LoadPreview();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Import failed. " + ex.Message, "Import Users", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// One CSV row as shown in the preview list. Its display fields fill the columns, and CanImport
    /// decides which of the two summary counts it falls in.
    /// </summary>
    internal sealed class UserImportPreviewRow
    {
        public int RowNumber { get; set; }
        public string Action { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public bool Active { get; set; }
        public string RolesDisplay { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Rows with this set count as ready; every other row is counted as an error in the
        /// summary.
        /// </summary>
        public bool CanImport { get; set; }
        public UserImportRequest Request { get; set; }
    }

    /// <summary>
    /// The values to import for one row. IsUpdate and ExistingUserId mark whether the row targets
    /// an existing account.
    /// </summary>
    internal sealed class UserImportRequest
    {
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Pin { get; set; }
        public bool Active { get; set; }
        /// <summary>
        /// Starts as an empty list, so a row without roles carries no role names rather than null.
        /// </summary>
        public List<string> RoleNames { get; set; } = new List<string>();
        public bool IsUpdate { get; set; }
        public long ExistingUserId { get; set; }
    }

    /// <summary>
    /// Totals from one import run, shown in the summary label and in the message box.
    /// </summary>
    internal sealed class UserImportResult
    {
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Failed { get; set; }
        /// <summary>
        /// Read-only and created empty, so the form can check Count without a null check.
        /// </summary>
        public List<string> FailedMessages { get; } = new List<string>();
    }
}
