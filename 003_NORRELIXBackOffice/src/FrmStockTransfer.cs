/*
 * Moves stock between two stores: staff pick a source and a destination store, then enter SKU and
 * quantity pairs that build up in an in-memory list, and the whole list goes to the database in
 * one call when Transfer is pressed. The _items list holds the pending lines, and the list view is
 * rebuilt from it after every add, remove or save, so row positions always match list indexes.
 * Each item's name is looked up against the source store when its line is added. Store lists load
 * once in the constructor, and every database step opens and disposes its own connection.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal class FrmStockTransfer : Form
    {
        private readonly ComboBox cmbFrom = new ComboBox();
        private readonly ComboBox cmbTo = new ComboBox();
        private readonly TextBox txtSku = new TextBox();
        private readonly TextBox txtQty = new TextBox();
        private readonly Button btnAdd = new Button();
        private readonly Button btnRemove = new Button();
        private readonly Button btnSave = new Button();
        private readonly Button btnClose = new Button();
        private readonly ListView lvItems = new ListView();

        /// <summary>
        /// Pending transfer lines in the order they were added. Lines for the same SKU are kept
        /// separate, not merged, and RemoveItem relies on this order matching the list view rows.
        /// </summary>
        private readonly List<TransferItem> _items = new List<TransferItem>();

        public FrmStockTransfer()
        {
            Text = "Stock Transfer";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(860, 540);
            MinimumSize = new System.Drawing.Size(700, 460);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var topPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 10)
            };
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            topPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            topPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var storesRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0, 0, 0, 8)
            };
            storesRow.Controls.Add(new Label { Text = "From Store", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            cmbFrom.Width = 240;
            cmbFrom.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFrom.Margin = new Padding(0, 2, 18, 0);
            storesRow.Controls.Add(cmbFrom);
            storesRow.Controls.Add(new Label { Text = "To Store", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            cmbTo.Width = 240;
            cmbTo.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTo.Margin = new Padding(0, 2, 0, 0);
            storesRow.Controls.Add(cmbTo);

            var addRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0)
            };
            addRow.Controls.Add(new Label { Text = "SKU", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            txtSku.Width = 200;
            txtSku.Font = new System.Drawing.Font("Segoe UI", 9.5f);
            txtSku.Margin = new Padding(0, 2, 18, 0);
            addRow.Controls.Add(txtSku);
            addRow.Controls.Add(new Label { Text = "Qty", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            txtQty.Width = 100;
            txtQty.Font = new System.Drawing.Font("Segoe UI", 9.5f);
            txtQty.TextAlign = HorizontalAlignment.Right;
            txtQty.Margin = new Padding(0, 2, 12, 0);
            addRow.Controls.Add(txtQty);
            btnAdd.Text = "Add";
            btnAdd.Size = new System.Drawing.Size(90, 32);
            btnAdd.Margin = new Padding(0, 0, 8, 0);
            btnAdd.Click += (s, e) => AddItem();
            addRow.Controls.Add(btnAdd);
            btnRemove.Text = "Remove";
            btnRemove.Size = new System.Drawing.Size(100, 32);
            btnRemove.Margin = new Padding(0);
            btnRemove.Click += (s, e) => RemoveItem();
            addRow.Controls.Add(btnRemove);

            topPanel.Controls.Add(storesRow, 0, 0);
            topPanel.Controls.Add(addRow, 0, 1);

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            lvItems.Columns.Add("SKU", 150);
            lvItems.Columns.Add("Name", 430);
            lvItems.Columns.Add("Qty", 100, HorizontalAlignment.Right);
            // Splits the list view width among the three columns, shrinking SKU and Qty when space
            // is tight and giving Name the rest but never less than 220 pixels. Example with a
            // 17-pixel scroll bar: a 720-pixel client width gives a total of 699, so Qty gets 85,
            // SKU 120 and Name 494; a 900-pixel width gives a total of 879 and widths of 100, 150
            // and 629.
            Action sizeColumns = () =>
            {
                if (lvItems.Columns.Count < 3) return;
                int total = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // A zero or negative total means the control has no usable width yet, so the
                // current widths are left alone.
                if (total <= 0) return;
                int qtyW = total < 700 ? 85 : 100;
                int skuW = total < 700 ? 120 : 150;
                // On a narrow window the 220 floor can make the three widths add up to more than
                // the total, and the list then needs horizontal scrolling.
                int nameW = Math.Max(220, total - skuW - qtyW);
                lvItems.Columns[0].Width = skuW;
                lvItems.Columns[1].Width = nameW;
                lvItems.Columns[2].Width = qtyW;
            };
            lvItems.Resize += (s, e) => sizeColumns();

            btnSave.Text = "Transfer";
            btnSave.Size = new System.Drawing.Size(110, 36);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
            btnSave.Click += (s, e) => Save();

            btnClose.Text = "Close";
            btnClose.Size = new System.Drawing.Size(100, 36);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => Close();

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            footer.Controls.Add(btnClose);
            footer.Controls.Add(btnSave);

            root.Controls.Add(topPanel, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);

            // Enter adds the current SKU and quantity line rather than running the transfer, so
            // keyboard entry can finish each line with Enter while Transfer must be clicked.
            AcceptButton = btnAdd;
            CancelButton = btnClose;
            // Applies the column layout immediately instead of waiting for the first Resize event.
            sizeColumns();

            // Runs inside the constructor, so a database error shows its message before the form
            // appears and leaves both store lists empty.
            LoadStores();
        }

        private void AddLabel(Control parent, string text, int x, int y)
        {
            var l = new Label { Text = text, AutoSize = true };
            l.Location = new System.Drawing.Point(x, y);
            parent.Controls.Add(l);
        }

        /// <summary>
        /// Fills both combo boxes with the same StoreItem objects from one query, so source and
        /// destination both start on the first store until one of them is changed. DisplayMember is
        /// set first so the boxes show DisplayName. On failure both lists stay cleared and nothing
        /// is selected.
        /// </summary>
        private void LoadStores()
        {
            cmbFrom.DisplayMember = nameof(StoreItem.DisplayName);
            cmbTo.DisplayMember = nameof(StoreItem.DisplayName);
            cmbFrom.Items.Clear();
            cmbTo.Items.Clear();
            try
            {
                using (var con = DbHelper.Open())
                {
                    foreach (var s in DbHelper.GetStores(con))
                    {
                        cmbFrom.Items.Add(s);
                        cmbTo.Items.Add(s);
                    }
                    if (cmbFrom.Items.Count > 0) cmbFrom.SelectedIndex = 0;
                    if (cmbTo.Items.Count > 0) cmbTo.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Stock Transfer");
            }
        }

        private void AddItem()
        {
            // Trimming keeps spaces around a typed or pasted code out of the SKU.
            var sku = (txtSku.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(sku))
            {
                MessageBox.Show("SKU is required", "Stock Transfer");
                return;
            }

            // The quantity is parsed with the current culture, so separators follow the user's
            // regional settings; for example "1,250.5" gives 1250.5 under an English (US) culture.
            // Zero and negative values are rejected, so every line moves a positive amount.
            if (!decimal.TryParse((txtQty.Text ?? "").Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var qty) || qty <= 0)
            {
                MessageBox.Show("Enter a valid quantity", "Stock Transfer");
                return;
            }

            // The name lookup queries the database once per added line. An unknown SKU is still
            // added and shows "(Not found)" as its name.
            var name = ResolveStockName(sku);
            _items.Add(new TransferItem { Sku = sku, Name = name, Qty = qty });
            RefreshItems();
            // Both boxes are cleared and SKU is refocused only after a successful add, so invalid
            // input stays in place to be corrected.
            txtSku.Text = "";
            txtQty.Text = "";
            txtSku.Focus();
        }

        /// <summary>
        /// Removes the single selected row. This works because RefreshItems builds rows in _items
        /// order, so the row index is also the list index. Nothing happens when no row is selected.
        /// </summary>
        private void RemoveItem()
        {
            if (lvItems.SelectedItems.Count == 0) return;
            int index = lvItems.SelectedItems[0].Index;
            if (index < 0 || index >= _items.Count) return;
            _items.RemoveAt(index);
            RefreshItems();
        }

        /// <summary>
        /// Rebuilds the whole view from _items instead of patching rows, which keeps row indexes
        /// aligned with the list after any removal. Quantities are shown with two decimals, so 2.5
        /// appears as 2.50, while the stored decimal is not changed.
        /// </summary>
        private void RefreshItems()
        {
            lvItems.Items.Clear();
            foreach (var it in _items)
            {
                var li = new ListViewItem(it.Sku);
                li.SubItems.Add(it.Name ?? "");
                li.SubItems.Add(it.Qty.ToString("0.00"));
                lvItems.Items.Add(li);
            }
        }

        /// <summary>
        /// Finds a display name for a SKU in the currently selected source store. The DbHelper
        /// resolver is tried first, and its derived name takes priority over the matched item's own
        /// name. If the resolver finds nothing, plu_items is queried by store and code. No selected
        /// source store, no match, or any exception all end in "(Not found)".
        /// </summary>
        private string ResolveStockName(string sku)
        {
            try
            {
                using (var con = DbHelper.Open())
                {
                    var fromStore = cmbFrom.SelectedItem as StoreItem;
                    if (fromStore != null && DbHelper.TryResolveStockByCode(con, fromStore.Id, sku, out var si, out var derivedName))
                        return !string.IsNullOrWhiteSpace(derivedName) ? derivedName : (si?.Name ?? "");
                    if (fromStore != null)
                    {
                        using (var cmd = new MySqlCommand("SELECT name FROM plu_items WHERE store_id=@sid AND plu_code=@code LIMIT 1;", con))
                        {
                            cmd.Parameters.AddWithValue("@sid", fromStore.Id);
                            cmd.Parameters.AddWithValue("@code", sku);
                            // ExecuteScalar gives null when there is no row and DBNull for a NULL
                            // column; the as-cast turns both into null, which the next check
                            // treats as no name.
                            var name = cmd.ExecuteScalar() as string;
                            if (!string.IsNullOrWhiteSpace(name)) return name;
                        }
                    }
                }
            }
            catch { }
            return "(Not found)";
        }

        /// <summary>
        /// Sends the whole pending list to DbHelper.TransferStock in a single call for the two
        /// chosen stores. The list is cleared only when that call returns without throwing. After
        /// an exception the lines stay in place, so the user can try again.
        /// </summary>
        private void Save()
        {
            var from = cmbFrom.SelectedItem as StoreItem;
            var to = cmbTo.SelectedItem as StoreItem;
            if (from == null || to == null)
            {
                MessageBox.Show("Select both stores", "Stock Transfer");
                return;
            }

            try
            {
                using (var con = DbHelper.Open())
                {
                    // The connection is disposed before the success message, so it is not held
                    // open while the dialog waits.
                    DbHelper.TransferStock(con, from.Id, to.Id, _items);
                }
                MessageBox.Show("Transfer completed", "Stock Transfer");
                _items.Clear();
                RefreshItems();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Transfer failed. " + ex.Message, "Stock Transfer");
            }
        }
    }
}
