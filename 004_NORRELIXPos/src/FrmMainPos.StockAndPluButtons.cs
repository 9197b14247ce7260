/*
 * Decides whether a sale quantity may go ahead against stock, lets the cashier pick one product
 * from a list of rows, and fills the category tabs and product buttons for the current store.
 * Stock is checked in one of two ways. The live path queries stock_items and stock_balances for
 * each check. The snapshot path first calls TryLoadWebOrderStockSnapshot, which loads the
 * product-to-stock links and then the stock rows for a whole set of web order items;
 * CheckStockAvailabilityFromSnapshot then answers from memory. Both paths return false with a
 * block message when stock would go negative, and fill a warning when stock falls to or below its
 * minimum. Tab and button loading share _resolvedStoreId, tabCategories and pnlPluButtons, and
 * fall back to demo buttons when the database cannot be reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using NORRELIX;

namespace NORRELIX.Pos
{
        public partial class FrmMainPos : Form
        {
                // -------------------------
                // Stock snapshot helpers
                // -------------------------
                private PluLookupRow ShowPluPicker(List<PluLookupRow> rows, string title)
        {
                        // Builds a modal chooser in code and returns the chosen row, or null when
                        // the cashier cancels or nothing is selected. The form is created inside
                        // using, so it is disposed once ShowDialog returns; the result is read
                        // from the list before that happens.
                        using (Form frm = new Form())
                        {
                                frm.Text = title;
                                frm.StartPosition = FormStartPosition.CenterParent;
                                frm.FormBorderStyle = FormBorderStyle.Sizable;
                                frm.MinimizeBox = false;
                                frm.MaximizeBox = true;
                                frm.AutoScaleMode = AutoScaleMode.Dpi;
                                frm.ClientSize = new Size(640, 440);
                                frm.MinimumSize = new Size(500, 360);
                                frm.Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);

                                TableLayoutPanel root = new TableLayoutPanel
                                {
                                        Dock = DockStyle.Fill,
                                        ColumnCount = 1,
                                        RowCount = 2,
                                        Padding = new Padding(12),
                                        Margin = new Padding(0)
                                };
                                // Row 0 takes all spare height for the list, and row 1 sizes
                                // itself to fit the button strip.
                                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

                                ListView list = new ListView
                                {
                                        Dock = DockStyle.Fill,
                                        View = View.Details,
                                        FullRowSelect = true,
                                        GridLines = true,
                                        HideSelection = false,
                                        MultiSelect = false,
                                        Margin = new Padding(0)
                                };
                                // These starting widths are replaced by resizeColumns once the
                                // form is shown and whenever the list resizes.
                                list.Columns.Add("Name", 390);
                                list.Columns.Add("PLU", 100);
                                list.Columns.Add("Price", 100, HorizontalAlignment.Right);

                                // Each item keeps its source row in Tag, which is how the
                                // selection is turned back into a PluLookupRow at the end. Prices
                                // are formatted with two decimals in the current culture, so 12.5
                                // shows as 12.50.
                                foreach (PluLookupRow row in rows)
                                {
                                        ListViewItem item = new ListViewItem(row.Name);
                                        item.SubItems.Add(row.PluCode);
                                        item.SubItems.Add(row.Price.ToString("0.00"));
                                        item.Tag = row;
                                        list.Items.Add(item);
                                }

                        // Gives the PLU and Price columns a fixed 100 pixels each and the Name
                        // column the rest, but never less than 240. For example, with a client
                        // width of 616 and a 17-pixel scroll bar, totalWidth is 616 - 17 - 4 = 595
                        // and Name gets 395. A total of zero or less happens before the handle has
                        // a real size, so the method does nothing then.
                        Action resizeColumns = new Action(() =>
                        {
                                if (list.Columns.Count < 3) return;

                                int totalWidth = list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                                if (totalWidth <= 0) return;

                                int pluWidth = 100;
                                int priceWidth = 100;
                                int nameWidth = Math.Max(240, totalWidth - pluWidth - priceWidth);

                                list.Columns[0].Width = nameWidth;
                                list.Columns[1].Width = pluWidth;
                                list.Columns[2].Width = priceWidth;
                        });

                        Button btnOk = new Button
                        {
                                Text = "Select",
                                Size = new Size(105, 40),
                                Margin = new Padding(8, 0, 0, 0),
                                Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point)
                        };

                        // Setting DialogResult on a modal form closes it. Leaving it unset when
                        // nothing is selected keeps the dialog open. Because btnOk is also the
                        // AcceptButton, the Enter key goes through this same check.
                        btnOk.Click += (s, e) =>
                        {
                                if (list.SelectedItems.Count == 0)
                                {
                                        MessageBox.Show("Select an item first.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        return;
                                }

                                frm.DialogResult = DialogResult.OK;
                        };

                        // A button whose DialogResult is Cancel closes the modal form without a
                        // handler. As the CancelButton it is also triggered by Esc.
                        Button btnCancel = new Button
                        {
                                Text = "Cancel",
                                Size = new Size(105, 40),
                                Margin = new Padding(8, 0, 0, 0),
                                DialogResult = DialogResult.Cancel
                        };

                        // RightToLeft flow puts the first control added, Cancel, at the far right,
                        // with Select to its left.
                        FlowLayoutPanel buttons = new FlowLayoutPanel
                        {
                                Dock = DockStyle.Fill,
                                AutoSize = true,
                                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                FlowDirection = FlowDirection.RightToLeft,
                                WrapContents = false,
                                Margin = new Padding(0, 10, 0, 0)
                        };
                        buttons.Controls.Add(btnCancel);
                        buttons.Controls.Add(btnOk);

                        // A double-click closes the dialog with OK only when a row is selected,
                        // the same rule the Select button applies.
                        list.DoubleClick += (s, e) =>
                        {
                                if (list.SelectedItems.Count > 0)
                                {
                                        frm.DialogResult = DialogResult.OK;
                                }
                        };

                        list.Resize += (s, e) => resizeColumns();

                        root.Controls.Add(list, 0, 0);
                        root.Controls.Add(buttons, 0, 1);
                        frm.Controls.Add(root);
                        frm.AcceptButton = btnOk;
                        frm.CancelButton = btnCancel;
                        // The work waits for Shown so that the list has its final size before
                        // columns are fitted. The first row is preselected so that Enter picks it
                        // at once. With no rows, focus goes to Cancel so that Enter or Esc simply
                        // closes the dialog.
                        frm.Shown += (s, e) =>
                        {
                                resizeColumns();
                                if (list.Items.Count > 0)
                                {
                                        list.Items[0].Selected = true;
                                        list.Items[0].Focused = true;
                                        list.Items[0].EnsureVisible();
                                        list.Focus();
                                }
                                else
                                {
                                        btnCancel.Focus();
                                }
                        };

                        // Passing this as owner lets CenterParent centre the dialog over the till
                        // screen and keeps it on top of it.
                        if (frm.ShowDialog(this) != DialogResult.OK) return null;
                        if (list.SelectedItems.Count == 0) return null;

                        // The as cast returns null if a Tag is not a PluLookupRow, so callers must
                        // handle null on every path.
                        return list.SelectedItems[0].Tag as PluLookupRow;
                }
        }


        /// <summary>
        /// Formats the message shown when a sale must be blocked. The SKU is added in brackets only
        /// when it is not blank. Quantities use "0.##", so 3 prints as "3" and 2.5 prints as "2.5".
        /// </summary>
        private static string BuildInsufficientStockMessage(StockInfo info, decimal requiredQty)
        {
                string nameText = string.IsNullOrWhiteSpace(info.Sku) ? info.Name : info.Name + " (" + info.Sku + ")";
                return nameText + " does not have enough stock.\r\n" +
                       "Available: " + info.OnHand.ToString("0.##") + "\r\n" +
                       "Required for this basket: " + requiredQty.ToString("0.##");
        }

        /// <summary>
        /// Formats the low-stock warning using the quantity left after the sale and the item's
        /// minimum, both printed with at most two decimals.
        /// </summary>
        private static string BuildLowStockMessage(StockInfo info, decimal remainingQty)
        {
                string nameText = string.IsNullOrWhiteSpace(info.Sku) ? info.Name : info.Name + " (" + info.Sku + ")";
                return nameText + " is running low.\r\n" +
                       "Remaining after sale: " + remainingQty.ToString("0.##") + "\r\n" +
                       "Minimum stock level: " + info.MinStock.ToString("0.##");
        }

        /// <summary>
        /// Loads in one connection the stock data needed to check a whole set of web order items,
        /// for later use by CheckStockAvailabilityFromSnapshot. It returns an empty snapshot when
        /// there is nothing to look up, and null when any database step throws.
        /// </summary>
        private WebOrderStockSnapshot TryLoadWebOrderStockSnapshot(IEnumerable<WebOrderItem> items)
        {
                // A null sequence is treated as empty. Null items and items with a quantity of
                // zero or less are dropped, because they never need a stock check.
                var list = (items ?? Enumerable.Empty<WebOrderItem>())
                        .Where(item => item != null && item.Qty > 0)
                        .ToList();

                // An item with a positive StockItemId is checked directly against that stock item.
                // Only items without one fall back to their PluId, whose linked stock items are
                // found in the links table.
                var stockIds = new HashSet<long>(list.Where(item => item.StockItemId.HasValue && item.StockItemId.Value > 0).Select(item => item.StockItemId.Value));
                var pluIds = new HashSet<long>(list.Where(item => (!item.StockItemId.HasValue || item.StockItemId.Value <= 0) && item.PluId > 0).Select(item => item.PluId));

                var snapshot = new WebOrderStockSnapshot();
                if (stockIds.Count == 0 && pluIds.Count == 0) return snapshot;

                try
                {
                        // The order matters: LoadWebOrderStockLinks adds every linked stock id
                        // into stockIds, so LoadWebOrderStockInfo must run after it to fetch rows
                        // for both the direct and the linked items.
                        using (MySqlConnection conn = PosDatabase.OpenConnection())
                        {
                                LoadWebOrderStockLinks(conn, pluIds, stockIds, snapshot);
                                LoadWebOrderStockInfo(conn, stockIds, snapshot);
                        }

                        return snapshot;
                }
                catch
                {
                        return null;
                }
        }

        /// <summary>
        /// Fills LinksByPluId with every tracked stock item linked to each PLU id. Each linked id
        /// is also added to stockIds, which must be the caller's live set for this to have any
        /// effect.
        /// </summary>
        private void LoadWebOrderStockLinks(MySqlConnection conn, IEnumerable<long> pluIds, ISet<long> stockIds, WebOrderStockSnapshot snapshot)
        {
                List<long> pluList = pluIds.Distinct().ToList();
                if (pluList.Count == 0) return;

                using (MySqlCommand cmd = new MySqlCommand())
                {
                        cmd.Connection = conn;
                        // Builds one named parameter per id, so the IN list contains only
                        // parameter names and no id values are written into the SQL text.
                        string inSql = AddIdParameters(cmd, "@plu", pluList);

                        // The join on track_stock = 1 leaves out links to untracked stock items,
                        // so those never appear in the snapshot.
                        cmd.CommandText =
                                "SELECT l.plu_id, l.stock_item_id, l.sale_to_stock_ratio " +
                                "FROM plu_stock_links l " +
                                "JOIN stock_items s ON s.id = l.stock_item_id " +
                                "WHERE s.track_stock = 1 " +
                                "  AND l.plu_id IN (" + inSql + ");";

                        using (MySqlDataReader rd = cmd.ExecuteReader())
                        {
                                while (rd.Read())
                                {
                                        long pluId = rd.GetInt64(0);
                                        long stockItemId = rd.GetInt64(1);
                                        // A missing or non-positive ratio is read as 1, meaning
                                        // one stock unit per unit sold.
                                        decimal ratio = rd.IsDBNull(2) ? 1m : rd.GetDecimal(2);
                                        if (ratio <= 0) ratio = 1m;

                                        List<StockLink> links;
                                        // A PLU can link to several stock items, so links are
                                        // collected in a list per PLU. Duplicate rows add
                                        // duplicate links.
                                        if (!snapshot.LinksByPluId.TryGetValue(pluId, out links))
                                        {
                                                links = new List<StockLink>();
                                                snapshot.LinksByPluId[pluId] = links;
                                        }

                                        links.Add(new StockLink
                                        {
                                                StockItemId = stockItemId,
                                                Ratio = ratio
                                        });

                                        stockIds.Add(stockItemId);
                                }
                        }
                }
        }

        /// <summary>
        /// Loads the stock row for every id into StockById. Ids with no stock_items row get no
        /// entry, and the checker then treats them as unlimited.
        /// </summary>
        private void LoadWebOrderStockInfo(MySqlConnection conn, IEnumerable<long> stockIds, WebOrderStockSnapshot snapshot)
        {
                List<long> stockList = stockIds.Distinct().ToList();
                if (stockList.Count == 0) return;

                using (MySqlCommand cmd = new MySqlCommand())
                {
                        cmd.Connection = conn;
                        string inSql = AddIdParameters(cmd, "@stock", stockList);

                        // The LEFT JOIN with COALESCE gives items with no balance row an on-hand
                        // of 0. That means any sale of a tracked item with no balance row is
                        // blocked.
                        cmd.CommandText =
                                "SELECT s.id, s.sku, s.name, s.track_stock, s.min_stock, " +
                                "       COALESCE(sb.qty_on_hand, 0) AS on_hand " +
                                "FROM stock_items s " +
                                "LEFT JOIN stock_balances sb ON sb.stock_item_id = s.id " +
                                "WHERE s.id IN (" + inSql + ");";

                        using (MySqlDataReader rd = cmd.ExecuteReader())
                        {
                                while (rd.Read())
                                {
                                        // The indexer overwrites an existing entry, so if an item
                                        // has several balance rows, the last one read is the one
                                        // kept.
                                        snapshot.StockById[rd.GetInt64(0)] = new StockInfo
                                        {
                                                Sku = rd.IsDBNull(1) ? "" : rd.GetString(1),
                                                Name = rd.IsDBNull(2) ? "" : rd.GetString(2),
                                                TrackStock = rd.IsDBNull(3) ? 0 : rd.GetInt32(3),
                                                MinStock = rd.IsDBNull(4) ? 0m : rd.GetDecimal(4),
                                                OnHand = rd.IsDBNull(5) ? 0m : rd.GetDecimal(5)
                                        };
                                }
                        }
                }
        }

        private static string AddIdParameters(MySqlCommand cmd, string prefix, IEnumerable<long> ids)
        {
                List<string> refs = new List<string>();
                int index = 0;
                foreach (long id in ids)
                {
                        string p = prefix + (index++);
                        cmd.Parameters.AddWithValue(p, id);
                        refs.Add(p);
                }
                return string.Join(",", refs);
        }

        /// <summary>
        /// Makes the same decision as CheckStockAvailabilityCore but reads only from the preloaded
        /// snapshot and never touches the database. The snapshot must not be null. It returns false
        /// and sets block when stock would go negative; otherwise it returns true, setting warning
        /// if a minimum is reached.
        /// </summary>
        private bool CheckStockAvailabilityFromSnapshot(WebOrderStockSnapshot snapshot, long pluId, long? stockItemId, decimal newQty, out string warning, out string block)
        {
                warning = null;
                block = null;

                // A quantity of zero or less never needs stock, so it always passes.
                if (newQty <= 0) return true;

                // A direct stock item takes priority, and its links are not consulted. Each stock
                // item is sold one for one.
                if (stockItemId.HasValue && stockItemId.Value > 0)
                {
                        StockInfo info;
                        if (!snapshot.StockById.TryGetValue(stockItemId.Value, out info)) return true;
                        if (info.TrackStock == 0) return true;

                        // For example, OnHand 10, newQty 7 and MinStock 3 give afterSale 3. That
                        // is not negative, so the sale passes, but 3 <= 3 raises the low-stock
                        // warning. With newQty 11, afterSale is -1 and the sale is blocked.
                        decimal afterSale = info.OnHand - newQty;
                        if (afterSale < 0)
                        {
                                block = BuildInsufficientStockMessage(info, newQty);
                                return false;
                        }

                        if (info.MinStock > 0 && afterSale <= info.MinStock)
                                warning = BuildLowStockMessage(info, afterSale);

                        return true;
                }

                // A PLU with no tracked links in the snapshot has no stock limit and passes.
                List<StockLink> links;
                if (!snapshot.LinksByPluId.TryGetValue(pluId, out links)) return true;

                List<string> warnings = new List<string>();

                foreach (StockLink link in links)
                {
                        StockInfo info;
                        // Linked items whose stock row was not loaded, or that are not tracked,
                        // are skipped rather than blocking the sale.
                        if (!snapshot.StockById.TryGetValue(link.StockItemId, out info)) continue;
                        if (info.TrackStock == 0) continue;

                        decimal ratio = link.Ratio <= 0 ? 1m : link.Ratio;
                        // Each component needs newQty times its ratio. For example, selling 4 with
                        // a ratio of 0.5 needs 2 stock units, and with 1 on hand afterSale is -1,
                        // so the sale is blocked.
                        decimal requiredQty = newQty * ratio;
                        decimal afterSale = info.OnHand - requiredQty;

                        // The first short component stops the loop and returns at once. Warnings
                        // already collected are discarded, because only block is reported.
                        if (afterSale < 0)
                        {
                                block = BuildInsufficientStockMessage(info, requiredQty);
                                return false;
                        }

                        if (info.MinStock > 0 && afterSale <= info.MinStock)
                                warnings.Add(BuildLowStockMessage(info, afterSale));
                }

                // Warnings for several components are joined with "\n", while each message uses
                // "\r\n" between its own lines.
                if (warnings.Count > 0)
                        warning = string.Join("\n", warnings);

                return true;
        }

        /// <summary>
        /// Checks one quantity against the live database. An existingConnection is used as given
        /// and left open for its owner. Without one, a connection is opened and disposed here.
        /// </summary>
        private bool CheckStockAvailability(long pluId, long? stockItemId, decimal newQty, out string warning, out string block, MySqlConnection existingConnection = null)
        {
                warning = null;
                block = null;

                if (newQty <= 0) return true;

                try
                {
                        if (existingConnection != null)
                        {
                                return CheckStockAvailabilityCore(existingConnection, pluId, stockItemId, newQty, out warning, out block);
                        }

                        using (MySqlConnection conn = PosDatabase.OpenConnection())
                        {
                                return CheckStockAvailabilityCore(conn, pluId, stockItemId, newQty, out warning, out block);
                        }
                }
                catch
                {
                        // Any exception, including a failure to connect, is treated as enough
                        // stock, so a database error never blocks a sale. The out values keep
                        // whatever was assigned before the throw.
                        return true;
                }
        }

        /// <summary>
        /// Runs the same rules as the snapshot check, but each stock row is fetched with its own
        /// query on conn. The links come from GetPluStockLinks.
        /// </summary>
        private bool CheckStockAvailabilityCore(MySqlConnection conn, long pluId, long? stockItemId, decimal newQty, out string warning, out string block)
        {
                warning = null;
                block = null;

                // A direct stock item that has no row in the database passes with no warning.
                if (stockItemId.HasValue && stockItemId.Value > 0)
                {
                        StockInfo info;
                        if (TryGetStockInfo(conn, stockItemId.Value, out info))
                        {
                                if (info.TrackStock == 0) return true;

                                decimal afterSale = info.OnHand - newQty;

                                if (afterSale < 0)
                                {
                                        block = BuildInsufficientStockMessage(info, newQty);
                                        return false;
                                }

                                if (info.MinStock > 0 && afterSale <= info.MinStock)
                                        warning = BuildLowStockMessage(info, afterSale);
                        }

                        return true;
                }

                // Low-stock messages are gathered across all linked components, but they are
                // discarded if a later component blocks the sale.
                List<string> warnings = new List<string>();

                var links = GetPluStockLinks(conn, null, pluId);
                foreach (var link in links)
                {
                        StockInfo info;
                        if (!TryGetStockInfo(conn, link.StockItemId, out info)) continue;
                        if (info.TrackStock == 0) continue;

                        // A ratio of zero or less is read as 1, so every linked component needs at
                        // least one unit per unit sold.
                        decimal ratio = link.Ratio <= 0 ? 1m : link.Ratio;
                        decimal requiredQty = newQty * ratio;
                        decimal afterSale = info.OnHand - requiredQty;

                        if (afterSale < 0)
                        {
                                block = BuildInsufficientStockMessage(info, requiredQty);
                                return false;
                        }

                        if (info.MinStock > 0 && afterSale <= info.MinStock)
                                warnings.Add(BuildLowStockMessage(info, afterSale));
                }

                if (warnings.Count > 0)
                        warning = string.Join("\n", warnings);

                return true;
        }

        /// <summary>
        /// Reads one stock item and its on-hand quantity. It returns false with a default StockInfo
        /// when the id has no row. Null columns become empty strings or zeros, and a missing
        /// balance row gives an on-hand of 0.
        /// </summary>
        private bool TryGetStockInfo(MySqlConnection conn, long stockItemId, out StockInfo info)
        {
                info = default(StockInfo);

                // LIMIT 1 means that if an item has more than one balance row, only one is read,
                // and the database decides which.
                const string sql =
                        "SELECT s.sku, s.name, s.track_stock, s.min_stock, COALESCE(sb.qty_on_hand, 0) AS on_hand " +
                        "FROM stock_items s " +
                        "LEFT JOIN stock_balances sb ON sb.stock_item_id = s.id " +
                        "WHERE s.id=@id " +
                        "LIMIT 1;";

                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                        cmd.Parameters.AddWithValue("@id", stockItemId);

                        using (MySqlDataReader rd = cmd.ExecuteReader())
                        {
                                if (!rd.Read()) return false;

                                info = new StockInfo
                                {
                                        Sku = rd.IsDBNull(0) ? "" : rd.GetString(0),
                                        Name = rd.IsDBNull(1) ? "" : rd.GetString(1),
                                        TrackStock = rd.IsDBNull(2) ? 0 : rd.GetInt32(2),
                                        MinStock = rd.IsDBNull(3) ? 0m : rd.GetDecimal(3),
                                        OnHand = rd.IsDBNull(4) ? 0m : rd.GetDecimal(4)
                                };

                                return true;
                        }
                }
        }

        /// <summary>
        /// Copies each line with SaleLine.Clone, skipping null entries, so the result can be
        /// changed without editing the list it came from. An empty input gives an empty list.
        /// </summary>
        private List<SaleLine> CloneLines(IEnumerable<SaleLine> lines)
        {
                List<SaleLine> cloned = new List<SaleLine>();
                foreach (SaleLine line in lines)
                {
                        if (line == null) continue;
                        cloned.Add(line.Clone());
                }
                return cloned;
        }

        // -------------------------
        // PLU loading
        // -------------------------

        private int GetSelectedSaleLineIndex()
        {
                // Returns -1 when the basket is empty. Otherwise it returns the row selected in
                // the receipt list if that row is within _lines, and the last line if not. For
                // example, with three lines and no selection, it returns 2.
                if (_lines.Count == 0) return -1;

                if (lvReceipt != null && lvReceipt.SelectedIndices.Count > 0)
                {
                        int index = lvReceipt.SelectedIndices[0];
                        if (index >= 0 && index < _lines.Count)
                                return index;
                }

                return _lines.Count - 1;
        }

        /// <summary>
        /// Rebuilds the category tabs for the current store, with an "All" tab first, then loads
        /// the buttons for the chosen tab. If any database step throws, demo buttons are shown and
        /// the status is set to offline.
        /// </summary>
        private void LoadPluGroupsFromDb()
        {
                // The handler is detached so that removing and adding tabs does not trigger a
                // button load for each change in selection.
                tabCategories.SelectedIndexChanged -= TabCategories_SelectedIndexChanged;
                while (tabCategories.TabPages.Count > 0)
                {
                        TabPage tp = tabCategories.TabPages[0];
                        tabCategories.TabPages.RemoveAt(0);
                        // Removing a tab does not dispose it, so each one is disposed explicitly
                        // to release its window handle.
                        tp.Dispose();
                }

                ClearPluControls();

                try
                {
                        using (MySqlConnection conn = PosDatabase.OpenConnection())
                        {
                                long sid = ResolveCurrentStoreId(conn);
                                TabPage allTab = new TabPage("All");
                                // The tag is boxed as long (0L) because LoadPluForSelectedGroup
                                // unboxes it with a (long) cast. A boxed int 0 would throw
                                // InvalidCastException there. Group id 0 means all products.
                                allTab.Tag = 0L;
                                tabCategories.TabPages.Add(allTab);

                                const string sql =
                                        "SELECT id, name " +
                                        "FROM plu_groups " +
                                        "WHERE active = 1 AND store_id = @sid " +
                                        "ORDER BY name;";

                                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                                {
                                        cmd.Parameters.AddWithValue("@sid", sid);
                                        using (MySqlDataReader rd = cmd.ExecuteReader())
                                        {
                                                while (rd.Read())
                                                {
                                                        long id = rd.GetInt64(0);
                                                        TabPage tp = new TabPage(rd.GetString(1));
                                                        tp.Tag = id;
                                                        tabCategories.TabPages.Add(tp);
                                                }
                                        }
                                }

                                if (tabCategories.TabPages.Count == 0)
                                {
                                        AddDemoPluButtons();
                                }
                                else
                                {
                                        // Opens on the first real group when any exists, and
                                        // otherwise on "All". For example, with groups Bakery and
                                        // Drinks, index 1 selects Bakery, because the tabs are
                                        // sorted by name after "All".
                                        tabCategories.SelectedIndex = (tabCategories.TabPages.Count > 1) ? 1 : 0;
                                        // The handler is reattached only after the selection is
                                        // set, so the load is triggered explicitly on the open
                                        // connection instead of by the event.
                                        tabCategories.SelectedIndexChanged += TabCategories_SelectedIndexChanged;
                                        LoadPluForSelectedGroup(conn);
                                        UpdateDbStatus(true, "");
                                }
                        }
                }
                catch (Exception)
                {
                        tabCategories.SelectedIndexChanged -= TabCategories_SelectedIndexChanged;
                        tabCategories.SelectedIndexChanged += TabCategories_SelectedIndexChanged;
                        AddDemoPluButtons();
                        UpdateDbStatus(false, "");
                }
        }

        private void TabCategories_SelectedIndexChanged(object sender, EventArgs e)
        {
                try
                {
                        LoadPluForSelectedGroup();
                }
                catch (Exception)
                {
                        ClearPluControls();
                        AddDemoPluButtons();
                        UpdateDbStatus(false, "");
                }
        }

        /// <summary>
        /// Used for tab changes. It opens a connection for a single button load and disposes it
        /// afterwards.
        /// </summary>
        private void LoadPluForSelectedGroup()
        {
                using (MySqlConnection conn = PosDatabase.OpenConnection())
                {
                        LoadPluForSelectedGroup(conn);
                }
        }

        /// <summary>
        /// Loads the products of the selected tab into button data, then replaces the panel's
        /// controls with one button per product. The selected tab must carry a boxed long tag.
        /// </summary>
        private void LoadPluForSelectedGroup(MySqlConnection conn)
        {
                if (tabCategories.SelectedTab == null || tabCategories.SelectedTab.Tag == null) return;
                long groupId = (long)tabCategories.SelectedTab.Tag;

                List<PluButtonData> buttons = new List<PluButtonData>();
                MySqlCommand cmd;
                long sid = ResolveCurrentStoreId(conn);

                // LoadPromotions runs on every tab load, before the buttons are built.
                LoadPromotions(conn);
                // Group 0, the "All" tab, lists every active product of the store. Any other id
                // also filters on group_id. Both queries return the same columns in the same order
                // for the reader below.
                if (groupId == 0)
                {
                        const string sql =
                                "SELECT p.id, p.stock_item_id, p.name, p.selling_price, p.group_id, COALESCE(tr.rate, 0) " +
                                "FROM plu_items p " +
                                "LEFT JOIN tax_rates tr ON tr.id = p.tax_rate_id " +
                                "WHERE p.active = 1 AND p.store_id = @sid " +
                                "ORDER BY p.name";
                        cmd = new MySqlCommand(sql, conn);
                        cmd.Parameters.AddWithValue("@sid", sid);
                }
                else
                {
                        const string sql =
                                "SELECT p.id, p.stock_item_id, p.name, p.selling_price, p.group_id, COALESCE(tr.rate, 0) " +
                                "FROM plu_items p " +
                                "LEFT JOIN tax_rates tr ON tr.id = p.tax_rate_id " +
                                "WHERE p.active = 1 AND p.store_id = @sid AND p.group_id = @gid " +
                                "ORDER BY p.name";
                        cmd = new MySqlCommand(sql, conn);
                        cmd.Parameters.AddWithValue("@sid", sid);
                        cmd.Parameters.AddWithValue("@gid", groupId);
                }

                // All rows are read into the buttons list first, so the reader is closed before
                // any control is created.
                using (cmd)
                using (MySqlDataReader rd = cmd.ExecuteReader())
                {
                        while (rd.Read())
                        {
                                long id = rd.GetInt64(0);
                                // A null stock_item_id or group_id becomes a null long?, and
                                // COALESCE gives products without a tax rate a rate of 0.
                                long? stockItemId = rd.IsDBNull(1) ? (long?)null : rd.GetInt64(1);
                                string name = rd.GetString(2);
                                decimal price = rd.GetDecimal(3);
                                long? gid = rd.IsDBNull(4) ? (long?)null : rd.GetInt64(4);
                                decimal taxRate = rd.IsDBNull(5) ? 0m : rd.GetDecimal(5);

                                buttons.Add(new PluButtonData
                                {
                                        PluId = id,
                                        StockItemId = stockItemId,
                                        GroupId = gid,
                                        Name = name,
                                        Price = price,
                                        TaxRate = taxRate
                                });
                        }
                }

                // Layout is suspended while controls are removed and added, so the panel lays out
                // once at ResumeLayout and not once per change.
                pnlPluButtons.SuspendLayout();
                try
                {
                        ClearPluControls();

                        foreach (PluButtonData d in buttons)
                                pnlPluButtons.Controls.Add(CreatePluButton(d));

                        // An empty category shows a grey label instead of a blank panel.
                        if (buttons.Count == 0)
                        {
                                Label lbl = new Label();
                                lbl.Text = "No items in this category.";
                                lbl.AutoSize = true;
                                lbl.ForeColor = Color.DimGray;
                                pnlPluButtons.Controls.Add(lbl);
                        }
                }
                finally
                {
                        pnlPluButtons.ResumeLayout(true);
                }

                ResizePluButtons();
        }

        /// <summary>
        /// Caches the store id. Once a positive value is stored, it is returned without a query.
        /// Zero or a negative result is looked up again on the next call.
        /// </summary>
        private long ResolveCurrentStoreId(MySqlConnection conn)
        {
                if (_resolvedStoreId > 0)
                        return _resolvedStoreId;

                _resolvedStoreId = PosSchema.ResolveStoreIdOrFirst(conn, AppSession.StoreCode);
                return _resolvedStoreId;
        }

        /// <summary>
        /// Always removes index 0 until the panel is empty, so removal never skips a control. Each
        /// removed control is disposed, because removal alone does not release it.
        /// </summary>
        private void ClearPluControls()
        {
                while (pnlPluButtons.Controls.Count > 0)
                {
                        Control c = pnlPluButtons.Controls[0];
                        pnlPluButtons.Controls.RemoveAt(0);
                        c.Dispose();
                }
        }

        // -------------------------
        // Demo fallback
        // -------------------------
        private void AddDemoPluButtons()
        {
                // Demo buttons carry only a name and a price, so their PluId is 0 and they have no
                // StockItemId or GroupId.
                pnlPluButtons.Controls.Add(CreatePluButton(new PluButtonData { Name = "COKE 330ML", Price = 12.00m }));
                pnlPluButtons.Controls.Add(CreatePluButton(new PluButtonData { Name = "WATER 500ML", Price = 8.00m }));
                pnlPluButtons.Controls.Add(CreatePluButton(new PluButtonData { Name = "BREAD WHITE", Price = 15.50m }));
                pnlPluButtons.Controls.Add(CreatePluButton(new PluButtonData { Name = "MILK 2L", Price = 24.99m }));
                pnlPluButtons.Controls.Add(CreatePluButton(new PluButtonData { Name = "CHIPS 120G", Price = 19.00m }));

                ResizePluButtons();
        }


    }
}
