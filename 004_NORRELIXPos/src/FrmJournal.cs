/*
 * Fills three list views with the current store's rows dated today, both when the form first
 * appears and whenever Refresh is clicked. LoadData opens one connection, resolves the store id
 * from the session's store code, and then runs the sales, cash and audit loaders in turn on that
 * connection. Column widths are recomputed as proportions of each list's client width on every
 * window resize and again after each load.
 */
using System;
using System.Data;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    public partial class FrmJournal : Form
    {
        /// <summary>
        /// Set before the first load starts, so a failed first load is not retried automatically;
        /// after that, Refresh is the only way to reload.
        /// </summary>
        private bool _initialLoadComplete;

        public FrmJournal()
        {
            InitializeComponent();
            // Loading on Shown instead of in the constructor lets the window paint first and gives
            // the lists real sizes for the column widths.
            Shown += FrmJournal_Shown;
            Resize += FrmJournal_Resize;
        }

        private void FrmJournal_Shown(object sender, EventArgs e)
        {
            if (_initialLoadComplete) return;
            _initialLoadComplete = true;
            LoadData();
        }

        private void FrmJournal_Resize(object sender, EventArgs e)
        {
            ResizeListViewColumns();
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            LoadData();
        }

        private void LoadData()
        {
            // The button, cursor and status are all put back in the finally block, so a failed
            // load still leaves the form usable.
            btnRefresh.Enabled = false;
            Cursor = Cursors.WaitCursor;
            lblStatus.Text = "Loading journal...";

            // Painting is suspended while rows are cleared and added. Each BeginUpdate is paired
            // with an EndUpdate in finally, so the lists repaint even when an exception occurs.
            lvSales.BeginUpdate();
            lvCash.BeginUpdate();
            lvAudit.BeginUpdate();

            try
            {
                // All three lists are cleared up front, so a failure partway never leaves stale
                // rows behind. For example, if the cash query throws, the sales rows stay visible
                // while the cash and audit lists stay empty.
                lvSales.Items.Clear();
                lvCash.Items.Clear();
                lvAudit.Items.Clear();

                // The three loaders run one after another on this connection. Each reader is
                // disposed before the next command runs because a MySql.Data connection allows
                // only one open reader at a time.
                using (MySqlConnection conn = PosDatabase.OpenConnection())
                {
                    // Resolved once, before any loader runs, because all three queries filter on
                    // this id.
                    long storeId = ResolveStoreId(conn);

                    LoadSales(conn, storeId);
                    LoadCash(conn, storeId);
                    LoadAudit(conn, storeId);
                }

                // Each count is capped at 100 by the queries' LIMIT, so "100 sale(s)" can mean
                // that more rows exist.
                lblStatus.Text = string.Format("Today: {0} sale(s), {1} cash movement(s), {2} audit entry/entries. Latest 100 shown per tab.",
                    lvSales.Items.Count,
                    lvCash.Items.Count,
                    lvAudit.Items.Count);
            }
            catch (Exception ex)
            {
                // Any exception from opening the connection, resolving the store or running the
                // queries ends up here.
                lblStatus.Text = "Journal could not be loaded.";
                MessageBox.Show("Load failed. " + ex.Message, "Journal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                lvAudit.EndUpdate();
                lvCash.EndUpdate();
                lvSales.EndUpdate();

                // Runs after EndUpdate so that the widths are reapplied once the lists hold their
                // new rows.
                ResizeListViewColumns();
                Cursor = Cursors.Default;
                btnRefresh.Enabled = true;
            }
        }

        private void LoadSales(MySqlConnection conn, long storeId)
        {
            // CURDATE() is evaluated by the MySQL server, so "today" means the server's date. The
            // half-open range covers that whole day, and ordering by id breaks ties between rows
            // with the same timestamp. The LEFT JOIN keeps sales that have no matching user, and
            // for those the cashier column is left blank.
            const string sql = @"
SELECT s.sale_no,
       s.created_at,
       COALESCE(u.display_name, u.username, ''),
       s.status,
       s.total
FROM sales s
LEFT JOIN users u ON u.id = s.cashier_id
WHERE s.store_id = @sid
  AND s.created_at >= CURDATE()
  AND s.created_at < CURDATE() + INTERVAL 1 DAY
ORDER BY s.created_at DESC, s.id DESC
LIMIT 100;";

            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);

                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Fields are read by ordinal, so the SELECT order must match the
                        // designer's column order: receipt, time, cashier, status, total.
                        ListViewItem item = new ListViewItem(r.IsDBNull(0) ? string.Empty : r.GetString(0));
                        item.SubItems.Add(r.IsDBNull(1) ? string.Empty : r.GetDateTime(1).ToString("yyyy-MM-dd HH:mm"));
                        item.SubItems.Add(r.IsDBNull(2) ? string.Empty : r.GetString(2));
                        item.SubItems.Add(r.IsDBNull(3) ? string.Empty : r.GetString(3));
                        // A null total is shown as 0.00. The "0.00" format uses the current
                        // culture's decimal separator.
                        item.SubItems.Add(r.IsDBNull(4) ? "0.00" : r.GetDecimal(4).ToString("0.00"));
                        lvSales.Items.Add(item);
                    }
                }
            }
        }

        private void LoadCash(MySqlConnection conn, long storeId)
        {
            // Uses the same today window and ordering as the sales query. The cashier falls back
            // to the cashier code and then to an empty string.
            const string sql = @"
SELECT cm.created_at,
       cm.move_type,
       COALESCE(u.display_name, u.username, cm.cashier_code, ''),
       cm.reason,
       cm.amount
FROM cash_movements cm
LEFT JOIN users u ON u.id = cm.cashier_id
WHERE cm.store_id = @sid
  AND cm.created_at >= CURDATE()
  AND cm.created_at < CURDATE() + INTERVAL 1 DAY
ORDER BY cm.created_at DESC, cm.id DESC
LIMIT 100;";

            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);

                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Unlike the sales list, the first column here is the timestamp.
                        ListViewItem item = new ListViewItem(r.IsDBNull(0) ? string.Empty : r.GetDateTime(0).ToString("yyyy-MM-dd HH:mm"));
                        item.SubItems.Add(r.IsDBNull(1) ? string.Empty : r.GetString(1));
                        item.SubItems.Add(r.IsDBNull(2) ? string.Empty : r.GetString(2));
                        item.SubItems.Add(r.IsDBNull(3) ? string.Empty : r.GetString(3));
                        item.SubItems.Add(r.IsDBNull(4) ? "0.00" : r.GetDecimal(4).ToString("0.00"));
                        lvCash.Items.Add(item);
                    }
                }
            }
        }

        private void LoadAudit(MySqlConnection conn, long storeId)
        {
            // The audit list has four columns and no amount column.
            const string sql = @"
SELECT al.created_at,
       al.action,
       COALESCE(u.display_name, u.username, al.cashier_code, ''),
       al.details
FROM audit_log al
LEFT JOIN users u ON u.id = al.cashier_id
WHERE al.store_id = @sid
  AND al.created_at >= CURDATE()
  AND al.created_at < CURDATE() + INTERVAL 1 DAY
ORDER BY al.created_at DESC, al.id DESC
LIMIT 100;";

            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);

                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        ListViewItem item = new ListViewItem(r.IsDBNull(0) ? string.Empty : r.GetDateTime(0).ToString("yyyy-MM-dd HH:mm"));
                        item.SubItems.Add(r.IsDBNull(1) ? string.Empty : r.GetString(1));
                        item.SubItems.Add(r.IsDBNull(2) ? string.Empty : r.GetString(2));
                        item.SubItems.Add(r.IsDBNull(3) ? string.Empty : r.GetString(3));
                        lvAudit.Items.Add(item);
                    }
                }
            }
        }

        private void ResizeListViewColumns()
        {
            ResizeSalesColumns();
            ResizeCashColumns();
            ResizeAuditColumns();
        }

        private void ResizeSalesColumns()
        {
            // This check keeps the fixed column indices below in range and skips a list that has
            // no width.
            if (lvSales.Columns.Count != 5 || lvSales.ClientSize.Width <= 0) return;

            // With a client width of 860 and a 17-pixel scroll bar, width = 839, giving columns of
            // 184, 176, 201 and 134. The last column takes the remainder, 144. Below 560 the width
            // stops shrinking and the list scrolls horizontally instead.
            int width = Math.Max(560, lvSales.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            lvSales.Columns[0].Width = Math.Max(125, width * 22 / 100);
            lvSales.Columns[1].Width = Math.Max(135, width * 21 / 100);
            lvSales.Columns[2].Width = Math.Max(130, width * 24 / 100);
            lvSales.Columns[3].Width = Math.Max(90, width * 16 / 100);
            lvSales.Columns[4].Width = Math.Max(90, width - lvSales.Columns[0].Width - lvSales.Columns[1].Width - lvSales.Columns[2].Width - lvSales.Columns[3].Width);
        }

        private void ResizeCashColumns()
        {
            if (lvCash.Columns.Count != 5 || lvCash.ClientSize.Width <= 0) return;

            int width = Math.Max(650, lvCash.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            lvCash.Columns[0].Width = Math.Max(135, width * 20 / 100);
            lvCash.Columns[1].Width = Math.Max(90, width * 14 / 100);
            lvCash.Columns[2].Width = Math.Max(125, width * 20 / 100);
            // Reason (index 3) takes the remainder, so Amount is sized before it. At the 650 floor
            // the columns come to 135, 91, 130 and 91. The remainder of 203 is raised to 210, so
            // the columns total 657, which is wider than 650.
            lvCash.Columns[4].Width = Math.Max(90, width * 14 / 100);
            lvCash.Columns[3].Width = Math.Max(210, width - lvCash.Columns[0].Width - lvCash.Columns[1].Width - lvCash.Columns[2].Width - lvCash.Columns[4].Width);
        }

        private void ResizeAuditColumns()
        {
            if (lvAudit.Columns.Count != 4 || lvAudit.ClientSize.Width <= 0) return;

            int width = Math.Max(650, lvAudit.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            lvAudit.Columns[0].Width = Math.Max(135, width * 20 / 100);
            lvAudit.Columns[1].Width = Math.Max(110, width * 17 / 100);
            lvAudit.Columns[2].Width = Math.Max(125, width * 20 / 100);
            // Details takes whatever the first three columns (57%) leave, with a minimum of 280.
            lvAudit.Columns[3].Width = Math.Max(280, width - lvAudit.Columns[0].Width - lvAudit.Columns[1].Width - lvAudit.Columns[2].Width);
        }

        private long ResolveStoreId(MySqlConnection conn)
        {
            return PosSchema.ResolveStoreIdOrFirst(conn, AppSession.StoreCode);
        }
    }
}
