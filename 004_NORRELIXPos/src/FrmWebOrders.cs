/*
 * Shows a resizable two-pane window that lists a store's current web orders and hands one of them
 * back to the caller for payment. When the window is first shown, it sizes the split and runs
 * LoadOrders. LoadOrders archives finished and earlier-day orders, then fills the left list with
 * today's orders and keeps each row's data in the item's Tag. Selecting a row reads that order's
 * lines into the right list. Load for Payment or a double-click reads the lines again with price
 * and tax data, marks the order in_pos, stores it in SelectedOrder and closes with
 * DialogResult.OK. All these paths share the _loadingOrders flag, so none of them acts while the
 * order list is being rebuilt.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    internal class FrmWebOrders : Form
    {
        /// <summary>
        /// These are the width targets for the items pane. PreferredRightPaneWidth is also the
        /// floor for the usable order-list width in SizeOrderColumns, so changing it affects both.
        /// </summary>
        private const int PreferredRightPaneWidth = 300;
        private const int MinimumRightPaneWidth = 240;
        private const int MinimumLeftPaneWidth = 480;

        /// <summary>
        /// Null until LoadSelectedOrder succeeds, which sets it just before the form closes with
        /// DialogResult.OK, so callers should read it only after that result.
        /// </summary>
        public WebOrder SelectedOrder { get; private set; }

        private readonly SplitContainer split;
        private readonly ListView lvOrders;
        private readonly ListView lvItems;
        private readonly Label lblItems;
        private readonly Button btnRefresh;
        private readonly Button btnLoad;

        /// <summary>
        /// True from the start of LoadOrders until its finally block; the selection handler, the
        /// item loader and LoadSelectedOrder all check it and do nothing while it is set.
        /// </summary>
        private bool _loadingOrders;
        /// <summary>
        /// Re-entry guard for LoadItemsForSelected, held while its query runs.
        /// </summary>
        private bool _loadingItems;

        public FrmWebOrders()
        {
            Text = "Web Orders Ready for Payment";
            ClientSize = new Size(980, 620);
            MinimumSize = new Size(820, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Font;

            split = new SplitContainer();
            lvOrders = new ListView();
            lvItems = new ListView();
            lblItems = new Label();
            btnRefresh = new Button();
            btnLoad = new Button();

            BuildLayout();
            WireEvents();

            // Splitting and loading wait until Shown, when the split container has its real width;
            // ApplySplitLayout returns early on a zero width.
            Shown += FrmWebOrders_Shown;
        }

        /// <summary>
        /// Snapshot of one web_orders row, stored in the ListViewItem's Tag and read back by the
        /// item loader and LoadSelectedOrder; database nulls are already replaced by empty strings,
        /// zeros or DateTime.MinValue.
        /// </summary>
        private sealed class WebOrderRow
        {
            public long Id { get; set; }
            public string OrderNo { get; set; }
            public long SimpleOrderNo { get; set; }
            public long DailyOrderStubNo { get; set; }
            public DateTime DailyOrderStubDate { get; set; }
            public string CustomerName { get; set; }
            public string CustomerPhone { get; set; }
            public string Status { get; set; }
            public DateTime CreatedAt { get; set; }
            public decimal Total { get; set; }
        }

        private void BuildLayout()
        {
            // Layout is suspended while controls are added, and ResumeLayout(false) does not force
            // an immediate pass, so the first real layout comes later.
            SuspendLayout();

            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Vertical;
            // With Panel2 fixed, resizing the form changes only the orders pane until
            // ApplySplitLayout recomputes the split.
            split.FixedPanel = FixedPanel.Panel2;
            split.IsSplitterFixed = false;
            split.SplitterWidth = 5;
            split.Margin = Padding.Empty;

            ConfigureOrdersList();
            ConfigureItemsList();

            var leftPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };
            leftPanel.Controls.Add(lvOrders);

            var rightPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };

            lblItems.Text = "Items";
            lblItems.Dock = DockStyle.Top;
            lblItems.Height = 28;
            lblItems.Padding = new Padding(2, 0, 0, 0);
            lblItems.TextAlign = ContentAlignment.MiddleLeft;
            lblItems.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            lblItems.AutoEllipsis = true;

            var buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 8, 0, 0),
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty
            };

            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            buttons.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            buttons.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));

            btnRefresh.Text = "Refresh";
            btnRefresh.Dock = DockStyle.Fill;
            btnRefresh.Margin = new Padding(0, 0, 0, 6);

            btnLoad.Text = "Load for Payment";
            btnLoad.Dock = DockStyle.Fill;
            btnLoad.Margin = Padding.Empty;
            // Stays disabled until an order row is selected and no order load is running.
            btnLoad.Enabled = false;
            btnLoad.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            buttons.Controls.Add(btnRefresh, 0, 0);
            buttons.Controls.Add(btnLoad, 0, 1);

            // WinForms docks the most recently added control first, so the label (Top) and the
            // buttons (Bottom) claim their edges before lvItems fills what remains; another order
            // would let the list cover them.
            rightPanel.Controls.Add(lvItems);
            rightPanel.Controls.Add(buttons);
            rightPanel.Controls.Add(lblItems);

            split.Panel1.Controls.Add(leftPanel);
            split.Panel2.Controls.Add(rightPanel);

            Controls.Add(split);

            ResumeLayout(false);
        }

        private void ConfigureOrdersList()
        {
            lvOrders.Dock = DockStyle.Fill;
            lvOrders.View = View.Details;
            lvOrders.FullRowSelect = true;
            lvOrders.GridLines = true;
            lvOrders.HideSelection = false;
            lvOrders.MultiSelect = false;
            lvOrders.UseCompatibleStateImageBehavior = false;

            // These are starting widths only; SizeOrderColumns replaces them whenever the list is
            // resized.
            lvOrders.Columns.Add("Order No", 130);
            lvOrders.Columns.Add("Time", 135);
            lvOrders.Columns.Add("Customer", 220);
            lvOrders.Columns.Add("Status", 105);
            lvOrders.Columns.Add("Total", 90, HorizontalAlignment.Right);
        }

        private void ConfigureItemsList()
        {
            lvItems.Dock = DockStyle.Fill;
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            lvItems.UseCompatibleStateImageBehavior = false;

            lvItems.Columns.Add("Qty", 55, HorizontalAlignment.Right);
            lvItems.Columns.Add("Description", 180);
        }

        private void WireEvents()
        {
            lvOrders.SelectedIndexChanged += LvOrders_SelectedIndexChanged;
            lvOrders.DoubleClick += LvOrders_DoubleClick;

            lvOrders.Resize += (s, e) => SizeOrderColumns();
            lvItems.Resize += (s, e) => SizeItemColumns();

            btnRefresh.Click += (s, e) => LoadOrders();
            btnLoad.Click += (s, e) => LoadSelectedOrder();

            split.SplitterMoved += (s, e) =>
            {
                SizeOrderColumns();
                SizeItemColumns();
            };

            // Reapplying the split on every size change also resizes both lists' columns.
            split.SizeChanged += (s, e) => ApplySplitLayout();
        }

        private void FrmWebOrders_Shown(object sender, EventArgs e)
        {
            ApplySplitLayout();
            LoadOrders();
        }

        private void LvOrders_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The button is usable only when a row is selected and the order list is not being
            // rebuilt; the item loader may then change it again.
            btnLoad.Enabled = !_loadingOrders && lvOrders.SelectedItems.Count > 0;
            LoadItemsForSelected();
        }

        private void LvOrders_DoubleClick(object sender, EventArgs e)
        {
            // The button's enabled state is the gate, so a double-click during a load or without a
            // usable row does nothing.
            if (lvOrders.SelectedItems.Count > 0 && btnLoad.Enabled)
                LoadSelectedOrder();
        }

        /// <summary>
        /// Gives the items pane a third of the width, clamped to 240–300, and the orders pane the
        /// rest if that is at least 480. Example: a split width of 980 gives totalWidth 975, right
        /// 300 and left 675, so SplitterDistance becomes 675. At totalWidth 700, right is 240 and
        /// left is 460, which is under 480, so left stays max(320, 460) = 460 and Panel1MinSize
        /// drops to 460.
        /// </summary>
        private void ApplySplitLayout()
        {
            if (split.ClientSize.Width <= 0)
                return;

            int totalWidth = split.ClientSize.Width - split.SplitterWidth;
            if (totalWidth <= 0)
                return;

            int rightWidth = Math.Min(
                PreferredRightPaneWidth,
                Math.Max(MinimumRightPaneWidth, totalWidth / 3));

            int leftWidth = totalWidth - rightWidth;
            if (leftWidth < MinimumLeftPaneWidth)
            {
                leftWidth = Math.Max(320, totalWidth - MinimumRightPaneWidth);
                rightWidth = totalWidth - leftWidth;
            }

            // Minimum sizes are lowered when the container is too narrow for both, so together
            // they never exceed totalWidth.
            split.Panel1MinSize = Math.Min(
                MinimumLeftPaneWidth,
                Math.Max(0, totalWidth - MinimumRightPaneWidth));
            split.Panel2MinSize = Math.Min(
                MinimumRightPaneWidth,
                Math.Max(0, totalWidth - split.Panel1MinSize));

            // The distance is clamped between Panel1MinSize and the widest left pane that still
            // leaves Panel2MinSize on the right.
            int maxLeft = totalWidth - split.Panel2MinSize;
            int idealSplitterDistance = Math.Max(
                split.Panel1MinSize,
                Math.Min(leftWidth, maxLeft));

            // A distance is assigned only if it is positive and inside the container's width.
            if (idealSplitterDistance > 0 && idealSplitterDistance < split.Width)
                split.SplitterDistance = idealSplitterDistance;

            SizeOrderColumns();
            SizeItemColumns();
        }

        /// <summary>
        /// The order, time, status and total columns have fixed widths of 125, 135, 105 and 85 (450
        /// pixels), and Customer gets the rest. Example: a 659-pixel client width with a 17-pixel
        /// scroll bar leaves 636 usable, so Customer gets 186.
        /// </summary>
        private void SizeOrderColumns()
        {
            if (lvOrders.Columns.Count < 5)
                return;

            int paneWidth = lvOrders.ClientSize.Width;
            if (paneWidth <= 0)
                return;

            // Reserves room for a vertical scroll bar plus 6 pixels, so the columns fit in the
            // visible area when the list scrolls.
            int scrollbarGuard = SystemInformation.VerticalScrollBarWidth + 6;
            // Usable width never drops below 300, so on a narrow pane the columns keep their
            // minimum widths and the list gains a horizontal scroll bar.
            int availableWidth = Math.Max(PreferredRightPaneWidth, paneWidth - scrollbarGuard);

            int totalColumnWidth = 85;
            int statusColumnWidth = 105;
            int timeColumnWidth = 135;
            int orderColumnWidth = 125;
            int customerColumnWidth = availableWidth
                - totalColumnWidth
                - statusColumnWidth
                - timeColumnWidth
                - orderColumnWidth;

            // Customer is floored at 130, and the order column gives up width down to 95. Example:
            // 540 usable pixels give Customer 90, so Customer becomes 130 and Order becomes
            // max(95, 85) = 95, and the columns then total 550.
            if (customerColumnWidth < 130)
            {
                customerColumnWidth = 130;
                orderColumnWidth = Math.Max(
                    95,
                    availableWidth - totalColumnWidth - statusColumnWidth - timeColumnWidth - customerColumnWidth);
            }

            lvOrders.Columns[0].Width = orderColumnWidth;
            lvOrders.Columns[1].Width = timeColumnWidth;
            lvOrders.Columns[2].Width = customerColumnWidth;
            lvOrders.Columns[3].Width = statusColumnWidth;
            lvOrders.Columns[4].Width = totalColumnWidth;
        }

        /// <summary>
        /// Qty keeps 55 pixels, and Description takes the rest minus the scroll-bar allowance, but
        /// never less than 120. Example: a 284-pixel client width with a 17-pixel scroll bar gives
        /// Description 206.
        /// </summary>
        private void SizeItemColumns()
        {
            if (lvItems.Columns.Count < 2)
                return;

            int paneWidth = lvItems.ClientSize.Width;
            if (paneWidth <= 0)
                return;

            const int qtyColumnWidth = 55;
            int scrollbarGuard = SystemInformation.VerticalScrollBarWidth + 6;

            lvItems.Columns[0].Width = qtyColumnWidth;
            lvItems.Columns[1].Width = Math.Max(
                120,
                paneWidth - qtyColumnWidth - scrollbarGuard);
        }

        /// <summary>
        /// LoadOrders calls this with true at its start and with false in its finally block;
        /// disabling the list also stops clicks from changing the selection during a load.
        /// </summary>
        private void SetOrdersLoadingState(bool loading)
        {
            _loadingOrders = loading;
            btnRefresh.Enabled = !loading;
            btnLoad.Enabled = !loading && lvOrders.SelectedItems.Count > 0;
            lvOrders.Enabled = !loading;
            Cursor = loading ? Cursors.WaitCursor : Cursors.Default;
        }

        private void LoadOrders()
        {
            // Refresh clicks that arrive while a load is running are ignored.
            if (_loadingOrders) return;

            SetOrdersLoadingState(true);
            lvOrders.BeginUpdate();
            lvItems.BeginUpdate();
            try
            {
                // Both lists are cleared before the query, so a failed load leaves them empty
                // rather than showing stale orders.
                lvOrders.Items.Clear();
                lvItems.Items.Clear();
                lblItems.Text = "Items";

                using (var conn = PosDatabase.OpenConnection())
                {
                    long storeId = ResolveStoreId(conn);
                    // If no store is resolved, the method leaves empty lists and shows no message;
                    // the finally block still restores the controls.
                    if (storeId <= 0)
                        return;

                    // Archive finished orders and stale ones from earlier days.
                    const string archiveSql = @"
UPDATE web_orders
SET archived_at = NOW()
WHERE store_id = @sid
  AND archived_at IS NULL
  AND (
        status IN ('paid', 'cancelled', 'expired', 'collected')
        OR (
             status IN ('ready_for_pos', 'in_pos')
             AND created_at < CURDATE()
           )
      );";

                    // The archive update runs before every read. Each refresh therefore
                    // permanently archives paid, cancelled, expired and collected orders, plus any
                    // ready_for_pos or in_pos order created before today.
                    using (var cmd = new MySqlCommand(archiveSql, conn))
                    {
                        cmd.Parameters.AddWithValue("@sid", storeId);
                        cmd.ExecuteNonQuery();
                    }

                    // Reads only unarchived orders created today with status ready_for_pos or
                    // in_pos, newest first, capped at 200 rows.
                    const string sql = @"
SELECT id, order_no, simple_order_no, daily_order_stub_date, daily_order_stub_no, status, created_at, customer_name, customer_phone, total
FROM web_orders
WHERE store_id = @sid
  AND archived_at IS NULL
  AND status IN ('ready_for_pos','in_pos')
  AND created_at >= CURDATE()
ORDER BY created_at DESC
LIMIT 200;";

                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@sid", storeId);

                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // The reader ordinals follow the SELECT list, not the property
                                // order: stub date is ordinal 3 and stub number is ordinal 4.
                                var rowData = new WebOrderRow
                                {
                                    Id = r.GetInt64(0),
                                    OrderNo = r.IsDBNull(1) ? "" : r.GetString(1),
                                    SimpleOrderNo = r.IsDBNull(2) ? 0L : r.GetInt64(2),
                                    DailyOrderStubDate = r.IsDBNull(3) ? DateTime.MinValue : r.GetDateTime(3),
                                    DailyOrderStubNo = r.IsDBNull(4) ? 0L : r.GetInt64(4),
                                    Status = r.IsDBNull(5) ? "new" : r.GetString(5),
                                    CreatedAt = r.IsDBNull(6) ? DateTime.MinValue : r.GetDateTime(6),
                                    CustomerName = r.IsDBNull(7) ? "" : r.GetString(7),
                                    CustomerPhone = r.IsDBNull(8) ? "" : r.GetString(8),
                                    Total = r.IsDBNull(9) ? 0m : r.GetDecimal(9)
                                };

                                // The customer text is the name alone, the phone alone when there
                                // is no name, or "name (phone)" when both exist.
                                string customer = rowData.CustomerName;
                                if (!string.IsNullOrWhiteSpace(rowData.CustomerPhone))
                                {
                                    customer = string.IsNullOrWhiteSpace(customer)
                                        ? rowData.CustomerPhone
                                        : $"{rowData.CustomerName} ({rowData.CustomerPhone})";
                                }

                                // The shown number is the daily stub number when positive,
                                // otherwise the simple order number, otherwise the row id.
                                // Example: stub 42 shows "0000042"; with no stub, simple number 0
                                // and id 1234, it shows "00001234".
                                var li = new ListViewItem(rowData.DailyOrderStubNo > 0
                                    ? FormatDailyOrderStubNo(rowData.DailyOrderStubNo)
                                    : FormatSimpleOrderNo(rowData.SimpleOrderNo > 0 ? rowData.SimpleOrderNo : rowData.Id));
                                // A null created_at was mapped to DateTime.MinValue above and is
                                // shown blank.
                                li.SubItems.Add(rowData.CreatedAt == DateTime.MinValue ? "" : rowData.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
                                li.SubItems.Add(customer);
                                li.SubItems.Add(StatusLabel(rowData.Status));
                                li.SubItems.Add(rowData.Total.ToString("0.00"));
                                li.Tag = rowData;

                                lvOrders.Items.Add(li);
                            }
                        }
                    }
                }

                // Selecting the first row runs the selection handler while _loadingOrders is still
                // true, so at this point it neither enables Load nor queries items.
                // The finally block enables Load and reads the selected order's items afterwards.
                if (lvOrders.Items.Count > 0)
                {
                    lvOrders.Items[0].Selected = true;
                    lvOrders.Items[0].Focused = true;
                    lvOrders.EnsureVisible(0);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one in the archive update, is reported in a dialog, and
                // the form stays open with whatever rows were added.
                MessageBox.Show("Load failed. " + ex.Message, "Web Orders",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                lvItems.EndUpdate();
                lvOrders.EndUpdate();
                // This runs after success, failure and the early return alike, so the buttons,
                // list and cursor never stay in the loading state.
                SetOrdersLoadingState(false);
                LoadItemsForSelected();
                SizeOrderColumns();
                SizeItemColumns();
            }
        }

        private void LoadItemsForSelected()
        {
            // Skipped while the order list is being rebuilt and while an item query is already
            // running.
            if (_loadingOrders || _loadingItems)
                return;

            // The items and heading are reset first, so another order's lines never stay on screen
            // under a new selection or an empty one.
            lvItems.Items.Clear();
            lblItems.Text = "Items";

            if (lvOrders.SelectedItems.Count == 0)
            {
                btnLoad.Enabled = false;
                return;
            }

            var rowData = lvOrders.SelectedItems[0].Tag as WebOrderRow;
            if (rowData == null)
            {
                btnLoad.Enabled = false;
                return;
            }

            // Load is enabled before the item query runs, so a failed item read still leaves the
            // order loadable.
            btnLoad.Enabled = true;
            lblItems.Text = string.IsNullOrWhiteSpace(rowData.OrderNo)
                ? "Items"
                : "Items  •  Ref: " + rowData.OrderNo;

            _loadingItems = true;
            lvItems.BeginUpdate();
            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    const string sql = @"
SELECT description, qty
FROM web_order_items
WHERE web_order_id = @oid
ORDER BY id;";

                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@oid", rowData.Id);

                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                string desc = r.IsDBNull(0) ? "" : r.GetString(0);
                                decimal qty = r.IsDBNull(1) ? 0m : r.GetDecimal(1);

                                // Quantities show up to two decimals without trailing zeros: 2.50
                                // shows as "2.5" and 3 as "3".
                                var li = new ListViewItem(qty.ToString("0.##"));
                                li.SubItems.Add(desc);
                                lvItems.Items.Add(li);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load items failed. " + ex.Message, "Web Orders",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                lvItems.EndUpdate();
                _loadingItems = false;
                SizeItemColumns();
            }
        }

        /// <summary>
        /// Re-reads the chosen order's lines with PLU, stock, group and tax data, marks the order
        /// in_pos and returns it to the caller by closing the form.
        /// </summary>
        private void LoadSelectedOrder()
        {
            if (_loadingOrders || lvOrders.SelectedItems.Count == 0)
                return;

            var rowData = lvOrders.SelectedItems[0].Tag as WebOrderRow;
            if (rowData == null)
                return;

            // Only the buttons are disabled here; the order list stays enabled during this load.
            btnLoad.Enabled = false;
            btnRefresh.Enabled = false;
            Cursor = Cursors.WaitCursor;

            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    // Header fields come from the cached row, so they reflect the last refresh
                    // rather than the database at this moment.
                    var order = new WebOrder
                    {
                        Id = rowData.Id,
                        OrderNo = rowData.OrderNo,
                        CustomerName = rowData.CustomerName,
                        CustomerPhone = rowData.CustomerPhone,
                        Total = rowData.Total,
                    };

                    // The left joins keep lines whose PLU or tax rate has no matching row, and
                    // COALESCE turns a missing rate into 0.
                    const string sqlItems = @"
SELECT i.plu_id, i.description, i.qty, i.unit_price,
       p.stock_item_id, p.group_id, COALESCE(t.rate, 0)
FROM web_order_items i
LEFT JOIN plu_items p ON p.id = i.plu_id
LEFT JOIN tax_rates t ON t.id = p.tax_rate_id
WHERE i.web_order_id = @oid
ORDER BY i.id;";

                    using (var cmd = new MySqlCommand(sqlItems, conn))
                    {
                        cmd.Parameters.AddWithValue("@oid", rowData.Id);

                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // A missing PLU id falls back to 0, while StockItemId and GroupId
                                // stay null when the joined PLU row is absent.
                                order.Items.Add(new WebOrderItem
                                {
                                    PluId = r.IsDBNull(0) ? 0 : r.GetInt64(0),
                                    Description = r.IsDBNull(1) ? "" : r.GetString(1),
                                    Qty = r.IsDBNull(2) ? 0m : r.GetDecimal(2),
                                    UnitPrice = r.IsDBNull(3) ? 0m : r.GetDecimal(3),
                                    StockItemId = r.IsDBNull(4) ? (long?)null : r.GetInt64(4),
                                    GroupId = r.IsDBNull(5) ? (long?)null : r.GetInt64(5),
                                    TaxRate = r.IsDBNull(6) ? 0m : r.GetDecimal(6),
                                });
                            }
                        }
                    }

                    // Only an order still in ready_for_pos changes. An order already in_pos is
                    // left as it is and is still returned, so it can be loaded again.
                    const string sqlUpdate = @"UPDATE web_orders SET status='in_pos', updated_at=NOW() WHERE id=@id AND status='ready_for_pos'";
                    using (var cmd = new MySqlCommand(sqlUpdate, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", rowData.Id);
                        cmd.ExecuteNonQuery();
                    }

                    // The status is read back, so an order another till has moved on is not returned.
                    using (var cmd = new MySqlCommand("SELECT status FROM web_orders WHERE id=@id", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", rowData.Id);
                        if (!string.Equals(Convert.ToString(cmd.ExecuteScalar()), "in_pos", StringComparison.Ordinal))
                        {
                            MessageBox.Show("This order is no longer ready for payment.", "Web Orders",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                    }

                    // SelectedOrder is set before the result and Close, so it is in place when the
                    // caller sees DialogResult.OK.
                    SelectedOrder = order;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load order failed. " + ex.Message, "Web Orders",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Close disposes a form that is not shown modally, so controls are touched only
                // while the form still exists; after a modal close they are restored on the hidden
                // form.
                if (!IsDisposed)
                {
                    Cursor = Cursors.Default;
                    btnRefresh.Enabled = true;
                    btnLoad.Enabled = lvOrders.SelectedItems.Count > 0;
                }
            }
        }

        /// <summary>
        /// Resolves the store from AppSession.StoreCode on the open connection; LoadOrders treats
        /// any value of 0 or less as no store.
        /// </summary>
        private long ResolveStoreId(MySqlConnection conn)
        {
            return PosSchema.ResolveStoreIdOrFirst(conn, AppSession.StoreCode);
        }

        /// <summary>
        /// Maps status codes to display text; unrecognised values, including the "new" default
        /// given to a null status, show as "New".
        /// </summary>
        private static string StatusLabel(string s)
        {
            switch (s)
            {
                case "ready_for_pos": return "Ready for POS";
                case "in_pos": return "In POS";
                case "paid": return "Paid at Till";
                case "cancelled": return "Cancelled";
                case "in_progress": return "Packing";
                default: return "New";
            }
        }

        /// <summary>
        /// Ids of 0 or less give an empty string; others are zero-padded to eight digits, so 57
        /// gives "00000057".
        /// </summary>
        private static string FormatSimpleOrderNo(long id)
        {
            if (id <= 0) return string.Empty;
            return id.ToString("00000000");
        }

        /// <summary>
        /// Same rule with seven digits, so 42 gives "0000042".
        /// </summary>
        private static string FormatDailyOrderStubNo(long id)
        {
            if (id <= 0) return string.Empty;
            return id.ToString("0000000");
        }
    }
}
