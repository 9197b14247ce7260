/*
 * Shows a resizable dialog in which staff edit a grid of tax rates, one name and one percentage
 * per row, seeded from the list passed to the constructor with each fractional rate multiplied by
 * 100 for display. Add Row and Remove Row change the grid directly, while the Rate column flags
 * text that does not parse as a number in the current culture. Pressing OK runs Save, which
 * rebuilds Entries from every grid row, dividing percentages by 100. It sets DialogResult.OK and
 * closes only when every name is filled, no rate is negative and at least one row exists, so
 * callers read Entries after ShowDialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal class FrmTaxRateSeed : Form
    {
        /// <summary>
        /// The grid is the only store of rows while editing; Entries is filled from it only when OK
        /// is pressed.
        /// </summary>
        private readonly DataGridView grid = new DataGridView();
        private readonly Button btnAdd = new Button();
        private readonly Button btnRemove = new Button();
        private readonly Button btnOk = new Button();
        private readonly Button btnCancel = new Button();

        /// <summary>
        /// Holds fractional rates, so 7.5 percent in the grid is stored as 0.075. When Save stops
        /// on a bad row, entries already added for earlier rows stay here, but DialogResult is not
        /// set to OK.
        /// </summary>
        public List<TaxRateSeedEntry> Entries { get; } = new List<TaxRateSeedEntry>();

        public FrmTaxRateSeed(List<TaxRateSeedEntry> defaults)
        {
            Text = "Seed Default Tax Rates";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(680, 500);
            MinimumSize = new Size(520, 400);
            Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);

            // Three rows: an auto-sized header, the grid taking all remaining height, and an
            // auto-sized button bar, so resizing the form only grows the grid.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(14),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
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
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var title = new Label
            {
                Text = "Seed Default Tax Rates",
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 15f, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 3)
            };
            var info = new Label
            {
                Text = "Review or add tax rates before inserting any defaults that do not already exist.",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = Color.DimGray,
                Margin = new Padding(0)
            };
            header.Controls.Add(title, 0, 0);
            header.Controls.Add(info, 0, 1);

            grid.Dock = DockStyle.Fill;
            grid.Margin = new Padding(0);
            // With no new-row placeholder, Rows.Count counts only real rows, which Save, Shown and
            // AddRow rely on when they index rows.
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.MultiSelect = false;
            // Single-cell selection with MultiSelect off means SelectedCells holds at most one
            // cell, whose row RemoveRow deletes.
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            grid.BackgroundColor = SystemColors.Window;
            grid.BorderStyle = BorderStyle.FixedSingle;
            var colName = new DataGridViewTextBoxColumn
            {
                HeaderText = "Name",
                Name = "Name",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 280,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            var colRate = new DataGridViewTextBoxColumn
            {
                HeaderText = "Rate (%)",
                Name = "Rate",
                Width = 150,
                MinimumWidth = 120,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            colRate.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(colName);
            grid.Columns.Add(colRate);

            // A null or empty list leaves the grid empty, and Shown then focuses Add Row instead
            // of the grid.
            if (defaults != null && defaults.Count > 0)
            {
                foreach (var item in defaults)
                {
                    // A null item still gets a row, with a blank name and rate 0, so Save rejects
                    // it until a name is typed.
                    var nm = item?.Name ?? "";
                    // Example: Rate 0.075 becomes 7.5 and shows as "7.5"; 0.081234 becomes 8.1234
                    // and shows as "8.12"; 0.2 shows as "20", since "0.##" keeps at most two
                    // decimals and drops trailing zeros. Save parses with the same current
                    // culture, so both sides agree on the decimal separator.
                    var pct = item == null ? 0m : (item.Rate * 100m);
                    grid.Rows.Add(nm, pct.ToString("0.##", CultureInfo.CurrentCulture));
                }
            }

            grid.SelectionChanged += (s, e) => { btnRemove.Enabled = grid.SelectedCells.Count > 0; };
            grid.CellValidating += (s, e) =>
            {
                // Only Rate cells are checked here; names are checked in Save. Header cells report
                // a row index of -1.
                if (e.RowIndex < 0 || e.ColumnIndex != grid.Columns["Rate"].Index)
                    return;
                string val = Convert.ToString(e.FormattedValue ?? string.Empty).Trim();
                // A blank rate is accepted at this point; Save reads it as 0.
                if (string.IsNullOrWhiteSpace(val))
                {
                    grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText = string.Empty;
                    return;
                }
                // The handler never sets e.Cancel, so the edit is committed either way and the row
                // error text is the only signal.
                if (!decimal.TryParse(val, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal _))
                    grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText = "Enter a valid percentage.";
                else
                    grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText = string.Empty;
            };
            grid.CellValidated += (s, e) =>
            {
                if (e.RowIndex >= 0)
                    grid.Rows[e.RowIndex].ErrorText = string.Empty;
            };

            btnAdd.Text = "Add Row";
            btnAdd.Size = new Size(105, 40);
            btnAdd.Margin = new Padding(0, 0, 8, 0);
            btnAdd.Click += (s, e) => AddRow();

            btnRemove.Text = "Remove Row";
            btnRemove.Size = new Size(115, 40);
            btnRemove.Margin = new Padding(0);
            // Set once here because SelectionChanged only fires on later changes.
            btnRemove.Enabled = grid.SelectedCells.Count > 0;
            btnRemove.Click += (s, e) => RemoveRow();

            var addRemovePanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0)
            };
            addRemovePanel.Controls.Add(btnAdd);
            addRemovePanel.Controls.Add(btnRemove);

            btnOk.Text = "OK";
            btnOk.Size = new Size(105, 40);
            btnOk.Margin = new Padding(8, 0, 0, 0);
            btnOk.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point);
            // OK has no DialogResult of its own, so the form stays open until Save sets one.
            btnOk.Click += (s, e) => Save();

            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(105, 40);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            // Cancelling leaves Entries untouched, so it is empty unless an earlier OK attempt
            // stopped partway.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += (s, e) => Close();

            var actionsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0)
            };
            // Right-to-left flow puts Cancel, added first, at the far right with OK to its left.
            actionsPanel.Controls.Add(btnCancel);
            actionsPanel.Controls.Add(btnOk);

            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 12, 0, 0)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            row.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            row.Controls.Add(addRemovePanel, 0, 0);
            row.Controls.Add(actionsPanel, 1, 0);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(grid, 0, 1);
            root.Controls.Add(row, 0, 2);
            Controls.Add(root);

            AcceptButton = btnOk;
            CancelButton = btnCancel;
            // Runs once the form is visible, so the Focus calls take effect.
            Shown += (s, e) =>
            {
                if (grid.Rows.Count > 0)
                {
                    grid.CurrentCell = grid.Rows[0].Cells[0];
                    grid.Focus();
                }
                else
                {
                    btnAdd.Focus();
                }
            };
        }

        private void Save()
        {
            // Cleared first so pressing OK again after a rejected attempt does not add rows twice.
            Entries.Clear();
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                var row = grid.Rows[i];
                // Reads the committed cell values; index 0 is Name and 1 is Rate, following the
                // order the columns were added.
                string name = Convert.ToString(row.Cells[0].Value ?? string.Empty).Trim();
                string percent = Convert.ToString(row.Cells[1].Value ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show("Name is required for all rows.", "Seed Defaults");
                    return;
                }
                // Example: "7.5" parses to 7.5 and is stored as 0.075; a blank rate becomes 0 and
                // is stored as 0; unreadable text parses to -1 and is refused.
                decimal p = ParseDecimal(percent);
                if (p < 0m)
                {
                    MessageBox.Show("Rate must be a number, 0 or more.", "Seed Defaults");
                    return;
                }
                Entries.Add(new TaxRateSeedEntry { Name = name, Rate = p / 100m });
            }
            // Reached only with an empty grid, since every row either returns early or adds one
            // entry.
            if (Entries.Count == 0)
            {
                MessageBox.Show("Add at least one tax rate.", "Seed Defaults");
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Uses the same style and culture as the CellValidating check. Blank input yields 0 and
        /// text it cannot read yields -1, so Save refuses it as it does a negative rate.
        /// </summary>
        private decimal ParseDecimal(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return 0m;
            if (!decimal.TryParse(input, NumberStyles.Number, CultureInfo.CurrentCulture, out var value))
                return -1m;
            return value;
        }

        private void AddRow()
        {
            // New rows start with rate "0", so a rate left untouched saves as 0.
            grid.Rows.Add("", "0");
            if (grid.Rows.Count > 0)
            {
                int newRow = grid.Rows.Count - 1;
                grid.CurrentCell = grid.Rows[newRow].Cells[0];
                // Puts the new Name cell straight into edit mode with its text selected.
                grid.BeginEdit(true);
            }
        }

        private void RemoveRow()
        {
            if (grid.SelectedCells.Count == 0)
                return;
            // With single-cell selection, the first selected cell is the only one.
            int row = grid.SelectedCells[0].RowIndex;
            if (row < 0 || row >= grid.Rows.Count)
                return;
            // Removal needs a Yes answer; any other answer leaves the grid unchanged.
            if (MessageBox.Show("Remove selected row?", "Seed Defaults", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            grid.Rows.RemoveAt(row);
        }
    }
}
