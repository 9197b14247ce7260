/*
 * Previews and imports a product CSV: the user picks a file, LoadPreview has
 * ProductCsvImportService.BuildPreview turn it into ProductImportPreviewRow objects, and the form
 * lists them with ready and error counts. ImportRows then passes that same row list to
 * ImportPreview and reports the counts from the returned ProductImportResult. The _rows field is
 * the state the two steps share, so ImportRows refuses to run until a preview has produced at
 * least one row. Each step opens its own connection through DbHelper.Open and disposes it when the
 * service call returns. The create-categories checkbox is read again at each step, so it can
 * differ between preview and import.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Builds its whole layout in code, with no designer file, and links the buttons to the
    /// preview, template and import steps below.
    /// </summary>
    internal sealed class FrmProductImportCsv : Form
    {
        private readonly TextBox txtFile = new TextBox();
        private readonly Button btnBrowse = new Button();
        private readonly Button btnLoad = new Button();
        private readonly Button btnTemplate = new Button();
        private readonly Button btnImport = new Button();
        private readonly Button btnClose = new Button();
        private readonly CheckBox chkCreateCategories = new CheckBox();
        private readonly Label lblSummary = new Label();
        private readonly TextBox txtHeaders = new TextBox();
        private readonly ListView lvPreview = new ListView();

        /// <summary>
        /// Holds the rows from the last preview. LoadPreview replaces it and ImportRows reads it,
        /// so it is the only link between previewing and importing.
        /// </summary>
        private List<ProductImportPreviewRow> _rows = new List<ProductImportPreviewRow>();

        public FrmProductImportCsv()
        {
            Text = "Import Products (CSV)";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1120, 660);
            MinimumSize = new Size(860, 560);

            // Three rows: the top controls size to their content, the preview list takes all
            // remaining height, and the button strip sizes to its content.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10),
                Margin = new Padding(0),
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var top = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0, 0, 0, 10),
            };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var fileRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 8),
            };
            // The label fits its text, the path box takes the leftover width, and the two buttons
            // keep fixed widths of 100 and 130 pixels.
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));

            var lblFile = new Label
            {
                Text = "CSV File",
                AutoSize = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 7, 10, 0),
            };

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

            // Wrapping lets the summary label drop below the checkbox and template button when the
            // window is narrow, so it does not get cut off.
            var optionsRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0, 0, 0, 8),
            };

            chkCreateCategories.Text = "Create missing categories automatically";
            // Checked by default. The value is passed to both BuildPreview and ImportPreview.
            chkCreateCategories.Checked = true;
            chkCreateCategories.AutoSize = true;
            chkCreateCategories.Margin = new Padding(0, 7, 18, 0);

            btnTemplate.Text = "Download Template";
            btnTemplate.Size = new Size(150, 32);
            btnTemplate.Margin = new Padding(0, 0, 18, 0);
            btnTemplate.Click += (s, e) => OpenTemplate();

            lblSummary.Text = "Load a CSV file to preview create/update rows before importing.";
            lblSummary.AutoSize = true;
            lblSummary.Margin = new Padding(0, 7, 0, 0);

            optionsRow.Controls.Add(chkCreateCategories);
            optionsRow.Controls.Add(btnTemplate);
            optionsRow.Controls.Add(lblSummary);

            var headerRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
            };
            headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var lblHeaders = new Label
            {
                Text = "Headers",
                AutoSize = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Margin = new Padding(0, 5, 10, 0),
            };

            txtHeaders.Dock = DockStyle.Fill;
            txtHeaders.Multiline = true;
            txtHeaders.ReadOnly = true;
            txtHeaders.ScrollBars = ScrollBars.Vertical;
            txtHeaders.MinimumSize = new Size(0, 48);
            txtHeaders.Margin = new Padding(0);
            // Reference text for the user only; the form itself never reads or checks the CSV
            // headers.
            txtHeaders.Text =
                "Accepted headers: code/internal_code/plu_code, name, barcode, category/group, sell_price/price, " +
                "cost_price, opening_stock, min_stock, track_stock, active, unit, tax_rate, scalable, embedded_type, " +
                "image_path, show_on_customer_display, sell_online";

            headerRow.Controls.Add(lblHeaders, 0, 0);
            headerRow.Controls.Add(txtHeaders, 1, 0);

            top.Controls.Add(fileRow, 0, 0);
            top.Controls.Add(optionsRow, 0, 1);
            top.Controls.Add(headerRow, 0, 2);

            lvPreview.Dock = DockStyle.Fill;
            lvPreview.Margin = new Padding(0);
            lvPreview.View = View.Details;
            lvPreview.FullRowSelect = true;
            lvPreview.GridLines = true;
            lvPreview.HideSelection = false;
            lvPreview.MultiSelect = false;
            lvPreview.Columns.Add("Row", 60, HorizontalAlignment.Right);
            lvPreview.Columns.Add("Action", 90);
            lvPreview.Columns.Add("Code", 120);
            lvPreview.Columns.Add("Name", 220);
            lvPreview.Columns.Add("Category", 160);
            lvPreview.Columns.Add("Status", 90);
            lvPreview.Columns.Add("Message", 360);

            // Splits the list width between fixed columns and the flexible Name and Message
            // columns. For a usable width of 1000, Code is 120 and Category 160, so fixed columns
            // use 520; 480 remain, Name gets 480*38/100 = 182 and Message 298. At 700, the floors
            // give 360 remaining, Name 170 and Message 190, so the columns total 830 and the list
            // scrolls sideways.
            Action sizeColumns = () =>
            {
                // Guards the index writes below if the column set ever changes.
                if (lvPreview.Columns.Count < 7)
                    return;

                var clientWidth = lvPreview.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // The width can be zero or negative before the control is laid out; sizing is
                // skipped then and done on the next Resize.
                if (clientWidth <= 0)
                    return;

                var rowW = 60;
                var actionW = 90;
                var codeW = clientWidth < 900 ? 100 : 120;
                var categoryW = clientWidth < 900 ? 130 : 160;
                var statusW = 90;
                var usedWidth = rowW + actionW + codeW + categoryW + statusW;
                var remaining = Math.Max(360, clientWidth - usedWidth);
                var nameW = Math.Max(170, (remaining * 38) / 100);
                var messageW = Math.Max(190, remaining - nameW);

                lvPreview.Columns[0].Width = rowW;          // Row
                lvPreview.Columns[1].Width = actionW;       // Action
                lvPreview.Columns[2].Width = codeW;         // Code
                lvPreview.Columns[3].Width = nameW;         // Name
                lvPreview.Columns[4].Width = categoryW;     // Category
                lvPreview.Columns[5].Width = statusW;       // Status
                lvPreview.Columns[6].Width = messageW;      // Message
            };

            // Recomputes widths whenever the list is resized, including when the window is resized
            // or maximised.
            lvPreview.Resize += (s, e) => sizeColumns();

            btnImport.Text = "Import Ready Rows";
            btnImport.Size = new Size(150, 36);
            btnImport.Margin = new Padding(8, 0, 0, 0);
            btnImport.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnImport.Click += (s, e) => ImportRows();

            btnClose.Text = "Close";
            btnClose.Size = new Size(100, 36);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            // Gives the button a Cancel result and also closes the form explicitly, so it works
            // whether the form is shown modally or not.
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => Close();

            // With right-to-left flow, the first control added sits rightmost, so Close ends up at
            // the far right and Import just left of it.
            var buttonsRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0),
            };

            buttonsRow.Controls.Add(btnClose);
            buttonsRow.Controls.Add(btnImport);

            root.Controls.Add(top, 0, 0);
            root.Controls.Add(lvPreview, 0, 1);
            root.Controls.Add(buttonsRow, 0, 2);
            Controls.Add(root);

            // Lets Escape trigger the Close button.
            CancelButton = btnClose;
            // First sizing pass; it may do nothing if the list has no width yet, in which case
            // Resize covers it.
            sizeColumns();

            // Focus is set on Shown rather than in the constructor because the text box cannot
            // take focus before the form is visible.
            Shown += (s, e) =>
            {
                txtFile.Focus();
                txtFile.SelectAll();
            };
        }

        private void BrowseFile()
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Filter = "CSV Files (*.csv)|*.csv";
                ofd.Title = "Select Product CSV";
                // Only fills in the path box; nothing is read until Load Preview is clicked, and a
                // path typed by hand is used the same way.
                if (ofd.ShowDialog(this) == DialogResult.OK)
                    txtFile.Text = ofd.FileName;
            }
        }

        private void OpenTemplate()
        {
            // The template is expected beside the executable, not in the working directory.
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var templatePath = Path.Combine(appDir, "products_import_template.csv");
            if (!File.Exists(templatePath))
            {
                MessageBox.Show(
                    this,
                    "The import template file was not found in the application folder.",
                    "Import Products",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Opens the file with whatever program Windows associates with .csv, because
                // Process.Start on .NET Framework uses the shell by default.
                Process.Start(templatePath)?.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "Unable to open the template file. " + ex.Message,
                    "Import Products",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        private void LoadPreview()
        {
            try
            {
                // Clears first, so if BuildPreview throws, _rows stays empty and ImportRows asks
                // for a new preview instead of importing stale rows.
                _rows.Clear();
                lvPreview.Items.Clear();

                // The connection lives only as long as the preview build; the rows returned must
                // carry everything ImportRows needs later.
                using (var conn = DbHelper.Open())
                    _rows = ProductCsvImportService.BuildPreview(conn, txtFile.Text, chkCreateCategories.Checked);

                foreach (var row in _rows)
                {
                    // Invariant culture keeps the row number free of locale-specific digit
                    // grouping.
                    var item = new ListViewItem(row.RowNumber.ToString(CultureInfo.InvariantCulture));
                    item.SubItems.Add(row.Action);
                    item.SubItems.Add(row.Code ?? "");
                    item.SubItems.Add(row.Name ?? "");
                    item.SubItems.Add(row.CategoryName ?? "");
                    item.SubItems.Add(row.Status);
                    item.SubItems.Add(row.Message ?? "");
                    lvPreview.Items.Add(item);
                }

                // Every row is counted either as ready or as an error by CanImport, so the two
                // counts always add up to the number of rows.
                var readyCount = _rows.Count(x => x.CanImport);
                var errorCount = _rows.Count(x => !x.CanImport);
                lblSummary.Text = $"Preview loaded. Ready: {readyCount}. Errors: {errorCount}. Opening stock applies only to new products.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Preview failed. " + ex.Message, "Import Products", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ImportRows()
        {
            // Also catches the case where the last preview failed or produced no rows.
            if (_rows == null || _rows.Count == 0)
            {
                MessageBox.Show(this, "Load a preview first.", "Import Products", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                ProductImportResult result;
                // Passes every preview row, ready or not, and the checkbox state as it is now,
                // which may not match what it was when the preview was built.
                using (var conn = DbHelper.Open())
                    result = ProductCsvImportService.ImportPreview(conn, _rows, chkCreateCategories.Checked);

                lblSummary.Text = $"Import complete. Created: {result.Created}. Updated: {result.Updated}. Failed: {result.Failed}.";

                // Shows at most the first ten failure messages so the box stays readable; the full
                // failure count is already in the summary label.
                if (result.FailedMessages.Count > 0)
                {
                    MessageBox.Show(
                        this,
                        "Import completed with some failures:\r\n\r\n" + string.Join("\r\n", result.FailedMessages.Take(10)),
                        "Import Products",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else
                {
                    MessageBox.Show(
                        this,
                        $"Import complete.\r\n\r\nCreated: {result.Created}\r\nUpdated: {result.Updated}",
                        "Import Products",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                // Only a real change sets OK. If the form is shown modally, this non-None result
                // ends the dialog once the handler returns, so the caller can tell whether the
                // catalogue changed.
                if (result.Created > 0 || result.Updated > 0)
                    DialogResult = DialogResult.OK;

                // Rebuilds the preview from the same file so the list shows the state after
                // import. This also overwrites the import totals in lblSummary with the new
                // preview counts.
                LoadPreview();
            }
            catch (Exception ex)
            {
                // Any exception from the connection or from ImportPreview ends up here; the result
                // counts are not shown because no result was returned.
                MessageBox.Show(this, "Import failed. " + ex.Message, "Import Products", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// One row of the CSV as the service judged it. Action and Status are shown as given, CanImport
    /// decides whether the row counts as ready, and Request carries the save data used when
    /// importing.
    /// </summary>
    internal sealed class ProductImportPreviewRow
    {
        public int RowNumber { get; set; }
        public string Action { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string CategoryName { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public bool CanImport { get; set; }
        public ProductSaveRequest Request { get; set; }
    }

    /// <summary>
    /// Totals from one import run. FailedMessages is created along with the object and cannot be
    /// replaced, so the form can check its Count without a null test.
    /// </summary>
    internal sealed class ProductImportResult
    {
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Failed { get; set; }
        public List<string> FailedMessages { get; } = new List<string>();
    }
}
