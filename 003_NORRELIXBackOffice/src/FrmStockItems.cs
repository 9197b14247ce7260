/*
 * Lists stock items in a grid and opens a modal editor to add a new item or change the selected
 * one. FrmStockItems loads every item through one connection when it is built and again on Refresh
 * or after a successful save. It keeps each StockItem in its row's Tag, so Edit can hand that
 * object to the editor. FrmStockItemEdit runs in add mode when no item is passed and in edit mode
 * otherwise. It validates the fields, then inserts or updates and closes with OK, which is the
 * only result that makes the list reload.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal class FrmStockItems : Form
    {
        private readonly ListView lvItems = new ListView();
        private readonly Button btnAdd = new Button();
        private readonly Button btnEdit = new Button();
        private readonly Button btnRefresh = new Button();

        public FrmStockItems()
        {
            Text = "Stock Items";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(900, 520);
            MinimumSize = new System.Drawing.Size(700, 430);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            lvItems.Columns.Add("SKU", 120);
            lvItems.Columns.Add("Name", 260);
            lvItems.Columns.Add("Cost", 85, HorizontalAlignment.Right);
            lvItems.Columns.Add("On Hand", 90, HorizontalAlignment.Right);
            lvItems.Columns.Add("Min", 75, HorizontalAlignment.Right);
            lvItems.Columns.Add("Unit", 80);
            lvItems.Columns.Add("Track", 65, HorizontalAlignment.Center);
            lvItems.Columns.Add("Active", 65, HorizontalAlignment.Center);
            // Recomputes column widths from the grid's current client width; the Name column
            // absorbs whatever the seven fixed columns leave.
            Action sizeColumns = () =>
            {
                // Skips sizing until all eight columns exist.
                if (lvItems.Columns.Count < 8) return;
                var totalWidth = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                if (totalWidth <= 0) return;
                var skuWidth = totalWidth < 760 ? 100 : 120;
                var costWidth = totalWidth < 760 ? 75 : 85;
                var onHandWidth = totalWidth < 760 ? 78 : 90;
                var minWidth = totalWidth < 760 ? 65 : 75;
                var unitWidth = totalWidth < 760 ? 70 : 80;
                var trackWidth = 60;
                var activeWidth = 60;
                // Name never drops below 170. With 879 usable pixels the fixed columns take
                // 120+85+90+75+80+60+60 = 570, leaving 309. At 700 they take 508, leaving 192. At
                // 650 the remainder of 142 is raised to 170.
                var nameWidth = Math.Max(170, totalWidth - skuWidth - costWidth - onHandWidth - minWidth - unitWidth - trackWidth - activeWidth);
                lvItems.Columns[0].Width = skuWidth;
                lvItems.Columns[1].Width = nameWidth;
                lvItems.Columns[2].Width = costWidth;
                lvItems.Columns[3].Width = onHandWidth;
                lvItems.Columns[4].Width = minWidth;
                lvItems.Columns[5].Width = unitWidth;
                lvItems.Columns[6].Width = trackWidth;
                lvItems.Columns[7].Width = activeWidth;
            };
            // Sizing runs on each grid resize and once after the layout is attached, so the first
            // display already fits.
            lvItems.Resize += delegate { sizeColumns(); };

            btnAdd.Text = "Add";
            btnAdd.Size = new System.Drawing.Size(100, 36);
            btnAdd.Margin = new Padding(8, 0, 0, 0);
            btnAdd.Click += delegate { AddItem(); };

            btnEdit.Text = "Edit";
            btnEdit.Size = new System.Drawing.Size(100, 36);
            btnEdit.Margin = new Padding(8, 0, 0, 0);
            btnEdit.Click += delegate { EditItem(); };

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new System.Drawing.Size(100, 36);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Click += delegate { LoadItems(); };

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            // With right-to-left flow the first control added sits at the far right, so the
            // buttons read Add, Edit, Refresh from left to right.
            actions.Controls.Add(btnRefresh);
            actions.Controls.Add(btnEdit);
            actions.Controls.Add(btnAdd);

            root.Controls.Add(lvItems, 0, 0);
            root.Controls.Add(actions, 0, 1);
            Controls.Add(root);
            sizeColumns();

            // Items are loaded in the constructor, so a failure shows its message before the
            // window appears.
            LoadItems();
        }

        private void LoadItems()
        {
            // The grid is cleared before the try, so a failed load leaves it empty rather than
            // showing stale rows.
            lvItems.Items.Clear();
            try
            {
                using (var conn = DbHelper.Open())
                {
                    var items = DbHelper.GetStockItems(conn);
                    foreach (var item in items)
                    {
                        var row = new ListViewItem(item.Sku);
                        row.SubItems.Add(item.Name);
                        row.SubItems.Add(item.CostPrice.ToString("0.00"));
                        // The On Hand column uses the item's display text, while the low-stock
                        // test below compares the numeric OnHand.
                        row.SubItems.Add(item.OnHandDisplay);
                        row.SubItems.Add(item.MinStock.ToString("0.00"));
                        row.SubItems.Add(item.Unit);
                        row.SubItems.Add(item.TrackStock == 1 ? "Yes" : "No");
                        row.SubItems.Add(item.Active == 1 ? "Yes" : "No");
                        // Highlights only tracked items that have a minimum above zero and are at
                        // or below it. For example, minimum 5 with 5 on hand turns orange, while
                        // minimum 0 never does.
                        if (item.TrackStock == 1 && item.MinStock > 0m && item.OnHand <= item.MinStock)
                        {
                            row.ForeColor = System.Drawing.Color.DarkOrange;
                        }
                        // The row keeps the loaded StockItem so EditItem can pass it to the editor
                        // without another query.
                        row.Tag = item;
                        lvItems.Items.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Stock Items");
            }
        }

        /// <summary>
        /// Reloads the list only when the dialog returns OK, meaning a save succeeded; Cancel or
        /// closing the window leaves the grid as it was.
        /// </summary>
        private void AddItem()
        {
            using (var dialog = new FrmStockItemEdit())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    LoadItems();
                }
            }
        }

        private void EditItem()
        {
            // Does nothing when no row is selected or the row's Tag holds no StockItem.
            if (lvItems.SelectedItems.Count == 0) return;
            var selected = lvItems.SelectedItems[0].Tag as StockItem;
            if (selected == null) return;
            using (var dialog = new FrmStockItemEdit(selected))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    LoadItems();
                }
            }
        }
    }

    internal class FrmStockItemEdit : Form
    {
        /// <summary>
        /// Null means the form adds a new item; otherwise it edits this item and uses its Id for
        /// the update.
        /// </summary>
        private readonly StockItem _item;
        private readonly TextBox txtSku = new TextBox();
        private readonly TextBox txtName = new TextBox();
        private readonly TextBox txtCost = new TextBox();
        private readonly TextBox txtUnit = new TextBox();
        private readonly TextBox txtMin = new TextBox();
        private readonly CheckBox chkTrack = new CheckBox();
        private readonly CheckBox chkActive = new CheckBox();
        private readonly Button btnSave = new Button();
        private readonly Button btnCancel = new Button();

        public FrmStockItemEdit(StockItem item = null)
        {
            _item = item;
            Text = item == null ? "Add Stock Item" : "Edit Stock Item";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(500, 430);
            MinimumSize = new System.Drawing.Size(430, 380);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(16),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var fields = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 7,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            // The label column is a fixed 120 pixels and the input column takes the rest of the
            // width.
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (var i = 0; i < 7; i++)
            {
                fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            Action<TextBox> styleTextBox = textBox =>
            {
                textBox.Dock = DockStyle.Fill;
                textBox.Font = new System.Drawing.Font("Segoe UI", 9.5F);
                textBox.Margin = new Padding(0, 3, 0, 9);
            };

            styleTextBox(txtSku);
            styleTextBox(txtName);
            styleTextBox(txtCost);
            styleTextBox(txtUnit);
            styleTextBox(txtMin);
            txtCost.TextAlign = HorizontalAlignment.Right;
            txtMin.TextAlign = HorizontalAlignment.Right;
            // New items default to the unit "each"; in edit mode LoadItem replaces it with the
            // stored unit.
            txtUnit.Text = "each";
            chkTrack.Text = "Track Stock";
            chkTrack.AutoSize = true;
            chkTrack.Margin = new Padding(0, 6, 0, 9);
            chkActive.Text = "Active";
            chkActive.AutoSize = true;
            chkActive.Margin = new Padding(0, 6, 0, 9);

            // Puts a caption label in column 0 and the given control in column 1 of the given row.
            Action<int, string, Control> addField = (row, labelText, control) =>
            {
                var label = new Label
                {
                    Text = labelText,
                    Dock = DockStyle.Fill,
                    AutoSize = false,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    Margin = new Padding(0, 3, 12, 9)
                };
                fields.Controls.Add(label, 0, row);
                fields.Controls.Add(control, 1, row);
            };

            addField(0, "SKU", txtSku);
            addField(1, "Name", txtName);
            addField(2, "Cost", txtCost);
            addField(3, "Unit", txtUnit);
            addField(4, "Min Stock", txtMin);
            addField(5, "Tracking", chkTrack);
            addField(6, "Status", chkActive);

            var fieldsGroup = new GroupBox
            {
                Text = "Stock Item Details",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };
            fieldsGroup.Controls.Add(fields);

            btnSave.Text = "Save";
            btnSave.Size = new System.Drawing.Size(100, 36);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            btnSave.Click += delegate { Save(); };

            btnCancel.Text = "Cancel";
            btnCancel.Size = new System.Drawing.Size(100, 36);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            // With CancelButton set below, Escape closes the dialog with Cancel, so the list does
            // not reload.
            btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancel.Click += delegate { Close(); };

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 12, 0, 0)
            };
            actions.Controls.Add(btnCancel);
            actions.Controls.Add(btnSave);

            root.Controls.Add(fieldsGroup, 0, 0);
            root.Controls.Add(actions, 0, 1);
            Controls.Add(root);
            // Enter runs Save through the Save button.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
            // Fields are filled only after every control exists; in add mode LoadItem leaves the
            // defaults unchanged.
            LoadItem();

            // New items start in SKU; existing items start in Name, because SKU is locked in edit
            // mode.
            Shown += delegate
            {
                if (_item == null)
                {
                    txtSku.Focus();
                    txtSku.SelectAll();
                }
                else
                {
                    txtName.Focus();
                    txtName.SelectAll();
                }
            };
        }

        private void AddLabel(Control parent, string text, int x, int y)
        {
            var label = new Label { Text = text, AutoSize = true };
            label.Location = new System.Drawing.Point(x, y);
            parent.Controls.Add(label);
        }

        private void LoadItem()
        {
            if (_item == null) return;
            txtSku.Text = _item.Sku;
            // SKU cannot be changed after creation; the update call below is given the Id, not the
            // SKU.
            txtSku.Enabled = false;
            txtName.Text = _item.Name;
            txtCost.Text = _item.CostPrice.ToString("0.00");
            txtUnit.Text = _item.Unit;
            txtMin.Text = _item.MinStock.ToString("0.00");
            chkTrack.Checked = _item.TrackStock == 1;
            chkActive.Checked = _item.Active == 1;
        }

        private void Save()
        {
            // Text fields are trimmed before checks, so a SKU of only spaces counts as empty.
            var sku = (txtSku.Text ?? string.Empty).Trim();
            var name = (txtName.Text ?? string.Empty).Trim();
            var unit = (txtUnit.Text ?? string.Empty).Trim();
            var cost = ParseDecimal(txtCost.Text);
            var min = ParseDecimal(txtMin.Text);

            // Checks run in order and stop at the first failure, keeping the dialog open with the
            // user's input. Cost and minimum only need to be zero or more.
            if (string.IsNullOrWhiteSpace(sku))
            {
                MessageBox.Show("SKU is required", "Stock");
                return;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Name is required", "Stock");
                return;
            }
            if (cost < 0m)
            {
                MessageBox.Show("Cost must be a number, 0 or more", "Stock");
                return;
            }
            if (min < 0m)
            {
                MessageBox.Show("Min stock must be a number, 0 or more", "Stock");
                return;
            }
            // A blank unit is saved as "each" rather than rejected.
            if (string.IsNullOrWhiteSpace(unit))
            {
                unit = "each";
            }

            try
            {
                using (var conn = DbHelper.Open())
                {
                    // Add mode inserts with the entered SKU; edit mode updates by the existing
                    // item's Id.
                    if (_item == null)
                    {
                        DbHelper.InsertStockItem(conn, sku, name, cost, unit, chkTrack.Checked, chkActive.Checked, min);
                    }
                    else
                    {
                        DbHelper.UpdateStockItem(conn, _item.Id, name, cost, unit, chkTrack.Checked, chkActive.Checked, min);
                    }
                }
                // Setting DialogResult to OK is what makes the caller reload its grid.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed. " + ex.Message, "Stock");
            }
        }

        /// <summary>
        /// Blank or whitespace-only input returns 0, so an empty Cost or Min Stock is saved as 0.
        /// </summary>
        private decimal ParseDecimal(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return 0m;
            decimal value;
            // Parses with the current culture and NumberStyles.Number, which accepts a sign, a
            // decimal point and group separators; under en-US, "1,234.50" gives 1234.50. If
            // parsing fails, -1 is returned, so Save rejects text like "abc" as it does a
            // negative value.
            if (!decimal.TryParse(input, NumberStyles.Number, CultureInfo.CurrentCulture, out value)) return -1m;
            return value;
        }
    }
}
