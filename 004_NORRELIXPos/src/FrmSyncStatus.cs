/*
 * Shows a plain-text snapshot of the current session and of store activity counts from the
 * database. LoadStatus builds the whole report in a StringBuilder: first AppSession values, then
 * eight COUNT queries run through AppendScalar over one shared connection. It then replaces the
 * text box contents in a single assignment. LoadStatus runs once during construction and again on
 * every Refresh click or Enter press. A connection failure marks the database section offline,
 * while a single failing query marks only its own line unavailable.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    public class FrmSyncStatus : Form
    {
        private IContainer components;
        /// <summary>
        /// Monospaced and unwrapped so the report lines stay aligned and long error messages scroll
        /// sideways.
        /// </summary>
        private readonly TextBox txtStatus = new TextBox();
        private readonly Button btnRefresh = new Button();

        public FrmSyncStatus()
        {
            // Runs first because the settings below overwrite its size, title and scaling mode.
            InitializeComponent();

            Text = "Sync Status";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(760, 620);
            MinimumSize = new Size(560, 420);

            // The text row takes all spare height and the button row sizes to its content.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            txtStatus.Dock = DockStyle.Fill;
            txtStatus.Margin = new Padding(0);
            txtStatus.Multiline = true;
            txtStatus.ReadOnly = true;
            txtStatus.WordWrap = false;
            txtStatus.ScrollBars = ScrollBars.Both;
            txtStatus.Font = new Font("Consolas", 10f, FontStyle.Regular, GraphicsUnit.Point);
            txtStatus.BackColor = SystemColors.Window;
            txtStatus.BorderStyle = BorderStyle.FixedSingle;
            txtStatus.HideSelection = false;

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(110, 38);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point);
            btnRefresh.Click += (s, e) => LoadStatus();

            var btnClose = new Button
            {
                Text = "Close",
                Size = new Size(110, 38),
                Margin = new Padding(8, 0, 0, 0),
                DialogResult = DialogResult.Cancel
            };
            btnClose.Click += (s, e) => Close();

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            // Right-to-left flow puts Close rightmost with Refresh to its left.
            buttons.Controls.Add(btnClose);
            buttons.Controls.Add(btnRefresh);

            root.Controls.Add(txtStatus, 0, 0);
            root.Controls.Add(buttons, 0, 1);

            Controls.Clear();
            Controls.Add(root);

            // Enter reloads the report and Esc closes the window.
            AcceptButton = btnRefresh;
            CancelButton = btnClose;

            // Fills the report before the window appears. The Shown handler then moves the caret
            // to position 0 and scrolls there, so the view opens at the header.
            LoadStatus();
            Shown += (s, e) =>
            {
                txtStatus.SelectionStart = 0;
                txtStatus.SelectionLength = 0;
                txtStatus.ScrollToCaret();
                txtStatus.Focus();
            };
        }

        private void LoadStatus()
        {
            var sb = new StringBuilder();
            sb.AppendLine("PrinoRia Status");
            sb.AppendLine(new string('-', 40));
            sb.AppendLine($"Store: {AppSession.StoreCode}");
            sb.AppendLine($"POS: {AppSession.PosCode}");
            sb.AppendLine($"Cashier: {AppSession.CashierCode}");
            sb.AppendLine($"Shift Open: {AppSession.ShiftOpen}");
            sb.AppendLine($"Shift Id: {AppSession.ShiftId}");
            sb.AppendLine($"Last Receipt: {AppSession.LastReceiptNo}");
            // DateTime.MinValue means no receipt yet and prints as "-".
            sb.AppendLine($"Last Receipt At: {(AppSession.LastReceiptAt == DateTime.MinValue ? "-" : AppSession.LastReceiptAt.ToString("yyyy-MM-dd HH:mm"))}");
            sb.AppendLine($"Held Sales: {AppSession.HeldSales.Count}");
            // A non-positive id means no active web order, so "-" is printed instead of its
            // number.
            sb.AppendLine($"Active Web Order: {(AppSession.ActiveWebOrderId > 0 ? AppSession.ActiveWebOrderNo : "-")}");
            sb.AppendLine();

            try
            {
                // The connection is disposed after all eight queries. If opening it or resolving
                // the store id throws, the lines already appended stay, followed by "DB: Offline"
                // and the message. For example, a failure in ResolveStoreId leaves "DB: Connected"
                // just above "DB: Offline".
                using (var conn = PosDatabase.OpenConnection())
                {
                    sb.AppendLine("DB: Connected");
                    // Every count below is filtered by this one id.
                    var storeId = ResolveStoreId(conn);
                    sb.AppendLine($"Store Id: {storeId}");

                    AppendScalar(sb, conn, "New Web Orders", @"
SELECT COUNT(*) FROM web_orders
WHERE store_id=@sid AND status='new';", storeId);

                    AppendScalar(sb, conn, "Web Orders In POS", @"
SELECT COUNT(*) FROM web_orders
WHERE store_id=@sid AND status='in_pos';", storeId);

                    AppendScalar(sb, conn, "Web Orders Ready for POS", @"
SELECT COUNT(*) FROM web_orders
WHERE store_id=@sid AND status='ready_for_pos';", storeId);

                    AppendScalar(sb, conn, "Packing New", @"
SELECT COUNT(*) FROM packing_orders
WHERE store_id=@sid AND status='new';", storeId);

                    AppendScalar(sb, conn, "Packing In Progress", @"
SELECT COUNT(*) FROM packing_orders
WHERE store_id=@sid AND status='in_progress';", storeId);

                    AppendScalar(sb, conn, "Packing Packed", @"
SELECT COUNT(*) FROM packing_orders
WHERE store_id=@sid AND status='packed';", storeId);

                    // CURDATE() is the database server's current date, so "today" follows the
                    // server's clock, not the workstation's.
                    AppendScalar(sb, conn, "Today's Sales", @"
SELECT COUNT(*) FROM sales
WHERE store_id=@sid AND DATE(created_at)=CURDATE();", storeId);

                    AppendScalar(sb, conn, "Today's Cash Movements", @"
SELECT COUNT(*) FROM cash_movements
WHERE store_id=@sid AND DATE(created_at)=CURDATE();", storeId);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("DB: Offline");
                sb.AppendLine(ex.Message);
            }

            // The report replaces the previous text in one assignment, so a refresh never shows a
            // half-built report.
            txtStatus.Text = sb.ToString();
        }

        private void AppendScalar(StringBuilder sb, MySql.Data.MySqlClient.MySqlConnection conn, string label, string sql, long storeId)
        {
            try
            {
                using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@sid", storeId);
                    var value = cmd.ExecuteScalar();
                    // A null result is printed as 0, and Convert.ToInt64 accepts whatever boxed
                    // numeric type the driver returns. A result of 3 prints "Packing New: 3".
                    sb.AppendLine($"{label}: {Convert.ToInt64(value ?? 0)}");
                }
            }
            catch (Exception ex)
            {
                // The error is swallowed into the report line so the caller can continue with the
                // next query.
                sb.AppendLine($"{label}: unavailable ({ex.Message})");
            }
        }

        private long ResolveStoreId(MySql.Data.MySqlClient.MySqlConnection conn)
        {
            // Looks up the store id from the session's store code using the already-open
            // connection.
            return PosSchema.ResolveStoreIdOrFirst(conn, AppSession.StoreCode);
        }

        /// <summary>
        /// Child controls are disposed by the base Form; only the components container is released
        /// here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Its size, title and scaling mode are overwritten by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(900, 600);
            Text = "SyncStatus";
        }
    }
}
