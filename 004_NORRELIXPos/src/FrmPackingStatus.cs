/*
 * Builds a resizable two-pane window whose left list is filled by LoadOrders from one MySQL query
 * per refresh, with each row kept as a PackingRow in the list item's Tag. Selecting a row makes
 * LoadItemsForSelected rebuild the details text from that PackingRow's derived properties and
 * query the sale's item lines on a fresh connection. Each load first runs an archive update for
 * the resolved store, so rows that have aged out drop from the list in the same pass. Splitter
 * position and column widths are recomputed from the current client sizes on Shown, Resize and
 * splitter moves, so no fixed pixel layout is kept.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    /// <summary>
    /// Keeps no order state apart from the list items; every refresh discards them and rebuilds
    /// them from the database.
    /// </summary>
    internal class FrmPackingStatus : Form
    {
        private readonly SplitContainer split = new SplitContainer();
        private readonly ListView lvOrders = new ListView();
        private readonly ListView lvItems = new ListView();
        private readonly TextBox txtDetails = new TextBox();
        private readonly Button btnRefresh = new Button();
        private readonly Label lblNote = new Label();
        private readonly Label lblItems = new Label();
        /// <summary>
        /// Target width for the right pane; ApplySplitLayout shrinks it when the window cannot fit
        /// it beside the left minimum.
        /// </summary>
        private const int PreferredRightPaneWidth = 340;
        /// <summary>
        /// Left pane floor, capped at half the usable width in ApplySplitLayout so a narrow window
        /// still splits.
        /// </summary>
        private const int MinimumLeftPaneWidth = 420;
        /// <summary>
        /// Right pane floor, capped at whatever width remains after the left floor.
        /// </summary>
        private const int MinimumRightPaneWidth = 260;

        public FrmPackingStatus()
        {
            Text = "Packing and Collection Status";
            ClientSize = new Size(1000, 620);
            MinimumSize = new Size(800, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;

            // Controls and columns must exist before the handlers below can run, because the
            // sizing methods index into the column collections.
            BuildLayout();

            // Layout and loading wait for Shown, so the split is sized from the width the form is
            // actually shown with, and the first query runs only once the window is visible.
            Shown += (s, e) =>
            {
                ApplySplitLayout();
                LoadOrders();
            };
            // Every resize recomputes the split first and then both lists' columns, because column
            // widths depend on the pane widths the split produces.
            Resize += (s, e) =>
            {
                ApplySplitLayout();
                SizeOrderColumns();
                SizeItemColumns();
            };
        }

        private void BuildLayout()
        {
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Vertical;
            // Fixing Panel2 keeps the details pane's width while the window grows or shrinks, so
            // any extra width goes to the orders list.
            split.FixedPanel = FixedPanel.Panel2;
            split.IsSplitterFixed = false;
            // Minimums start at zero; ApplySplitLayout sets the real ones after it has placed the
            // splitter.
            split.Panel1MinSize = 0;
            split.Panel2MinSize = 0;
            split.SplitterWidth = 6;
            // Dragging the splitter changes both panes' widths, so both lists' columns are
            // refitted.
            split.SplitterMoved += (s, e) =>
            {
                SizeOrderColumns();
                SizeItemColumns();
            };

            ConfigureOrdersList();
            ConfigureRightPanel();

            split.Panel1.Padding = new Padding(8);
            split.Panel1.Controls.Add(lvOrders);

            Controls.Add(split);
        }

        private void ConfigureOrdersList()
        {
            lvOrders.Dock = DockStyle.Fill;
            lvOrders.View = View.Details;
            lvOrders.FullRowSelect = true;
            lvOrders.MultiSelect = false;
            lvOrders.GridLines = true;
            lvOrders.HideSelection = false;
            lvOrders.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            // SizeOrderColumns and LoadOrders rely on this column order: index 0 is the order
            // number and index 6 is the total.
            lvOrders.Columns.Add("Order No", 140);
            lvOrders.Columns.Add("Source", 90);
            lvOrders.Columns.Add("Captured By", 150);
            lvOrders.Columns.Add("Cashier", 130);
            lvOrders.Columns.Add("Packing Stage", 100);
            lvOrders.Columns.Add("Time", 130);
            lvOrders.Columns.Add("Total", 80, HorizontalAlignment.Right);
            // Fires on selection and also on deselection, so LoadItemsForSelected must handle an
            // empty selection.
            lvOrders.SelectedIndexChanged += (s, e) => LoadItemsForSelected();
            lvOrders.Resize += (s, e) => SizeOrderColumns();
        }

        private void ConfigureRightPanel()
        {
            var right = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(8)
            };
            // Rows from top to bottom: the items caption sized to its text, a 178-pixel details
            // box, the items list taking all spare height, a 38-pixel refresh button, and the note
            // sized to its text.
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 178));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lblItems.Text = "Items";
            lblItems.Dock = DockStyle.Fill;
            lblItems.AutoSize = true;
            lblItems.Margin = new Padding(0, 0, 0, 6);
            lblItems.TextAlign = ContentAlignment.MiddleLeft;
            lblItems.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

            txtDetails.Dock = DockStyle.Fill;
            txtDetails.Multiline = true;
            txtDetails.ReadOnly = true;
            txtDetails.ScrollBars = ScrollBars.Vertical;
            txtDetails.BackColor = Color.White;
            txtDetails.BorderStyle = BorderStyle.FixedSingle;
            txtDetails.Margin = new Padding(0, 0, 0, 8);
            txtDetails.Font = new Font("Segoe UI", 9f, FontStyle.Regular);

            lvItems.Dock = DockStyle.Fill;
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.MultiSelect = false;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lvItems.Margin = new Padding(0, 0, 0, 8);
            lvItems.Columns.Add("Qty", 56, HorizontalAlignment.Right);
            lvItems.Columns.Add("Description", 180);
            lvItems.Resize += (s, e) => SizeItemColumns();

            btnRefresh.Text = "Refresh";
            btnRefresh.Dock = DockStyle.Fill;
            btnRefresh.Margin = new Padding(0);
            // Refresh reruns the full load, including the archive update, and reselects the first
            // row.
            btnRefresh.Click += (s, e) => LoadOrders();

            lblNote.Dock = DockStyle.Fill;
            lblNote.AutoSize = true;
            lblNote.Margin = new Padding(0, 6, 0, 0);
            lblNote.Text = "Updates happen on the packing web screen signed in as a packer.";
            lblNote.ForeColor = Color.DimGray;
            lblNote.TextAlign = ContentAlignment.MiddleLeft;

            right.Controls.Add(lblItems, 0, 0);
            right.Controls.Add(txtDetails, 0, 1);
            right.Controls.Add(lvItems, 0, 2);
            right.Controls.Add(btnRefresh, 0, 3);
            right.Controls.Add(lblNote, 0, 4);

            split.Panel2.Controls.Add(right);
        }

        private void ApplySplitLayout()
        {
            // Width left for the two panels after the splitter bar; nothing is done until the
            // container has a positive width.
            var totalWidth = split.ClientSize.Width - split.SplitterWidth;
            if (totalWidth <= 0)
            {
                return;
            }

            // Clearing the old minimums first lets the new splitter distance be set without
            // clashing with limits computed for an earlier width.
            split.Panel1MinSize = 0;
            split.Panel2MinSize = 0;

            // Worked case for a 1000-pixel container: totalWidth 994, leftMin 420, rightMin 260,
            // maxRight 574, preferredRight 340, distance 654. At totalWidth 600 the floors give
            // way: leftMin 300, rightMin 260, maxRight 300, preferredRight 300, distance 300.
            var leftMin = Math.Min(MinimumLeftPaneWidth, totalWidth / 2);
            var rightMin = Math.Min(MinimumRightPaneWidth, totalWidth - leftMin);
            var maxRight = Math.Max(rightMin, totalWidth - leftMin);
            var preferredRight = Math.Min(PreferredRightPaneWidth, maxRight);
            preferredRight = Math.Max(rightMin, preferredRight);

            // The distance is the left pane's width, clamped so the left pane keeps leftMin and
            // the right pane keeps rightMin.
            var splitterDistance = totalWidth - preferredRight;
            splitterDistance = Math.Max(leftMin, splitterDistance);
            splitterDistance = Math.Min(totalWidth - rightMin, splitterDistance);

            split.SplitterDistance = Math.Max(0, splitterDistance);
            // Minimums are restored only after the distance is set, so a drag cannot squeeze
            // either pane below them until the next resize recomputes them.
            split.Panel1MinSize = leftMin;
            split.Panel2MinSize = rightMin;
        }

        private void SizeOrderColumns()
        {
            // Returns until all seven columns exist, because the widths below are assigned by
            // index up to 6.
            if (lvOrders.Columns.Count < 7)
            {
                return;
            }

            // Leaves room for a vertical scroll bar plus a small margin, whether or not a scroll
            // bar is showing.
            var usableWidth = lvOrders.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 8;
            if (usableWidth <= 0)
            {
                return;
            }

            // Each fixed column takes a share of the width with a pixel floor, and the order
            // number gets what is left. At 1000 pixels: total 100, time 160, stage 130, source
            // 110, captured 160, cashier 140, order number 200.
            var totalW = Math.Max(72, (int)(usableWidth * 0.10));
            var timeW = Math.Max(118, (int)(usableWidth * 0.16));
            var packStageW = Math.Max(100, (int)(usableWidth * 0.13));
            var sourceW = Math.Max(82, (int)(usableWidth * 0.11));
            var capturedByW = Math.Max(120, (int)(usableWidth * 0.16));
            var cashierW = Math.Max(110, (int)(usableWidth * 0.14));
            var orderNoW = usableWidth - totalW - timeW - packStageW - sourceW - capturedByW - cashierW;
            // At 500 pixels the floors add up to 602, which leaves -102, so the order number is
            // held at 120 and the columns run wider than the list.
            if (orderNoW < 120)
            {
                orderNoW = 120;
            }

            lvOrders.Columns[0].Width = orderNoW;
            lvOrders.Columns[1].Width = sourceW;
            lvOrders.Columns[2].Width = capturedByW;
            lvOrders.Columns[3].Width = cashierW;
            lvOrders.Columns[4].Width = packStageW;
            lvOrders.Columns[5].Width = timeW;
            lvOrders.Columns[6].Width = totalW;
        }

        private void SizeItemColumns()
        {
            if (lvItems.Columns.Count < 2)
            {
                return;
            }

            // Uses the same scroll-bar allowance as the orders list; quantity is fixed at 58
            // pixels and the description takes the rest, never less than 120.
            var totalWidth = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 6;
            if (totalWidth <= 0)
            {
                return;
            }

            var qtyWidth = 58;
            lvItems.Columns[0].Width = qtyWidth;
            lvItems.Columns[1].Width = Math.Max(120, totalWidth - qtyWidth);
        }

        private void LoadOrders()
        {
            // The list and button stay disabled until finally, so a second refresh or a selection
            // cannot start in the middle of a load.
            SetLoadingState(true);
            // Both lists suspend redraw for the whole load; the matching EndUpdate calls sit in
            // finally, so an exception or early return still repaints them.
            lvOrders.BeginUpdate();
            lvItems.BeginUpdate();
            try
            {
                // Everything on screen is cleared before querying, so a failed load or an
                // unresolved store leaves an empty screen rather than stale rows.
                lvOrders.Items.Clear();
                lvItems.Items.Clear();
                txtDetails.Clear();
                lblItems.Text = "Items";

                using (var conn = PosDatabase.OpenConnection())
                {
                    var storeId = ResolveStoreId(conn);
                    // With no usable store id nothing is queried and the cleared screen stays
                    // empty; the return still passes through finally.
                    if (storeId <= 0)
                    {
                        return;
                    }

                    // Runs before the select, so orders that have stayed packed or collected for
                    // 48 hours since their last update vanish in this same refresh. The age is
                    // measured against the database server's clock, not the till's.
                    using (var archiveCmd = new MySqlCommand(@"
UPDATE packing_orders
SET archived_at = NOW()
WHERE store_id = @sid
  AND archived_at IS NULL
  AND status IN ('packed', 'collected')
  AND updated_at < DATE_SUB(NOW(), INTERVAL 48 HOUR);", conn))
                    {
                        archiveCmd.Parameters.AddWithValue("@sid", storeId);
                        archiveCmd.ExecuteNonQuery();
                    }

                    // The two grouped subqueries give one summed return quantity and one summed
                    // item quantity per sale, so joining them does not repeat order rows. An order
                    // is listed only if its sale is completed, void or partly returned, and, when
                    // it has a web order, only if that order is in one of the listed statuses or
                    // the sale is void or returned. Only the 200 newest by packing creation time
                    // are read.
                    using (var cmd = new MySqlCommand(@"
SELECT p.id, p.sale_id, p.status, p.created_at, p.updated_at, p.accepted_at,
       s.sale_no, s.simple_order_no, s.total, s.status AS sale_status,
       w.id AS web_order_id,
       w.order_no AS web_order_no,
       w.simple_order_no AS web_simple_order_no,
       w.customer_name,
       w.customer_phone,
       w.created_at AS web_created_at,
       COALESCE(sr.returned_qty, 0) AS returned_qty,
       COALESCE(st.total_qty, 0) AS total_qty,
       COALESCE(wu.display_name, wu.username, '') AS created_by_name,
       COALESCE(cu.display_name, cu.username, '') AS cashier,
       COALESCE(au.display_name, au.username, '') AS accepted_by_name,
       s.daily_order_stub_date, s.daily_order_stub_no,
       w.daily_order_stub_date AS web_daily_order_stub_date,
       w.daily_order_stub_no AS web_daily_order_stub_no
FROM packing_orders p
JOIN sales s ON s.id = p.sale_id
LEFT JOIN web_orders w ON w.sale_id = s.id
LEFT JOIN (
    SELECT original_sale_id, SUM(returned_qty) AS returned_qty
    FROM sale_return_links
    GROUP BY original_sale_id
) sr ON sr.original_sale_id = s.id
LEFT JOIN (
    SELECT sale_id, SUM(qty) AS total_qty
    FROM sale_items
    GROUP BY sale_id
) st ON st.sale_id = s.id
LEFT JOIN users wu ON wu.id = w.created_by
LEFT JOIN users cu ON cu.id = s.cashier_id
LEFT JOIN users au ON au.id = p.accepted_by
WHERE p.store_id = @sid
  AND p.archived_at IS NULL
  AND (
        s.status = 'completed'
        OR s.status = 'void'
        OR COALESCE(sr.returned_qty, 0) > 0.0001
      )
  AND (
        w.id IS NULL
        OR w.status IN ('ready_for_pos','in_pos','paid','ready_for_collection','collected','cancelled','expired')
        OR COALESCE(sr.returned_qty, 0) > 0.0001
        OR s.status = 'void'
      )
ORDER BY p.created_at DESC
LIMIT 200;", conn))
                    {
                        // Columns are read by position, so each ordinal below must match the
                        // column order in the SELECT. Nulls become empty strings, zero or
                        // DateTime.MinValue, and later code treats MinValue as not set.
                        cmd.Parameters.AddWithValue("@sid", storeId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var row = new PackingRow
                                {
                                    Id = reader.GetInt64(0),
                                    SaleId = reader.GetInt64(1),
                                    Status = reader.IsDBNull(2) ? "new" : reader.GetString(2),
                                    CreatedAt = reader.IsDBNull(3) ? DateTime.MinValue : reader.GetDateTime(3),
                                    UpdatedAt = reader.IsDBNull(4) ? DateTime.MinValue : reader.GetDateTime(4),
                                    AcceptedAt = reader.IsDBNull(5) ? DateTime.MinValue : reader.GetDateTime(5),
                                    SaleNo = reader.IsDBNull(6) ? "" : reader.GetString(6),
                                    SaleSimpleOrderNo = reader.IsDBNull(7) ? 0 : reader.GetInt64(7),
                                    Total = reader.IsDBNull(8) ? 0m : reader.GetDecimal(8),
                                    SaleStatus = reader.IsDBNull(9) ? "" : reader.GetString(9),
                                    WebOrderId = reader.IsDBNull(10) ? 0 : reader.GetInt64(10),
                                    WebOrderNo = reader.IsDBNull(11) ? "" : reader.GetString(11),
                                    WebSimpleOrderNo = reader.IsDBNull(12) ? 0 : reader.GetInt64(12),
                                    CustomerName = reader.IsDBNull(13) ? "" : reader.GetString(13),
                                    CustomerPhone = reader.IsDBNull(14) ? "" : reader.GetString(14),
                                    WebCreatedAt = reader.IsDBNull(15) ? DateTime.MinValue : reader.GetDateTime(15),
                                    ReturnedQty = reader.IsDBNull(16) ? 0m : reader.GetDecimal(16),
                                    TotalQty = reader.IsDBNull(17) ? 0m : reader.GetDecimal(17),
                                    CapturedBy = reader.IsDBNull(18) ? "" : reader.GetString(18),
                                    Cashier = reader.IsDBNull(19) ? "" : reader.GetString(19),
                                    AcceptedBy = reader.IsDBNull(20) ? "" : reader.GetString(20),
                                    SaleDailyOrderStubDate = reader.IsDBNull(21) ? DateTime.MinValue : reader.GetDateTime(21),
                                    SaleDailyOrderStubNo = reader.IsDBNull(22) ? 0 : reader.GetInt64(22),
                                    WebDailyOrderStubDate = reader.IsDBNull(23) ? DateTime.MinValue : reader.GetDateTime(23),
                                    WebDailyOrderStubNo = reader.IsDBNull(24) ? 0 : reader.GetInt64(24)
                                };

                                // Subitems are added in the column order from ConfigureOrdersList;
                                // the stage column shows the effective status, which can differ
                                // from the stored packing status.
                                var item = new ListViewItem(row.DisplayOrderNo);
                                item.SubItems.Add(row.SourceLabel);
                                item.SubItems.Add(row.DisplayCapturedBy);
                                item.SubItems.Add(row.Cashier);
                                item.SubItems.Add(StatusLabel(row.EffectiveStatus));
                                item.SubItems.Add(row.CreatedAt == DateTime.MinValue ? "" : row.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
                                item.SubItems.Add(row.Total.ToString("0.00"));
                                // The whole row is stored in Tag so a selection can rebuild the
                                // details without looking the order up again.
                                item.Tag = row;
                                lvOrders.Items.Add(item);
                            }
                        }
                    }
                }

                SizeOrderColumns();
                // Selecting the first row raises SelectedIndexChanged, so that row's details and
                // items load as part of this refresh.
                if (lvOrders.Items.Count > 0)
                {
                    lvOrders.Items[0].Selected = true;
                    lvOrders.Items[0].Focused = true;
                    lvOrders.EnsureVisible(0);
                }
            }
            catch (Exception ex)
            {
                // Any failure, from connecting to reading, ends in this warning; rows added before
                // the failure stay in the list.
                MessageBox.Show("Load failed. " + ex.Message, "Packing Status", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                lvItems.EndUpdate();
                lvOrders.EndUpdate();
                SetLoadingState(false);
            }
        }

        /// <summary>
        /// Rebuilds the right pane for the current selection and opens its own connection on every
        /// call.
        /// </summary>
        private void LoadItemsForSelected()
        {
            lvItems.BeginUpdate();
            try
            {
                // Clearing first means a deselection, or a row without a PackingRow, leaves the
                // right pane blank with the plain caption.
                lvItems.Items.Clear();
                txtDetails.Clear();
                lblItems.Text = "Items";

                if (lvOrders.SelectedItems.Count == 0)
                {
                    return;
                }

                var row = lvOrders.SelectedItems[0].Tag as PackingRow;
                if (row == null)
                {
                    return;
                }

                lblItems.Text = "Items  •  " + row.DisplayOrderNo;

                // Falls back to the phone number when no name is stored; if both are blank the
                // Customer line is dropped.
                var customerLabel = string.IsNullOrWhiteSpace(row.CustomerName) ? row.CustomerPhone : row.CustomerName;
                var effectiveStatus = row.EffectiveStatus;
                var archiveNote = "Active until packed or collected";
                // For the stored packing statuses the archive update handles, packed and collected,
                // with a known update time, the note shows UpdatedAt plus 48 hours, so an update at
                // 09:30 shows 09:30 two days later; any other status, or a missing time, keeps the
                // active note.
                if ((row.Status == "packed" || row.Status == "collected") && row.UpdatedAt != DateTime.MinValue)
                {
                    archiveNote = "Leaves active board at " + row.UpdatedAt.AddHours(48).ToString("yyyy-MM-dd HH:mm");
                }
                // Web orders give their pre-payment and failure states their own wording, and any
                // other status, such as packed or paid, reads as paid at the till. Till sales read
                // as paid unless they are invalid, returned or changed, and an invalid till sale
                // is shown as cancelled.
                var paymentState = row.SourceLabel == "Web Order"
                    ? (effectiveStatus == "ready_for_pos" ? "Awaiting POS Payment"
                        : effectiveStatus == "in_pos" ? "At Till - Awaiting Payment"
                        : effectiveStatus == "cancelled" ? "Cancelled"
                        : effectiveStatus == "expired" ? "Expired / Unpaid"
                        : effectiveStatus == "returned" ? "Returned"
                        : effectiveStatus == "changed" ? "Changed After Payment"
                        : effectiveStatus == "invalid" ? "Invalid"
                        : "Paid at Till")
                    : (effectiveStatus == "invalid" ? "Cancelled"
                        : effectiveStatus == "returned" ? "Returned"
                        : effectiveStatus == "changed" ? "Changed After Payment"
                        : "Paid at Till");
                // Only states from packing onward have a collection meaning; anything earlier
                // shows a dash.
                var collectionState = effectiveStatus == "collected" ? "Collected"
                    : effectiveStatus == "packed" ? "Awaiting Handover"
                    : effectiveStatus == "ready_for_collection" ? "Ready for Collection"
                    : effectiveStatus == "cancelled" ? "Cancelled"
                    : effectiveStatus == "expired" ? "Expired / No Show"
                    : effectiveStatus == "returned" ? "Returned"
                    : effectiveStatus == "changed" ? "Changed"
                    : effectiveStatus == "invalid" ? "Invalid"
                    : "-";

                // The web order and customer lines are left out entirely when their value is
                // blank, and the creation line turns into a POS capture note for till sales and
                // for web orders with no creation time.
                txtDetails.Text =
                    "Order No: " + row.DisplayOrderNo + Environment.NewLine +
                    "Trace Ref: " + row.DisplayTraceReference + Environment.NewLine +
                    "Source: " + row.SourceLabel + Environment.NewLine +
                    (string.IsNullOrWhiteSpace(row.WebOrderNo) ? string.Empty : "Web Order: " + row.DisplayWebOrderReference + Environment.NewLine) +
                    (string.IsNullOrWhiteSpace(customerLabel) ? string.Empty : "Customer: " + customerLabel + Environment.NewLine) +
                    "Captured By: " + row.DisplayCapturedBy + Environment.NewLine +
                    (row.SourceLabel == "Web Order" && row.WebCreatedAt != DateTime.MinValue
                        ? string.Format("Web Order Created: {0:yyyy-MM-dd HH:mm}{1}", row.WebCreatedAt, Environment.NewLine)
                        : "Captured directly at POS" + Environment.NewLine) +
                    "Payment State: " + paymentState + Environment.NewLine +
                    "Packing State: " + StatusLabel(effectiveStatus) + Environment.NewLine +
                    "Collection State: " + collectionState + Environment.NewLine +
                    "Cashed Up At POS: " + (string.IsNullOrWhiteSpace(row.Cashier) ? "Not recorded" : row.Cashier) + Environment.NewLine +
                    "Accepted By: " + (string.IsNullOrWhiteSpace(row.AcceptedBy) ? "Not accepted yet" : row.AcceptedBy) + Environment.NewLine +
                    "Accepted At: " + (row.AcceptedAt == DateTime.MinValue ? "-" : row.AcceptedAt.ToString("yyyy-MM-dd HH:mm")) + Environment.NewLine +
                    "Archive: " + archiveNote;

                // Items are summed by description, so two lines with the same description on one
                // sale show as one row. Quantities print with up to two decimals, so 2.50 shows as
                // 2.5 and 3 as 3.
                using (var conn = PosDatabase.OpenConnection())
                using (var cmd = new MySqlCommand(@"
SELECT description, SUM(qty) AS qty
FROM sale_items
WHERE sale_id = @sale_id
GROUP BY description
ORDER BY description;", conn))
                {
                    cmd.Parameters.AddWithValue("@sale_id", row.SaleId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var description = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            var qty = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                            var item = new ListViewItem(qty.ToString("0.##"));
                            item.SubItems.Add(description);
                            lvItems.Items.Add(item);
                        }
                    }
                }

                SizeItemColumns();
            }
            catch (Exception ex)
            {
                // By this point the details text may already be filled, so a failure leaves it
                // showing while the items list is partly filled or empty.
                MessageBox.Show("Load items failed. " + ex.Message, "Packing Status", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                lvItems.EndUpdate();
            }
        }

        private void SetLoadingState(bool loading)
        {
            btnRefresh.Enabled = !loading;
            lvOrders.Enabled = !loading;
            // The wait cursor is set on the form, so it shows over every child control during the
            // load.
            Cursor = loading ? Cursors.WaitCursor : Cursors.Default;
        }

        private long ResolveStoreId(MySqlConnection conn)
        {
            // The id returned here filters both the archive update and the list; LoadOrders treats
            // zero or less as no store.
            return PosSchema.ResolveStoreIdOrFirst(conn, AppSession.StoreCode);
        }

        private string StatusLabel(string status)
        {
            // Maps stored and derived status codes to display text; null and any unrecognised code
            // fall through to New.
            switch (status)
            {
                case "in_progress": return "Packing";
                case "ready_for_pos": return "Ready for POS";
                case "in_pos": return "At Till";
                case "paid": return "Paid";
                case "packed": return "Packed";
                case "ready_for_collection": return "Ready for Collection";
                case "collected": return "Collected";
                case "cancelled": return "Cancelled";
                case "expired": return "Expired / No Show";
                case "returned": return "Returned";
                case "changed": return "Changed";
                case "invalid": return "Invalid";
                default: return "New";
            }
        }

        /// <summary>
        /// One row of the orders query, kept in a list item's Tag; its computed properties turn the
        /// raw sale, web order and packing values into what the screen shows.
        /// </summary>
        private class PackingRow
        {
            public long Id { get; set; }
            public long SaleId { get; set; }
            public long WebOrderId { get; set; }
            public long SaleSimpleOrderNo { get; set; }
            public long WebSimpleOrderNo { get; set; }
            public DateTime SaleDailyOrderStubDate { get; set; }
            public long SaleDailyOrderStubNo { get; set; }
            public DateTime WebDailyOrderStubDate { get; set; }
            public long WebDailyOrderStubNo { get; set; }
            public string SaleNo { get; set; }
            public string SaleStatus { get; set; }
            public string Cashier { get; set; }
            public string AcceptedBy { get; set; }
            public string CapturedBy { get; set; }
            public string Status { get; set; }
            public DateTime CreatedAt { get; set; }
            public DateTime UpdatedAt { get; set; }
            public DateTime AcceptedAt { get; set; }
            public DateTime WebCreatedAt { get; set; }
            public decimal Total { get; set; }
            public decimal ReturnedQty { get; set; }
            public decimal TotalQty { get; set; }
            public string WebOrderNo { get; set; }
            public string CustomerName { get; set; }
            public string CustomerPhone { get; set; }
            /// <summary>
            /// A void sale overrides everything: a web order becomes cancelled and a till sale
            /// becomes invalid. Otherwise returns decide: with TotalQty 5, a ReturnedQty of 5 gives
            /// returned and 2 gives changed, and with TotalQty 0 any return gives changed. The
            /// 0.0001 tolerance absorbs decimal rounding in the summed quantities. Only after these
            /// checks does the stored packing status apply.
            /// </summary>
            public string EffectiveStatus
            {
                get
                {
                    if (string.Equals(SaleStatus, "void", StringComparison.OrdinalIgnoreCase))
                    {
                        return string.IsNullOrWhiteSpace(WebOrderNo) ? "invalid" : "cancelled";
                    }
                    if (ReturnedQty > 0.0001m)
                    {
                        return (TotalQty > 0.0001m && ReturnedQty >= TotalQty - 0.0001m) ? "returned" : "changed";
                    }
                    return Status ?? "new";
                }
            }
            /// <summary>
            /// An order counts as a web order only when its web order number is non-blank, whatever
            /// WebOrderId holds. Other code compares this text to choose web-specific wording, so
            /// changing the text changes behaviour.
            /// </summary>
            public string SourceLabel => string.IsNullOrWhiteSpace(WebOrderNo)
                ? "Till Sale"
                : "Web Order";
            /// <summary>
            /// Takes the first positive number in this order: the web daily stub number for web
            /// orders, otherwise the sale's stub number, printed as seven digits (42 gives
            /// 0000042). Failing that, the web or sale simple order number is used, then the web
            /// order or sale id, all printed as eight digits. A web order with no stub and a zero
            /// web simple number falls back to the sale's simple number, so 15 gives 00000015.
            /// </summary>
            public string DisplayOrderNo
            {
                get
                {
                    var ticketNumber = !string.IsNullOrWhiteSpace(WebOrderNo) && WebDailyOrderStubNo > 0
                        ? WebDailyOrderStubNo
                        : SaleDailyOrderStubNo;
                    if (ticketNumber > 0)
                    {
                        return ticketNumber.ToString("0000000");
                    }
                    var displayOrderNo = !string.IsNullOrWhiteSpace(WebOrderNo) && WebSimpleOrderNo > 0
                        ? WebSimpleOrderNo
                        : SaleSimpleOrderNo;
                    if (displayOrderNo <= 0)
                    {
                        displayOrderNo = !string.IsNullOrWhiteSpace(WebOrderNo) && WebOrderId > 0
                            ? WebOrderId
                            : SaleId;
                    }
                    return displayOrderNo <= 0 ? string.Empty : displayOrderNo.ToString("00000000");
                }
            }
            /// <summary>
            /// Web orders show who captured the web order and till sales show the cashier; a blank
            /// value in either case reads Not recorded.
            /// </summary>
            public string DisplayCapturedBy
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(WebOrderNo))
                    {
                        return string.IsNullOrWhiteSpace(CapturedBy)
                            ? "Not recorded"
                            : CapturedBy;
                    }
                    return string.IsNullOrWhiteSpace(Cashier)
                        ? "Not recorded"
                        : Cashier;
                }
            }
            /// <summary>
            /// Numbers that already start with WEB- pass through, and a plain positive integer such
            /// as 123 becomes WEB-00000123. Anything else, including 0, negatives, text and values
            /// beyond int range, is shown as stored.
            /// </summary>
            public string DisplayWebOrderReference
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(WebOrderNo))
                    {
                        return string.Empty;
                    }
                    if (WebOrderNo.StartsWith("WEB-", StringComparison.OrdinalIgnoreCase))
                    {
                        return WebOrderNo;
                    }
                    int parsedWebOrderNo;
                    if (int.TryParse(WebOrderNo, out parsedWebOrderNo) && parsedWebOrderNo > 0)
                    {
                        return "WEB-" + parsedWebOrderNo.ToString("00000000");
                    }
                    return WebOrderNo;
                }
            }
            /// <summary>
            /// Web orders are traced by their formatted web reference and till sales by the sale
            /// number.
            /// </summary>
            public string DisplayTraceReference => SourceLabel == "Web Order"
                ? DisplayWebOrderReference
                : SaleNo;
        }
    }
}
