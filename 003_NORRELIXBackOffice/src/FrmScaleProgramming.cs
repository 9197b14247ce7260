/*
 * Lists the PLU rows to program into the shop's scales and writes them to a file for the scale
 * software. Rows come from DbHelper.GetScaleExportRows for the chosen store; by default only the
 * scalable (weighed) items are shown, and the checkbox shows every active item. Export writes the
 * rows on screen as a comma-separated file (PLU, name, price, barcode, embedded barcode type and tax
 * rate), with invariant numbers so every scale loader reads the same text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// _rows keeps every row loaded for the selected store. The checkbox only filters copies of it
    /// for the grid and the export, without another database read.
    /// </summary>
    internal sealed class FrmScaleProgramming : Form
    {
        private readonly ComboBox cmbStore = new ComboBox { Name = "cmbStore" };
        private readonly CheckBox chkScalableOnly = new CheckBox { Name = "chkScalableOnly" };
        private readonly DataGridView gridRows = new DataGridView { Name = "gridRows" };
        private readonly Label lblSummary = new Label();
        private readonly Button btnRefresh = new Button();
        private readonly Button btnExport = new Button();
        private readonly Button btnClose = new Button();
        /// <summary>
        /// Starts empty so ShowRows and VisibleRows work before the first load.
        /// </summary>
        private List<ScaleExportRow> _rows = new List<ScaleExportRow>();
        /// <summary>
        /// True while the store list is being bound. Setting DataSource and SelectedItem raises
        /// SelectedIndexChanged, and the flag stops those events from loading rows for an
        /// in-between selection. LoadStores then loads rows once itself.
        /// </summary>
        private bool _loadingStores;

        public FrmScaleProgramming()
        {
            Text = "Scale Programming";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(900, 560);
            MinimumSize = new Size(700, 420);

            // The three rows are the toolbar (auto height), the grid (all remaining height) and
            // the footer buttons (auto height).
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var top = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Margin = new Padding(0, 0, 0, 8)
            };
            top.Controls.Add(new Label { Text = "Store", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            cmbStore.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbStore.Width = 260;
            // nameof ties the displayed text to StoreItem.DisplayName, so renaming that property
            // updates this binding.
            cmbStore.DisplayMember = nameof(StoreItem.DisplayName);
            cmbStore.SelectedIndexChanged += (s, e) => { if (!_loadingStores) LoadRows(); };
            top.Controls.Add(cmbStore);

            chkScalableOnly.Text = "Scalable items only";
            chkScalableOnly.AutoSize = true;
            chkScalableOnly.Checked = true;
            chkScalableOnly.Margin = new Padding(16, 6, 16, 0);
            // Toggling only re-filters the rows already loaded in _rows.
            chkScalableOnly.CheckedChanged += (s, e) => ShowRows();
            top.Controls.Add(chkScalableOnly);

            lblSummary.AutoSize = true;
            lblSummary.Margin = new Padding(0, 7, 0, 0);
            top.Controls.Add(lblSummary);

            gridRows.Dock = DockStyle.Fill;
            gridRows.ReadOnly = true;
            gridRows.AllowUserToAddRows = false;
            gridRows.AllowUserToDeleteRows = false;
            gridRows.RowHeadersVisible = false;
            gridRows.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gridRows.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // With generation off, the grid shows only the seven columns below, each bound by
            // DataPropertyName; any other properties of ScaleExportRow stay hidden.
            gridRows.AutoGenerateColumns = false;
            gridRows.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ScaleExportRow.PluCode), HeaderText = "PLU", FillWeight = 12 });
            gridRows.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ScaleExportRow.Name), HeaderText = "Name", FillWeight = 36 });
            // N2 formats the price in the current culture for display; the export file uses
            // invariant formatting instead.
            gridRows.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ScaleExportRow.Price), HeaderText = "Price", FillWeight = 12, DefaultCellStyle = { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight } });
            gridRows.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ScaleExportRow.Barcode), HeaderText = "Barcode", FillWeight = 18 });
            gridRows.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ScaleExportRow.EmbeddedType), HeaderText = "Embedded", FillWeight = 10 });
            gridRows.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = nameof(ScaleExportRow.Scalable), HeaderText = "Scalable", FillWeight = 8 });
            // "0.####" shows up to four decimals and drops trailing zeros, so 0.2 shows as 0.2 and
            // 0.125 as 0.125.
            gridRows.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ScaleExportRow.TaxRate), HeaderText = "Tax Rate", FillWeight = 8, DefaultCellStyle = { Format = "0.####", Alignment = DataGridViewContentAlignment.MiddleRight } });

            btnExport.Text = "Export for Scales";
            btnExport.Size = new Size(150, 36);
            btnExport.Margin = new Padding(8, 0, 0, 0);
            btnExport.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnExport.Click += (s, e) => ExportRows();

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(100, 36);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Click += (s, e) => LoadRows();

            btnClose.Text = "Close";
            btnClose.Size = new Size(100, 36);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.Click += (s, e) => TabHost.CloseFor(this);

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            // With RightToLeft flow, Close is rightmost, then Refresh, then Export.
            footer.Controls.Add(btnClose);
            footer.Controls.Add(btnRefresh);
            footer.Controls.Add(btnExport);

            root.Controls.Add(top, 0, 0);
            root.Controls.Add(gridRows, 0, 1);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);

            Load += (s, e) => LoadStores();
        }

        /// <summary>
        /// The flag is cleared in finally, so a failed load cannot leave store changes ignored.
        /// LoadRows runs after it in every case; with no selected store that gives an empty grid
        /// and a disabled Export.
        /// </summary>
        private void LoadStores()
        {
            try
            {
                _loadingStores = true;
                using (var conn = DbHelper.Open())
                {
                    long defaultStoreId = DbHelper.GetDefaultStoreId(conn);
                    List<StoreItem> stores = DbHelper.GetStores(conn);
                    cmbStore.DataSource = stores;
                    // Selects the store whose Id matches the default, or else the first store. An
                    // empty list leaves the selection null.
                    cmbStore.SelectedItem = stores.FirstOrDefault(x => x.Id == defaultStoreId) ?? stores.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Load failed. " + ex.Message, "Scale Programming", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _loadingStores = false;
            }

            LoadRows();
        }

        private void LoadRows()
        {
            var store = cmbStore.SelectedItem as StoreItem;
            // _rows is reset before the read. No store, or a failed read, therefore shows an empty
            // grid instead of the previous store's rows.
            _rows = new List<ScaleExportRow>();
            if (store != null)
            {
                try
                {
                    using (var conn = DbHelper.Open())
                    {
                        _rows = DbHelper.GetScaleExportRows(conn, store.Id);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Load failed. " + ex.Message, "Scale Programming", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            ShowRows();
        }

        /// <summary>
        /// Both branches return a new list, so the bound grid and the export never hold _rows
        /// itself; a later reload replaces _rows without changing a list already shown.
        /// </summary>
        private List<ScaleExportRow> VisibleRows()
        {
            return chkScalableOnly.Checked ? _rows.Where(r => r.Scalable).ToList() : _rows.ToList();
        }

        private void ShowRows()
        {
            List<ScaleExportRow> rows = VisibleRows();
            gridRows.DataSource = rows;
            // For example, with 50 rows loaded and 12 scalable, the checked box gives "12 item(s)
            // to program. Scalable: 12 of 50 active."; unchecking it gives "50 item(s)…" with the
            // same second sentence.
            lblSummary.Text = rows.Count + " item(s) to program. Scalable: " + _rows.Count(r => r.Scalable) + " of " + _rows.Count + " active.";
            btnExport.Enabled = rows.Count > 0;
        }

        private void ExportRows()
        {
            // Export takes the same filtered rows the grid shows. It returns early when there are
            // none, even though the button is then disabled.
            List<ScaleExportRow> rows = VisibleRows();
            if (rows.Count == 0)
                return;

            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "Export Scale PLUs";
                dialog.Filter = "CSV Files (*.csv)|*.csv";
                var store = cmbStore.SelectedItem as StoreItem;
                // Uses the store code, or "store" when none is selected, followed by the local
                // date.
                dialog.FileName = "scale-plus-" + (store?.Code ?? "store") + "-" + DateTime.Now.ToString("yyyyMMdd") + ".csv";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    // Written as UTF-8 without a byte-order mark, so the header line starts at the
                    // first byte.
                    File.WriteAllText(dialog.FileName, BuildExport(rows), new UTF8Encoding(false));
                    MessageBox.Show(this, rows.Count + " item(s) exported to:\r\n" + dialog.FileName, "Scale Programming", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Export failed. " + ex.Message, "Scale Programming", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Writes the header line and then one CRLF-terminated line per row. Price always has two
        /// decimals (3.5 becomes "3.50") and the tax rate up to four, both in invariant culture, so
        /// neither number contains a comma and neither is quoted.
        /// </summary>
        private static string BuildExport(IEnumerable<ScaleExportRow> rows)
        {
            var sb = new StringBuilder();
            sb.Append("plu,name,price,barcode,embedded_type,tax_rate\r\n");
            foreach (ScaleExportRow row in rows)
            {
                sb.Append(Csv(row.PluCode)).Append(',')
                  .Append(Csv(row.Name)).Append(',')
                  .Append(row.Price.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                  .Append(Csv(row.Barcode)).Append(',')
                  .Append(Csv(row.EmbeddedType)).Append(',')
                  .Append(row.TaxRate.ToString("0.####", CultureInfo.InvariantCulture)).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Null becomes an empty field. A value is quoted only when it holds a comma, quote, CR or
        /// LF, and inner quotes are doubled: Ham "Smoked", 1kg becomes "Ham ""Smoked"", 1kg".
        /// </summary>
        private static string Csv(string value)
        {
            string text = value ?? string.Empty;
            return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }
    }
}
