/*
 * Shows a resizable window where a store and an optional From and To day are chosen, and Load
 * fetches that store's stock movements into a five-column grid of date, SKU, name, quantity and
 * reason. Each date box is enabled only while its check box is ticked, and only then does its
 * value reach the query. Stores are read from the database during construction. Each row keeps its
 * movement object in its Tag, so a double-click can open a modal history window for the movement's
 * stock item, paired with the store selected in the combo at that moment.
 */
using System;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal class FrmStockMovementsStore : Form
    {
        private readonly ComboBox cmbStore = new ComboBox();
        private readonly DateTimePicker dtFrom = new DateTimePicker();
        private readonly DateTimePicker dtTo = new DateTimePicker();
        private readonly CheckBox chkFrom = new CheckBox();
        private readonly CheckBox chkTo = new CheckBox();
        private readonly Button btnLoad = new Button();
        private readonly ListView lvItems = new ListView();
        private readonly Button btnClose = new Button();

        public FrmStockMovementsStore()
        {
            Text = "Stock Movements";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(900, 520);
            MinimumSize = new System.Drawing.Size(700, 440);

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

            // A wrapping flow panel keeps the store, the date filters and Load on one line when
            // there is room and moves them to a second line on narrow widths.
            var filter = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0, 0, 0, 10)
            };

            filter.Controls.Add(new Label
            {
                Text = "Store",
                AutoSize = true,
                Margin = new Padding(0, 7, 8, 0)
            });
            cmbStore.Width = 240;
            cmbStore.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbStore.Margin = new Padding(0, 2, 18, 0);
            filter.Controls.Add(cmbStore);

            chkFrom.Text = "From";
            chkFrom.AutoSize = true;
            chkFrom.Checked = false;
            chkFrom.Margin = new Padding(0, 6, 6, 0);
            filter.Controls.Add(chkFrom);
            dtFrom.Width = 130;
            dtFrom.Format = DateTimePickerFormat.Custom;
            dtFrom.CustomFormat = "yyyy-MM-dd";
            dtFrom.Enabled = false;
            dtFrom.Margin = new Padding(0, 2, 18, 0);
            // The picker follows its check box, so the value is only editable while the bound will
            // be applied; chkTo below works the same way.
            chkFrom.CheckedChanged += (s, e) => dtFrom.Enabled = chkFrom.Checked;
            filter.Controls.Add(dtFrom);

            chkTo.Text = "To";
            chkTo.AutoSize = true;
            chkTo.Checked = false;
            chkTo.Margin = new Padding(0, 6, 6, 0);
            filter.Controls.Add(chkTo);
            dtTo.Width = 130;
            dtTo.Format = DateTimePickerFormat.Custom;
            dtTo.CustomFormat = "yyyy-MM-dd";
            dtTo.Enabled = false;
            dtTo.Margin = new Padding(0, 2, 18, 0);
            chkTo.CheckedChanged += (s, e) => dtTo.Enabled = chkTo.Checked;
            filter.Controls.Add(dtTo);

            btnLoad.Text = "Load";
            btnLoad.Size = new System.Drawing.Size(90, 32);
            btnLoad.Margin = new Padding(0);
            // Each click clears the list and refetches it with the current store and date
            // settings; there is no accept button, so Enter does not trigger it.
            btnLoad.Click += (s, e) => LoadItems();
            filter.Controls.Add(btnLoad);

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.Columns.Add("Date", 150);
            lvItems.Columns.Add("SKU", 120);
            lvItems.Columns.Add("Name", 320);
            lvItems.Columns.Add("Qty", 90, HorizontalAlignment.Right);
            lvItems.Columns.Add("Reason", 160);
            // MultiSelect is left at its default, so several rows can be selected and a
            // double-click opens the history of the first selected one only.
            lvItems.DoubleClick += (s, e) => ShowItemHistory();
            Action sizeColumns = () =>
            {
                if (lvItems.Columns.Count < 5) return;
                // Room for a vertical scroll bar is always reserved so that the last column stays
                // visible once rows overflow.
                int total = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                if (total <= 0) return;
                int dateW = total < 760 ? 135 : 150;
                int skuW = total < 760 ? 100 : 120;
                int qtyW = total < 760 ? 75 : 90;
                int reasonW = total < 760 ? 120 : 160;
                // At a total of 700 the narrow set takes 430 and Name gets 270; at 900 the wide
                // set takes 520 and Name gets 380; below 610 Name stays at 180 and the list
                // scrolls sideways.
                int nameW = Math.Max(180, total - dateW - skuW - qtyW - reasonW);
                lvItems.Columns[0].Width = dateW;
                lvItems.Columns[1].Width = skuW;
                lvItems.Columns[2].Width = nameW;
                lvItems.Columns[3].Width = qtyW;
                lvItems.Columns[4].Width = reasonW;
            };
            // Also called once in the constructor so the widths are set before the first resize.
            lvItems.Resize += (s, e) => sizeColumns();

            btnClose.Text = "Close";
            btnClose.Size = new System.Drawing.Size(100, 36);
            btnClose.Margin = new Padding(0);
            // The DialogResult closes a modal form and Escape maps to this button through
            // CancelButton; the Click handler also closes a modeless one.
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

            root.Controls.Add(filter, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);

            CancelButton = btnClose;
            sizeColumns();
            // Stores are read during construction, so a database error shows its message box
            // before the form appears.
            LoadStores();
        }

        private void LoadStores()
        {
            // DisplayMember is set before items are added so each entry shows its DisplayName;
            // clearing first prevents duplicates if this is called again.
            cmbStore.DisplayMember = "DisplayName";
            cmbStore.Items.Clear();
            try
            {
                using (var conn = DbHelper.Open())
                {
                    foreach (var item in DbHelper.GetStores(conn))
                        cmbStore.Items.Add(item);
                    // Selecting the first store lets Load work immediately; with no stores
                    // SelectedItem stays null and LoadItems returns early.
                    if (cmbStore.Items.Count > 0)
                        cmbStore.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported and swallowed, and stores added before it stay in the
                // combo.
                MessageBox.Show("Load failed. " + ex.Message, "Stock Movements");
            }
        }

        private void LoadItems()
        {
            // Clearing comes first, so an empty selection or a failed query leaves an empty list
            // instead of the previous results.
            lvItems.Items.Clear();
            var store = cmbStore.SelectedItem as StoreItem;
            if (store == null) return;

            // Time of day is dropped, so the lower bound is midnight at the start of the picked
            // day; an unticked box passes null.
            DateTime? from = chkFrom.Checked ? dtFrom.Value.Date : (DateTime?)null;
            // The upper bound is the last whole second of the picked day: picking a day gives its
            // date plus 23:59:59, so movements made late that day are kept.
            DateTime? to = chkTo.Checked ? dtTo.Value.Date.AddDays(1).AddSeconds(-1) : (DateTime?)null;

            try
            {
                using (var conn = DbHelper.Open())
                {
                    var items = DbHelper.GetStockMovements(conn, store.Id, from, to);
                    foreach (var it in items)
                    {
                        // Dates are shown to the minute, so seconds in the stored time do not
                        // appear in the list.
                        var lvi = new ListViewItem(it.Date.ToString("yyyy-MM-dd HH:mm"));
                        lvi.SubItems.Add(it.Sku);
                        lvi.SubItems.Add(it.Name);
                        // Quantities always show two decimals, for example 5 as "5.00".
                        lvi.SubItems.Add(it.Qty.ToString("0.00"));
                        lvi.SubItems.Add(it.Reason);
                        // The Tag holds the full movement row so ShowItemHistory can read its
                        // StockItemId, which is not displayed.
                        lvi.Tag = it;
                        lvItems.Items.Add(lvi);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Stock Movements");
            }
        }

        private void ShowItemHistory()
        {
            if (lvItems.SelectedItems.Count == 0) return;
            // The as-cast yields null for any other Tag; a null row or a non-positive StockItemId
            // opens nothing.
            var item = lvItems.SelectedItems[0].Tag as StockMovementRow;
            if (item == null || item.StockItemId <= 0) return;

            // The store is read from the combo at double-click time, not from when the list was
            // loaded; with no selection both store values are null.
            var store = cmbStore.SelectedItem as StoreItem;
            long? storeId = store == null ? (long?)null : store.Id;
            string storeName = store == null ? null : store.DisplayName;

            // The history window is modal, owned by this form, and disposed when it closes.
            using (var frm = new FrmStockItemHistory(item.StockItemId, item.Sku, item.Name, storeId, storeName))
                frm.ShowDialog(this);
        }
    }
}
