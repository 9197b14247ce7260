/*
 * A stock-correction window. The constructor builds a three-row layout holding a reason box, a
 * toggle for negative quantities, an editable grid and save/close buttons. Each finished cell edit
 * looks up the row's SKU through DbHelper and fills the read-only name and cost columns. Saving
 * walks the grid and turns each usable row into an AdjustItem. It then applies the
 * negative-quantity toggle and passes the reason and all items to DbHelper in one call on a new
 * connection, clearing the grid only when that call returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal class FrmStockAdjust : Form
    {
        /// <summary>
        /// The controls are kept as fields so the edit handler and SaveAdjust can read them after
        /// construction.
        /// </summary>
        private readonly TextBox txtReason = new TextBox();
        private readonly CheckBox chkAllowNegative = new CheckBox();
        private readonly DataGridView grid = new DataGridView();
        private readonly Button btnSave = new Button();
        private readonly Button btnClose = new Button();

        public FrmStockAdjust()
        {
            Text = "Stock Adjustment";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(900, 560);
            MinimumSize = new Size(700, 460);

            // The top and button rows size to their content, and the middle row takes all
            // remaining height, so the grid grows when the window is resized.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(10), Margin = new Padding(0) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 0, 0, 10) };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            Label lbl = new Label { Text = "Reason", AutoSize = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 6, 10, 0) };
            txtReason.Dock = DockStyle.Fill;
            txtReason.Font = new Font("Segoe UI", 9.5F);
            txtReason.Margin = new Padding(0, 2, 14, 2);
            chkAllowNegative.Text = "Allow Negative Qty";
            // Negatives start out allowed, and SaveAdjust rejects a negative delta only when the
            // user has cleared this box.
            chkAllowNegative.Checked = true;
            chkAllowNegative.AutoSize = true;
            chkAllowNegative.Margin = new Padding(0, 6, 0, 0);
            top.Controls.Add(lbl, 0, 0);
            top.Controls.Add(txtReason, 1, 0);
            top.Controls.Add(chkAllowNegative, 2, 0);

            grid.Dock = DockStyle.Fill;
            grid.Margin = new Padding(0);
            // Letting users add rows leaves a trailing placeholder row, which SaveAdjust skips
            // through IsNewRow.
            grid.AllowUserToAddRows = true;
            grid.AllowUserToDeleteRows = true;
            grid.RowHeadersVisible = false;
            grid.MultiSelect = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.BackgroundColor = Color.White;
            DataGridViewTextBoxColumn c1 = new DataGridViewTextBoxColumn { Name = "SKU", HeaderText = "Stock SKU", Width = 150, MinimumWidth = 100 };
            // Name and Cost are read-only because only Grid_CellEndEdit fills them, from the
            // database.
            DataGridViewTextBoxColumn c2 = new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Stock Name", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 220 };
            DataGridViewTextBoxColumn c3 = new DataGridViewTextBoxColumn { Name = "Qty", HeaderText = "Qty Delta", Width = 110, MinimumWidth = 90 };
            c3.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            DataGridViewTextBoxColumn c4 = new DataGridViewTextBoxColumn { Name = "Cost", HeaderText = "Cost", ReadOnly = true, Width = 110, MinimumWidth = 90 };
            c4.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.AddRange(new DataGridViewColumn[] { c1, c2, c3, c4 });
            // This fires after any cell edit, Qty included, so the lookup repeats whenever a row's
            // cell is edited.
            grid.CellEndEdit += Grid_CellEndEdit;

            btnSave.Text = "Save Adjustment";
            btnSave.Size = new Size(150, 36);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnSave.Click += delegate { SaveAdjust(); };

            btnClose.Text = "Close";
            btnClose.Size = new Size(100, 36);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += delegate { Close(); };

            // Right-to-left flow puts Close, added first, at the far right with Save to its left.
            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0, 10, 0, 0) };
            bottom.Controls.Add(btnClose);
            bottom.Controls.Add(btnSave);

            root.Controls.Add(top, 0, 0);
            root.Controls.Add(grid, 0, 1);
            root.Controls.Add(bottom, 0, 2);
            Controls.Add(root);
            // Save becomes the form's accept button and Close its cancel button, so Escape closes
            // the window.
            AcceptButton = btnSave;
            CancelButton = btnClose;
        }

        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // A negative row index has no data row to read.
            if (e.RowIndex < 0) return;
            DataGridViewRow row = grid.Rows[e.RowIndex];
            string sku = row.Cells["SKU"].Value != null ? row.Cells["SKU"].Value.ToString().Trim() : "";
            // A row without a SKU keeps whatever Name and Cost it already shows.
            if (string.IsNullOrWhiteSpace(sku)) return;
            // Any failure to connect or look up is swallowed, so the row stays as it was and the
            // user can keep typing.
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    StockItem s;
                    // An unknown SKU clears Name and Cost, so they never show an earlier item's
                    // values.
                    if (DbHelper.TryGetStockBySkuAndStore(conn, DbHelper.GetDefaultStoreId(conn), sku, out s))
                    {
                        row.Cells["Name"].Value = s.Name;
                        // Cost is shown with two decimals, so 12.5 appears as 12.50.
                        row.Cells["Cost"].Value = s.CostPrice.ToString("0.00");
                    }
                    else
                    {
                        row.Cells["Name"].Value = null;
                        row.Cells["Cost"].Value = null;
                    }
                }
            }
            catch
            {
            }
        }

        private void SaveAdjust()
        {
            string reason = (txtReason.Text ?? string.Empty).Trim();
            // A blank reason is saved as "adjustment" rather than rejected.
            if (string.IsNullOrWhiteSpace(reason)) reason = "adjustment";
            List<AdjustItem> items = new List<AdjustItem>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                string sku = row.Cells["SKU"].Value != null ? row.Cells["SKU"].Value.ToString().Trim() : "";
                decimal qty = ParseDecimal(row.Cells["Qty"].Value);
                // Rows with a blank SKU or a zero delta are dropped without a message, and
                // unparseable text counts as zero because ParseDecimal returns 0 for it.
                if (string.IsNullOrWhiteSpace(sku) || qty == 0m) continue;
                // One negative row stops the whole save before anything is written. For example,
                // -3 with the box cleared shows the message and keeps the grid as it is.
                if (!chkAllowNegative.Checked && qty < 0)
                {
                    MessageBox.Show("Negative qty not allowed", "Stock Adjust");
                    return;
                }
                items.Add(new AdjustItem { Sku = sku, Qty = qty });
            }
            if (items.Count == 0)
            {
                MessageBox.Show("Add at least one item", "Stock Adjust");
                return;
            }
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    // All rows go to the database in a single call that shares one reason.
                    DbHelper.InsertStockAdjust(conn, reason, items);
                    MessageBox.Show("Adjustment saved", "Stock Adjust");
                    // The grid is cleared only after a successful insert, so when an exception
                    // occurs the entries stay for another try.
                    grid.Rows.Clear();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed. " + ex.Message, "Stock Adjust");
            }
        }

        /// <summary>
        /// Converts a cell value to decimal using the current culture's number format, and null,
        /// blank or unparseable input yields 0.
        /// </summary>
        private decimal ParseDecimal(object value)
        {
            if (value == null) return 0m;
            string s = value.ToString().Trim();
            if (string.IsNullOrWhiteSpace(s)) return 0m;
            decimal v;
            // A failed parse leaves v at 0, so "abc" returns 0 rather than throwing.
            decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out v);
            return v;
        }
    }

    /// <summary>
    /// One saved grid row: the trimmed SKU and its nonzero signed quantity delta.
    /// </summary>
    internal class AdjustItem
    {
        public string Sku { get; set; }
        public decimal Qty { get; set; }
    }
}
