/*
 * Edits the minimum stock of every item in one chosen store and writes the values back in one
 * pass. The constructor builds the layout and fills the store list. Items load only when Load is
 * pressed. LoadItems fills the grid with a hidden id, the SKU, the name and an editable minimum.
 * Save reads the grid by column position: it parses each id and minimum, clamps negative minimums
 * to zero, calls DbHelper.UpdateMinStock for each row on one connection, and then reloads the
 * grid. Every DbHelper call opens and disposes its own connection.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal class FrmMinStockBulkEdit : Form
    {
        /// <summary>
        /// Holds the row objects returned by GetStores. LoadItems casts the selection back to
        /// StoreItem to get the store id.
        /// </summary>
        private readonly ComboBox cmbStore = new ComboBox();
        private readonly Button btnLoad = new Button();
        private readonly Button btnSave = new Button();
        private readonly Button btnClose = new Button();
        /// <summary>
        /// Save reads cells 0 and 3 by position, so the column order added below (Id, SKU, Name,
        /// Min) must stay in step with it.
        /// </summary>
        private readonly DataGridView grid = new DataGridView();

        public FrmMinStockBulkEdit()
        {
            Text = "Min Stock Bulk Edit";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(960, 620);
            MinimumSize = new Size(720, 500);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            TableLayoutPanel headerPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 10)
            };
            headerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            headerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            headerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label lblTitle = new Label
            {
                Text = "Minimum Stock Levels",
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 15F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 3)
            };

            Label lblHint = new Label
            {
                Text = "Load a store, edit the Min Stock column, then save all changes.",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = Color.DimGray,
                Margin = new Padding(0)
            };
            headerPanel.Controls.Add(lblTitle, 0, 0);
            headerPanel.Controls.Add(lblHint, 0, 1);

            TableLayoutPanel topCard = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            // The fixed outer columns hold the caption and the Load button; the store list takes
            // the remaining width.
            topCard.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
            topCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            topCard.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            topCard.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label lblStore = new Label
            {
                Text = "Store",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 3, 12, 0)
            };

            cmbStore.Dock = DockStyle.Fill;
            // DropDownList rules out typed text, so the selection is always one of the loaded
            // store rows or nothing.
            cmbStore.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbStore.Margin = new Padding(0, 3, 10, 0);

            btnLoad.Text = "Load";
            btnLoad.Dock = DockStyle.Fill;
            btnLoad.Height = 36;
            btnLoad.Margin = new Padding(0);
            btnLoad.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            btnLoad.Click += (s, e) => LoadItems();

            topCard.Controls.Add(lblStore, 0, 0);
            topCard.Controls.Add(cmbStore, 1, 0);
            topCard.Controls.Add(btnLoad, 2, 0);

            GroupBox filterCard = new GroupBox
            {
                Text = "Store Filter",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 10)
            };
            filterCard.Controls.Add(topCard);

            grid.Dock = DockStyle.Fill;
            grid.Margin = new Padding(0);
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            // Typing goes straight into the cell without an extra click, because editing starts on
            // entry.
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            grid.BackgroundColor = SystemColors.Window;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.EnableHeadersVisualStyles = true;
            // Hidden column that carries each row's database key to Save.
            DataGridViewTextBoxColumn colId = new DataGridViewTextBoxColumn
            {
                HeaderText = "Id",
                Name = "Id",
                ReadOnly = true,
                Visible = false
            };
            DataGridViewTextBoxColumn colSku = new DataGridViewTextBoxColumn
            {
                HeaderText = "SKU",
                Name = "SKU",
                ReadOnly = true,
                Width = 170,
                MinimumWidth = 120,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            DataGridViewTextBoxColumn colName = new DataGridViewTextBoxColumn
            {
                HeaderText = "Name",
                Name = "Name",
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 260,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // Not marked read-only, so this is the only column the user can edit.
            DataGridViewTextBoxColumn colMin = new DataGridViewTextBoxColumn
            {
                HeaderText = "Min Stock",
                Name = "Min",
                Width = 130,
                MinimumWidth = 110,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            colMin.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // This format applies only to numeric cell values. LoadItems stores text that is
            // already formatted, so the user's own typing is shown as entered.
            colMin.DefaultCellStyle.Format = "0.00";

            grid.Columns.Add(colId);
            grid.Columns.Add(colSku);
            grid.Columns.Add(colName);
            grid.Columns.Add(colMin);
            // Marks the Min cell when the typed text does not parse and clears the mark when it does;
            // CellValidated below clears only the row's error text. The event does not set e.Cancel,
            // so the edit is committed anyway, and Save parses the text again.
            grid.CellValidating += (s, e) =>
            {
                // Edits in any column other than Min are not checked.
                if (e.ColumnIndex != grid.Columns["Min"].Index) return;
                decimal val;
                // A null value becomes an empty string, which fails to parse and marks the cell.
                string txt = Convert.ToString(e.FormattedValue ?? string.Empty).Trim();
                // NumberStyles.Number accepts sign, group separators and a decimal point in the
                // current culture. In an en-US culture, "1,250.5" parses as 1250.5.
                if (!decimal.TryParse(txt, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out val))
                    grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText = "Enter a valid minimum stock value.";
                else
                    grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText = string.Empty;
            };
            // Runs after validation of any cell in the row and clears that row's error text. The
            // check skips negative row indexes.
            grid.CellValidated += (s, e) =>
            {
                if (e.RowIndex >= 0) grid.Rows[e.RowIndex].ErrorText = string.Empty;
            };

            btnSave.Text = "Save Changes";
            btnSave.Size = new Size(130, 40);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            btnSave.Click += (s, e) => Save();

            btnClose.Text = "Close";
            btnClose.Size = new Size(110, 40);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => Close();

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            buttonPanel.Controls.Add(btnClose);
            buttonPanel.Controls.Add(btnSave);

            root.Controls.Add(headerPanel, 0, 0);
            root.Controls.Add(filterCard, 0, 1);
            root.Controls.Add(grid, 0, 2);
            root.Controls.Add(buttonPanel, 0, 3);

            Controls.Add(root);
            // Enter triggers Save from any control that does not handle the key itself.
            AcceptButton = btnSave;
            CancelButton = btnClose;
            // Only the stores load at startup; the grid stays empty until Load is pressed.
            LoadStores();
            Shown += (s, e) =>
            {
                // With no stores, focus goes to Close, since the store list would offer nothing to
                // pick.
                if (cmbStore.Items.Count > 0) cmbStore.Focus();
                else btnClose.Focus();
            };
        }

        private void LoadStores()
        {
            // DisplayMember is set before the rows are added, so each entry shows its DisplayName.
            cmbStore.DisplayMember = "DisplayName";
            cmbStore.Items.Clear();
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    var rows = DbHelper.GetStores(conn);
                    foreach (var row in rows) cmbStore.Items.Add(row);
                    // Selecting the first store lets Load work right away. With no stores,
                    // SelectedItem stays null and LoadItems returns with an empty grid.
                    if (cmbStore.Items.Count > 0) cmbStore.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Min Stock");
            }
        }

        private void LoadItems()
        {
            // The grid is cleared before the store is checked, so switching stores or reloading
            // drops unsaved edits without asking.
            grid.Rows.Clear();
            StoreItem store = cmbStore.SelectedItem as StoreItem;
            if (store == null) return;
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    var rows = DbHelper.GetStockItemsByStore(conn, store.Id);
                    foreach (var row in rows)
                    {
                        // The arguments follow the column order. The minimum is stored as text
                        // formatted in the current culture, which Save later parses with the same
                        // culture.
                        grid.Rows.Add(row.Id, row.Sku, row.Name, row.MinStock.ToString("0.00"));
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Min Stock");
            }
        }

        /// <summary>
        /// Every row is written, changed or not, with one update per row and no enclosing
        /// transaction. With three rows where row 2 holds "abc", row 1 is saved, the message names
        /// row 2, row 3 is skipped and the grid is not reloaded.
        /// </summary>
        private void Save()
        {
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    for (int i = 0; i < grid.Rows.Count; i++)
                    {
                        var row = grid.Rows[i];
                        string idText = Convert.ToString(row.Cells[0].Value ?? "").Trim();
                        string minText = Convert.ToString(row.Cells[3].Value ?? "").Trim();
                        long id;
                        // Rows whose id does not parse are skipped without a message.
                        if (!long.TryParse(idText, out id)) continue;
                        decimal min;
                        if (!decimal.TryParse(minText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out min))
                        {
                            MessageBox.Show("Invalid min stock for row " + (i + 1), "Min Stock");
                            return;
                        }
                        // A negative entry such as "-5" is saved as 0.
                        if (min < 0) min = 0;
                        DbHelper.UpdateMinStock(conn, id, min);
                    }
                }
                MessageBox.Show("Min stock updated", "Min Stock");
                // Reloading shows the stored values in the "0.00" form and clears any raw text
                // left by the user.
                LoadItems();
            }
            catch (Exception ex)
            {
                // Updates made before the exception stay in the database, and the grid keeps the
                // user's text.
                MessageBox.Show("Save failed. " + ex.Message, "Min Stock");
            }
        }
    }
}
