/*
 * Lets staff browse orders and cancel unpaid web orders from one resizable window. Store, date
 * range and search text are sent to DbHelper.GetOrders, and the results are cached in loadedRows.
 * The status drop-down then filters that cache in memory through ApplyFilters and
 * MatchesStatusFilter, with no further database call. Selecting a row tags back to its
 * OrderManagementRow, which LoadSelectedOrder uses to fetch item lines and build the read-only
 * detail text. Cancelling checks permission again, asks for a reason, confirms, calls
 * DbHelper.CancelUnpaidWebOrder, and then reloads the list whether or not the call succeeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal sealed class FrmOrderManagement : Form
    {
        private readonly ComboBox cmbStore = new ComboBox();
        private readonly ComboBox cmbStatus = new ComboBox();
        private readonly DateTimePicker dtFrom = new DateTimePicker();
        private readonly DateTimePicker dtTo = new DateTimePicker();
        private readonly TextBox txtSearch = new TextBox();
        private readonly ListView lvOrders = new ListView();
        private readonly ListView lvItems = new ListView();
        private readonly TextBox txtDetails = new TextBox();
        private readonly Label lblSummary = new Label();
        private readonly Button btnCancelOrder = new Button();
        /// <summary>
        /// Holds the last result of DbHelper.GetOrders for the current store, dates and search
        /// text. ApplyFilters always rebuilds the visible list from this cache, so changing the
        /// status filter needs no reload, while a store, date or search change takes effect only on
        /// the next LoadOrders.
        /// </summary>
        private readonly List<OrderManagementRow> loadedRows = new List<OrderManagementRow>();

        public FrmOrderManagement()
        {
            Text = "Order Management";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1180, 720);
            MinimumSize = new Size(860, 560);

            // Order matters. The controls and combo settings must exist before LoadStores fills
            // cmbStore. The store list must be bound before LoadOrders reads
            // cmbStore.SelectedItem, which by then is the "All Stores" entry unless the store load
            // failed.
            BuildLayout();
            LoadStores();
            LoadOrders();
        }

        private void BuildLayout()
        {
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(10)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 42));

            TableLayoutPanel filtersPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 8)
            };
            filtersPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            filtersPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            filtersPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            FlowLayoutPanel topFilters = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Margin = new Padding(0)
            };
            cmbStore.Width = 190;
            cmbStore.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbStore.DisplayMember = "DisplayName";
            cmbStore.ValueMember = "Id";
            cmbStore.Margin = new Padding(4, 2, 10, 2);
            cmbStatus.Width = 150;
            cmbStatus.DropDownStyle = ComboBoxStyle.DropDownList;
            // The labels "New", "Packing" and "Packed" are matched against PackingStatus. "Ready
            // for POS" and "In POS" reach the case-insensitive fallback on EffectiveStatus. The
            // rest are handled as named groups in MatchesStatusFilter.
            cmbStatus.Items.AddRange(new object[] { "Active", "All", "New", "Packing", "Packed", "Ready for POS", "In POS", "Paid / Collection", "Ready for Collection", "Completed", "Exceptions" });
            // Index 0 selects "Active" as the default. It is set before the handler below is
            // attached, so it does not trigger ApplyFilters against the still-empty cache while
            // the layout is built.
            cmbStatus.SelectedIndex = 0;
            cmbStatus.Margin = new Padding(4, 2, 10, 2);
            cmbStatus.SelectedIndexChanged += delegate { ApplyFilters(); };
            dtFrom.Format = DateTimePickerFormat.Short;
            // The default range covers the last 30 days up to today. Only the date part of each
            // picker is used when querying.
            dtFrom.Value = DateTime.Today.AddDays(-30);
            dtFrom.Width = 115;
            dtFrom.Margin = new Padding(4, 2, 10, 2);
            dtTo.Format = DateTimePickerFormat.Short;
            dtTo.Value = DateTime.Today;
            dtTo.Width = 115;
            dtTo.Margin = new Padding(4, 2, 10, 2);
            topFilters.Controls.Add(FilterLabel("Store"));
            topFilters.Controls.Add(cmbStore);
            topFilters.Controls.Add(FilterLabel("Status"));
            topFilters.Controls.Add(cmbStatus);
            topFilters.Controls.Add(FilterLabel("From"));
            topFilters.Controls.Add(dtFrom);
            topFilters.Controls.Add(FilterLabel("To"));
            topFilters.Controls.Add(dtTo);

            TableLayoutPanel searchBar = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0, 4, 0, 0)
            };
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            txtSearch.Dock = DockStyle.Fill;
            txtSearch.Font = new Font("Segoe UI", 9.5F);
            txtSearch.Margin = new Padding(0, 2, 10, 2);
            txtSearch.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                // Only Enter triggers a reload. Typing in the search box does nothing on its own,
                // because the text is sent to the database query rather than matched in memory.
                if (e.KeyCode != Keys.Return)
                {
                    return;
                }

                // Suppressing the key press stops Enter from reaching the single-line text box,
                // which would otherwise sound the default beep.
                e.SuppressKeyPress = true;
                LoadOrders();
            };
            Button btnRefresh = new Button { Text = "Refresh", Dock = DockStyle.Fill, Margin = new Padding(0) };
            btnRefresh.Click += delegate { LoadOrders(); };
            searchBar.Controls.Add(FilterLabel("Search"), 0, 0);
            searchBar.Controls.Add(txtSearch, 1, 0);
            searchBar.Controls.Add(btnRefresh, 2, 0);

            filtersPanel.Controls.Add(topFilters, 0, 0);
            filtersPanel.Controls.Add(searchBar, 0, 1);

            lblSummary.AutoSize = true;
            lblSummary.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            lblSummary.Margin = new Padding(0, 0, 0, 8);

            ConfigureOrderList();
            Control detailsArea;
            ConfigureDetailsArea(out detailsArea);

            root.Controls.Add(filtersPanel, 0, 0);
            root.Controls.Add(lblSummary, 0, 1);
            root.Controls.Add(lvOrders, 0, 2);
            root.Controls.Add(detailsArea, 0, 3);
            Controls.Add(root);
        }

        private void ConfigureOrderList()
        {
            lvOrders.Dock = DockStyle.Fill;
            lvOrders.View = View.Details;
            lvOrders.FullRowSelect = true;
            lvOrders.GridLines = true;
            lvOrders.HideSelection = false;
            lvOrders.MultiSelect = false;
            lvOrders.Font = new Font("Segoe UI", 9.25F);
            lvOrders.Margin = new Padding(0, 0, 0, 8);
            lvOrders.Columns.Add("Order", 95);
            lvOrders.Columns.Add("Source", 90);
            lvOrders.Columns.Add("Store", 70);
            lvOrders.Columns.Add("Created", 125);
            lvOrders.Columns.Add("Customer", 150);
            lvOrders.Columns.Add("Status", 130);
            lvOrders.Columns.Add("Payment", 125);
            lvOrders.Columns.Add("Packing", 115);
            lvOrders.Columns.Add("Total", 85, HorizontalAlignment.Right);
            lvOrders.Columns.Add("Cashier", 110);
            lvOrders.Columns.Add("Packer", 110);
            lvOrders.SelectedIndexChanged += delegate { LoadSelectedOrder(); };
            lvOrders.Resize += delegate { ResizeOrderColumns(); };
        }

        private void ConfigureDetailsArea(out Control detailsArea)
        {
            TableLayoutPanel detailsHost = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Margin = new Padding(0)
            };
            detailsHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            detailsHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            detailsHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            detailsHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lvItems.Dock = DockStyle.Fill;
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.Font = new Font("Segoe UI", 9.25F);
            lvItems.Columns.Add("Description", 300);
            lvItems.Columns.Add("Ordered", 70, HorizontalAlignment.Right);
            lvItems.Columns.Add("Packed", 70, HorizontalAlignment.Right);
            lvItems.Columns.Add("Returned", 75, HorizontalAlignment.Right);
            lvItems.Columns.Add("Packed By", 105);
            lvItems.Columns.Add("Packed At", 120);
            lvItems.Columns.Add("Unit Price", 85, HorizontalAlignment.Right);
            lvItems.Columns.Add("Line Total", 90, HorizontalAlignment.Right);
            lvItems.Resize += delegate { ResizeItemColumns(); };
            txtDetails.Dock = DockStyle.Fill;
            txtDetails.ReadOnly = true;
            txtDetails.Multiline = true;
            txtDetails.ScrollBars = ScrollBars.Vertical;
            txtDetails.Font = new Font("Segoe UI", 9.25F);
            txtDetails.BackColor = SystemColors.Window;
            txtDetails.Margin = new Padding(8, 0, 0, 0);

            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 8, 0, 0)
            };
            Button btnClose = new Button { Text = "Close", Size = new Size(100, 36), Margin = new Padding(8, 0, 0, 0) };
            btnClose.Click += delegate { Close(); };
            btnCancelOrder.Text = "Cancel Unpaid Order";
            btnCancelOrder.Size = new Size(160, 36);
            btnCancelOrder.Enabled = false;
            // Visibility is decided once, when the form is built. Whether the button is enabled is
            // recomputed on each selection in LoadSelectedOrder, and cleared on every rebuild of
            // the list.
            btnCancelOrder.Visible = BackOfficePermissions.HasPermission("orders.cancel");
            btnCancelOrder.Margin = new Padding(8, 0, 0, 0);
            btnCancelOrder.Click += delegate { CancelSelectedOrder(); };
            actions.Controls.Add(btnClose);
            // With right-to-left flow, the first control added sits at the far right, so Close
            // ends up rightmost and the cancel button appears to its left.
            actions.Controls.Add(btnCancelOrder);

            detailsHost.Controls.Add(lvItems, 0, 0);
            detailsHost.Controls.Add(txtDetails, 1, 0);
            detailsHost.Controls.Add(actions, 0, 1);
            detailsHost.SetColumnSpan(actions, 2);

            detailsArea = detailsHost;
        }

        private static Label FilterLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 6, 0, 0)
            };
        }

        private void LoadStores()
        {
            try
            {
                using (MySqlConnection con = DbHelper.Open())
                {
                    List<StoreChoice> stores = new List<StoreChoice>();
                    // An Id of 0 marks the "All Stores" choice. LoadOrders turns any Id of 0 or
                    // less into a null store filter.
                    stores.Add(new StoreChoice { Id = 0, DisplayName = "All Stores" });
                    stores.AddRange(DbHelper.GetStores(con).Select(delegate (StoreItem x)
                    {
                        return new StoreChoice { Id = x.Id, DisplayName = x.DisplayName };
                    }));
                    // Binding through DataSource, with DisplayMember and ValueMember set to
                    // StoreChoice property names, shows DisplayName. It selects the first entry,
                    // "All Stores", once the list is assigned.
                    cmbStore.DataSource = stores;
                }
            }
            catch (Exception ex)
            {
                // On failure the combo stays empty, so SelectedItem is null and LoadOrders queries
                // every store.
                MessageBox.Show(this, "Store list failed. " + ex.Message, "Orders");
            }
        }

        private void LoadOrders()
        {
            // The check compares whole days, so the same day in both pickers is a valid one-day
            // range.
            if (dtTo.Value.Date < dtFrom.Value.Date)
            {
                MessageBox.Show(this, "The To date cannot be before the From date.", "Orders");
                return;
            }

            try
            {
                StoreChoice selectedStore = cmbStore.SelectedItem as StoreChoice;
                // Both a missing selection and the "All Stores" entry produce null, meaning no
                // store restriction is passed to the query.
                long? storeId = selectedStore == null || selectedStore.Id <= 0 ? null : new long?(selectedStore.Id);
                using (MySqlConnection con = DbHelper.Open())
                {
                    // The cache is cleared only once the connection opens. If the query itself
                    // throws, the cache may be left empty or partial while the list still shows
                    // the previous rows until the next successful load.
                    loadedRows.Clear();
                    // The upper bound is midnight after the To day. With From and To set to the
                    // same day, the range runs from that day's midnight to the next, so orders
                    // created late on the To day can still fall inside it.
                    loadedRows.AddRange(DbHelper.GetOrders(con, dtFrom.Value.Date, dtTo.Value.Date.AddDays(1), storeId, txtSearch.Text));
                }

                ApplyFilters();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Order load failed. " + ex.Message, "Orders");
            }
        }

        private void ApplyFilters()
        {
            // This falls back to "Active" when nothing is selected, matching the combo's default.
            string selectedStatus = cmbStatus.SelectedItem as string ?? "Active";
            List<OrderManagementRow> rows = loadedRows.Where(delegate (OrderManagementRow x)
            {
                return MatchesStatusFilter(x, selectedStatus);
            }).ToList();

            // BeginUpdate and EndUpdate stop the list repainting for every added row. The finally
            // block makes sure painting resumes even if building a row throws.
            lvOrders.BeginUpdate();
            try
            {
                lvOrders.Items.Clear();
                foreach (OrderManagementRow row in rows)
                {
                    ListViewItem item = new ListViewItem(row.DisplayOrderNo);
                    item.SubItems.Add(row.SourceKind);
                    item.SubItems.Add(row.StoreCode ?? "");
                    item.SubItems.Add(row.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
                    item.SubItems.Add(row.Customer ?? "");
                    item.SubItems.Add(row.EffectiveStatus ?? "");
                    item.SubItems.Add(row.PaymentStatus ?? "");
                    item.SubItems.Add(FormatPackingProgress(row));
                    item.SubItems.Add(row.Total.ToString("0.00"));
                    item.SubItems.Add(row.Cashier ?? "");
                    item.SubItems.Add(row.Packer ?? "");
                    // The row object is kept in Tag so that SelectedOrder can recover it without a
                    // lookup by order number.
                    item.Tag = row;
                    lvOrders.Items.Add(item);
                }
            }
            finally
            {
                lvOrders.EndUpdate();
            }

            // The count and total reflect only the rows that passed the status filter. For
            // example, three shown orders totalling 100, 50.5 and 20 give "3 order(s) shown |
            // Total value R 170.50".
            lblSummary.Text = rows.Count + " order(s) shown | Total value R " + rows.Sum(delegate (OrderManagementRow x)
            {
                return x.Total;
            }).ToString("0.00");
            // Rebuilding the list drops the selection, so the item list, detail text and cancel
            // button are reset to match having no order selected.
            lvItems.Items.Clear();
            txtDetails.Clear();
            btnCancelOrder.Enabled = false;
            ResizeOrderColumns();
        }

        private static bool MatchesStatusFilter(OrderManagementRow row, string filter)
        {
            // A null row or a null status is treated as an empty string. An empty status passes
            // "All" and "Active" but matches none of the specific groups.
            string status = row == null ? "" : row.EffectiveStatus;
            string packing = row == null ? "" : row.PackingStatus;
            if (filter == "All")
            {
                return true;
            }
            if (filter == "Active")
            {
                // "Active" excludes the four end states that "Exceptions" and "Completed" cover,
                // so a row with any other status, including an unrecognised one, counts as active.
                return status != "Collected" && status != "Cancelled" && status != "Returned" && status != "Changed";
            }
            if (filter == "Paid / Collection")
            {
                return status == "Paid" || status == "Ready for Collection";
            }
            // These three choices filter on packing progress rather than order status, ignoring
            // case. For example, a row with PackingStatus "packed" matches the "Packed" filter
            // whatever its EffectiveStatus is.
            if (filter == "New" || filter == "Packing" || filter == "Packed")
            {
                return string.Equals(packing, filter, StringComparison.OrdinalIgnoreCase);
            }
            if (filter == "Ready for Collection")
            {
                return status == "Ready for Collection";
            }
            if (filter == "Completed")
            {
                return status == "Collected";
            }
            if (filter == "Exceptions")
            {
                return status == "Cancelled" || status == "Returned" || status == "Changed";
            }
            // Any other label, such as "In POS", matches a row whose EffectiveStatus equals it
            // ignoring case. An unrecognised label simply matches nothing.
            return string.Equals(status, filter, StringComparison.OrdinalIgnoreCase);
        }

        private void LoadSelectedOrder()
        {
            lvItems.Items.Clear();
            txtDetails.Clear();
            OrderManagementRow row = SelectedOrder;
            // The button is enabled only when a row is selected, the row reports CanCancel and the
            // user holds the permission. CancelSelectedOrder still checks again before acting.
            btnCancelOrder.Enabled = row != null && row.CanCancel && BackOfficePermissions.HasPermission("orders.cancel");
            if (row == null)
            {
                return;
            }

            try
            {
                using (MySqlConnection con = DbHelper.Open())
                {
                    foreach (OrderManagementItemRow item in DbHelper.GetOrderItems(con, row))
                    {
                        ListViewItem listItem = new ListViewItem(item.Description ?? "");
                        // The "0.####" format drops trailing zeros and keeps up to four decimals,
                        // so 3 shows as "3" and 2.5 as "2.5".
                        listItem.SubItems.Add(item.Qty.ToString("0.####"));
                        listItem.SubItems.Add(item.PackedQty.ToString("0.####"));
                        listItem.SubItems.Add(item.ReturnedQty.ToString("0.####"));
                        listItem.SubItems.Add(item.PackedBy ?? "");
                        listItem.SubItems.Add(item.PackedAt.HasValue ? item.PackedAt.Value.ToString("yyyy-MM-dd HH:mm") : "");
                        listItem.SubItems.Add(item.UnitPrice.ToString("0.00"));
                        listItem.SubItems.Add(item.LineTotal.ToString("0.00"));
                        lvItems.Items.Add(listItem);
                    }
                }

                txtDetails.Text =
                    "Order: " + row.DisplayOrderNo + Environment.NewLine +
                    "Source: " + row.SourceKind + Environment.NewLine +
                    "Source reference: " + row.TraceReference + Environment.NewLine +
                    (string.IsNullOrWhiteSpace(row.SaleReference) || row.SaleReference == row.TraceReference ? "" : "Receipt reference: " + row.SaleReference + Environment.NewLine) +
                    "Store: " + row.StoreCode + Environment.NewLine +
                    "Customer: " + row.Customer + Environment.NewLine +
                    "Created: " + row.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                    "Last update: " + row.UpdatedAt.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                    "Status: " + row.EffectiveStatus + Environment.NewLine +
                    "Payment: " + row.PaymentStatus + Environment.NewLine +
                    "Packing: " + row.PackingStatus + Environment.NewLine +
                    "Packing progress: " + row.PackedItemCount + " / " + row.TotalItemCount + " item(s), " + row.PackedQty.ToString("0.####") + " / " + row.TotalQty.ToString("0.####") + " quantity" + Environment.NewLine +
                    "Packing accepted: " + FormatDateTime(row.PackingAcceptedAt) + Environment.NewLine +
                    "Last item packed: " + FormatDateTime(row.LastPackedAt) + Environment.NewLine +
                    "Archived: " + FormatDateTime(row.ArchivedAt) + Environment.NewLine +
                    "Cashier: " + row.Cashier + Environment.NewLine +
                    "Packer: " + row.Packer + Environment.NewLine +
                    "Total: R " + row.Total.ToString("0.00") +
                    (string.IsNullOrWhiteSpace(row.Notes) ? "" : Environment.NewLine + Environment.NewLine + "Notes:" + Environment.NewLine + row.Notes);
                // The item columns are resized after filling, because rows can make the vertical
                // scroll bar appear, which changes the space available.
                ResizeItemColumns();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Order details failed. " + ex.Message, "Orders");
            }
        }

        private void CancelSelectedOrder()
        {
            OrderManagementRow row = SelectedOrder;
            // Only orders with a WebOrderId can be cancelled here, since the database call needs
            // that id.
            if (row == null || !row.WebOrderId.HasValue)
            {
                return;
            }
            // Permission is demanded again at the moment of action, in addition to the earlier
            // visibility and enabled checks made when the form was built and when the row was
            // selected.
            if (!BackOfficePermissions.Demand(this, "orders.cancel", "order cancellation"))
            {
                return;
            }

            // A null result means the user backed out of the prompt. A blank reason can never be
            // returned, because the prompt keeps asking until the text is non-blank.
            string reason = PromptForCancellationReason(row.DisplayOrderNo);
            if (reason == null)
            {
                return;
            }

            DialogResult confirm = MessageBox.Show(
                this,
                "Cancel unpaid web order " + row.DisplayOrderNo + "?" + Environment.NewLine + Environment.NewLine + "Reason: " + reason,
                "Cancel Order",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            try
            {
                using (MySqlConnection con = DbHelper.Open())
                {
                    // The reason passed on is already trimmed and at most 120 characters, as
                    // enforced by the prompt's text box.
                    DbHelper.CancelUnpaidWebOrder(con, row.WebOrderId.Value, reason);
                }

                MessageBox.Show(this, "Order " + row.DisplayOrderNo + " was cancelled.", "Orders");
                // Reloading rebuilds the list from the database, which also clears the selection
                // and disables the cancel button, so the cancelled order shows with its new status
                // or drops out of the "Active" filter.
                LoadOrders();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Cancellation failed. " + ex.Message, "Orders");
                // The list is reloaded after a failure too, so the screen shows the order's
                // current database state rather than the stale cached row.
                LoadOrders();
            }
        }

        private static string PromptForCancellationReason(string orderNo)
        {
            using (Form prompt = new Form
            {
                Text = "Cancel Order " + orderNo,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ClientSize = new Size(480, 170),
                AutoScaleMode = AutoScaleMode.Dpi
            })
            {
                TableLayoutPanel root = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Padding = new Padding(12)
                };
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                Label lblReason = new Label
                {
                    Text = "Cancellation reason (required)",
                    AutoSize = true,
                    Margin = new Padding(0, 0, 0, 6)
                };
                // MaxLength caps typed or pasted input at 120 characters. The text is trimmed only
                // after the dialog closes.
                TextBox txtReason = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    MaxLength = 120,
                    Font = new Font("Segoe UI", 9.5F)
                };
                FlowLayoutPanel actions = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    AutoSize = true,
                    FlowDirection = FlowDirection.RightToLeft
                };
                Button btnOk = new Button { Text = "Continue", DialogResult = DialogResult.OK, Size = new Size(100, 34) };
                Button btnCancel = new Button { Text = "Back", DialogResult = DialogResult.Cancel, Size = new Size(90, 34) };
                actions.Controls.Add(btnOk);
                actions.Controls.Add(btnCancel);

                root.Controls.Add(lblReason, 0, 0);
                root.Controls.Add(txtReason, 0, 1);
                root.Controls.Add(actions, 0, 2);
                prompt.Controls.Add(root);
                // AcceptButton and CancelButton map Enter and Escape to Continue and Back, and
                // their DialogResult values close the dialog. In this multiline box, Enter still
                // triggers Continue, because AcceptsReturn is left off.
                prompt.AcceptButton = btnOk;
                prompt.CancelButton = btnCancel;

                // ShowDialog can be called again on the same form, because it is hidden rather
                // than disposed when a modal dialog closes. This loop reopens it until a reason is
                // given or the user chooses Back or closes the window.
                while (prompt.ShowDialog() == DialogResult.OK)
                {
                    // Whitespace-only input trims to an empty string, so a reason of "   " is
                    // rejected with a message and the dialog opens again.
                    string reason = (txtReason.Text ?? "").Trim();
                    if (reason.Length > 0)
                    {
                        return reason;
                    }

                    MessageBox.Show(prompt, "Enter a cancellation reason.", "Cancel Order");
                    txtReason.Focus();
                }

                // Reached when ShowDialog returns anything other than OK, such as Back, Escape or
                // the close box. The caller treats null as abandoning the cancellation.
                return null;
            }
        }

        private OrderManagementRow SelectedOrder
        {
            get
            {
                // MultiSelect is off, so at most one item is selected. Its Tag holds the row set
                // in ApplyFilters.
                return lvOrders.SelectedItems.Count == 0 ? null : lvOrders.SelectedItems[0].Tag as OrderManagementRow;
            }
        }

        private void ResizeOrderColumns()
        {
            // This guard keeps the index 4 access valid if Resize fires before all 11 columns
            // exist, and skips layout while the list has no width.
            if (lvOrders.Columns.Count != 11 || lvOrders.ClientSize.Width <= 0)
            {
                return;
            }

            // Available space is the client width minus the scroll bar width and a small margin.
            // Reserving the scroll bar width up front stops a horizontal scroll bar appearing when
            // a vertical one shows.
            int available = lvOrders.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 6;
            // The sum uses the widths the columns were created with, not their current widths, so
            // a column the user drags wider is not counted here.
            int fixedWidth = 95 + 90 + 70 + 125 + 130 + 125 + 115 + 85 + 110 + 110;
            // Only the Customer column stretches. For example, a client width of 1300 with a
            // 17-pixel scroll bar gives 1277 available, 1277 - 1055 = 222 pixels. A width of 1100
            // gives 22, so the 130 floor applies.
            lvOrders.Columns[4].Width = Math.Max(130, available - fixedWidth);
        }

        private void ResizeItemColumns()
        {
            // As with the order list, this skips work until all eight columns exist and the list
            // has a width.
            if (lvItems.Columns.Count != 8 || lvItems.ClientSize.Width <= 0)
            {
                return;
            }

            int available = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 6;
            // Only Description stretches, and the other seven columns take 615 pixels. For
            // example, a client width of 900 with a 17-pixel scroll bar gives 877 available and a
            // Description width of 262. Narrower lists fall back to 160.
            lvItems.Columns[0].Width = Math.Max(160, available - 70 - 70 - 75 - 105 - 120 - 85 - 90);
        }

        private static string FormatPackingProgress(OrderManagementRow row)
        {
            if (row == null)
            {
                return "";
            }
            // With no item count, only the status text is shown, to avoid a misleading "(0/0)".
            if (row.TotalItemCount <= 0)
            {
                return row.PackingStatus ?? "";
            }

            // This produces, for example, "Packing (3/5)" when three of five items are packed. A
            // null status still yields " (3/5)".
            return (row.PackingStatus ?? "") + " (" + row.PackedItemCount + "/" + row.TotalItemCount + ")";
        }

        private static string FormatDateTime(DateTime? value)
        {
            // A missing timestamp shows as "-" so every detail line keeps a visible value.
            return value.HasValue ? value.Value.ToString("yyyy-MM-dd HH:mm:ss") : "-";
        }

        /// <summary>
        /// This is the item type bound to cmbStore. Its property names must match the DisplayMember
        /// and ValueMember strings set in BuildLayout, because binding resolves them by name.
        /// </summary>
        private sealed class StoreChoice
        {
            public long Id { get; set; }
            public string DisplayName { get; set; }
        }
    }
}
