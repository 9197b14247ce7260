/*
 * Builds a dashboard form: the constructor lays out a header, a grid of figure cards, a split pane
 * with two recent-activity lists and a refresh button, then fills them by calling LoadData. The
 * value labels and list views are fields created once and reused. The card helpers style them, and
 * each LoadData run overwrites their text and items. LoadData opens one connection and runs six
 * queries in turn, writing each result straight into its control. Two resize lambdas, wired to
 * control events and run again when the form is first shown, keep the split centred and stretch
 * one flexible column in each list.
 */
using System;
using System.Data;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice {
    internal class FrmDashboard : Form {
        /// <summary>
        /// These value labels are styled later by MakeCard or ConfigureBreakdownValue. LoadData
        /// rewrites them by reference on every refresh, so each field must be the same instance
        /// that was placed in the layout.
        /// </summary>
        private readonly Label lblSalesToday = new Label();
        private readonly Label lblGrossSalesToday = new Label();
        private readonly Label lblRefundsToday = new Label();
        private readonly Label lblSalesCount = new Label();
        private readonly Label lblLowStock = new Label();
        private readonly Label lblOpenShifts = new Label();
        private readonly Label lblGrvToday = new Label();
        private readonly ListView lvSales = new ListView();
        private readonly ListView lvGrv = new ListView();
        private readonly Button btnRefresh = new Button();

        public FrmDashboard() {
                        Text = "Dashboard"; BackColor = Color.White; Dock = DockStyle.Fill;
            AutoScaleMode = AutoScaleMode.Dpi; MinimumSize = new Size(760, 520);
            Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
            // Four rows: the header and button rows size to their content, the cards row is fixed
            // at 180 pixels, and the split pane takes all remaining height.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount=4, ColumnCount=1, Padding=new Padding(14), Margin=new Padding(0), BackColor=Color.White };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 180f)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var header = new TableLayoutPanel { Dock=DockStyle.Top, AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink, ColumnCount=1, RowCount=2, Margin=new Padding(0,0,0,12) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f)); header.RowStyles.Add(new RowStyle(SizeType.AutoSize)); header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var title = new Label { Text="Back Office Dashboard", AutoSize=true, Dock=DockStyle.Top, Font=new Font("Segoe UI",18f,FontStyle.Bold,GraphicsUnit.Point), ForeColor=Color.FromArgb(35,45,55), Margin=new Padding(0,0,0,3) };
            var subtitle = new Label { Text="Today’s trading, stock and receiving overview.", AutoSize=true, Dock=DockStyle.Top, ForeColor=Color.DimGray, Margin=new Padding(0) };
            header.Controls.Add(title,0,0); header.Controls.Add(subtitle,0,1);
            // A three-by-two grid. Five cards fill the first five cells, and the gross/refund
            // breakdown takes the last cell (column 2, row 1).
            var cardsTop = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=3, RowCount=2, Margin=new Padding(0,0,0,12), Padding=new Padding(0) };
            cardsTop.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333f)); cardsTop.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333f)); cardsTop.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.334f)); cardsTop.RowStyles.Add(new RowStyle(SizeType.Percent,50f)); cardsTop.RowStyles.Add(new RowStyle(SizeType.Percent,50f));
            cardsTop.Controls.Add(MakeCard("Net Sales Today", lblSalesToday), 0, 0);
            cardsTop.Controls.Add(MakeCard("Transactions Today", lblSalesCount), 1, 0);
            cardsTop.Controls.Add(MakeCard("Low Stock Items", lblLowStock), 2, 0);
            cardsTop.Controls.Add(MakeCard("Open Shifts", lblOpenShifts), 0, 1);
            cardsTop.Controls.Add(MakeCard("GRVs Today", lblGrvToday), 1, 1);
            var breakdownPanel = new TableLayoutPanel { Dock=DockStyle.Fill, Margin=new Padding(6), Padding=new Padding(12), BackColor=Color.FromArgb(248,249,251), ColumnCount=2, RowCount=2 };
            breakdownPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55f)); breakdownPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45f));
            breakdownPanel.RowStyles.Add(new RowStyle(SizeType.Percent,50f)); breakdownPanel.RowStyles.Add(new RowStyle(SizeType.Percent,50f));
            breakdownPanel.Controls.Add(new Label { Text="Gross Sales", Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft }, 0, 0);
            breakdownPanel.Controls.Add(new Label { Text="Returns / Refunds", Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft }, 0, 1);
            // ConfigureBreakdownValue gives these two labels a "0.00" placeholder and right
            // alignment, unlike the cards' left-aligned "0".
            ConfigureBreakdownValue(lblGrossSalesToday); ConfigureBreakdownValue(lblRefundsToday);
            breakdownPanel.Controls.Add(lblGrossSalesToday, 1, 0); breakdownPanel.Controls.Add(lblRefundsToday, 1, 1);
            cardsTop.Controls.Add(breakdownPanel, 2, 1);
            lvSales.Dock=DockStyle.Fill; lvSales.Margin=new Padding(0); lvSales.View=View.Details; lvSales.FullRowSelect=true; lvSales.GridLines=true; lvSales.HideSelection=false; lvSales.MultiSelect=false;
            // These starting widths only hold until resizeColumns runs and replaces them.
            lvSales.Columns.Add("Receipt",170); lvSales.Columns.Add("Time",150); lvSales.Columns.Add("Total",110,HorizontalAlignment.Right);
            lvGrv.Dock=DockStyle.Fill; lvGrv.Margin=new Padding(0); lvGrv.View=View.Details; lvGrv.FullRowSelect=true; lvGrv.GridLines=true; lvGrv.HideSelection=false; lvGrv.MultiSelect=false;
            lvGrv.Columns.Add("Store",80); lvGrv.Columns.Add("GRV No",150); lvGrv.Columns.Add("Supplier",210); lvGrv.Columns.Add("Total",110,HorizontalAlignment.Right); lvGrv.Columns.Add("Date",155);
            var salesPanel = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=2, Padding=new Padding(10), Margin=new Padding(0) };
            salesPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f)); salesPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); salesPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
            salesPanel.Controls.Add(MakeSectionTitle("Recent Sales"),0,0); salesPanel.Controls.Add(lvSales,0,1);
            var grvPanel = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=2, Padding=new Padding(10), Margin=new Padding(0) };
            grvPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f)); grvPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); grvPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
            grvPanel.Controls.Add(MakeSectionTitle("Recent GRVs"),0,0); grvPanel.Controls.Add(lvGrv,0,1);
            // Both minimum sizes are zero, so the only limits on the splitter come from
            // resizeSplit itself.
            var split = new SplitContainer { Dock=DockStyle.Fill, Orientation=Orientation.Vertical, SplitterWidth=6, Panel1MinSize=0, Panel2MinSize=0, Margin=new Padding(0) };
            split.Panel1.Controls.Add(salesPanel); split.Panel2.Controls.Add(grvPanel);
            // Centres the splitter. cw is the width left after the splitter bar, and the method
            // returns early while cw is 1 or less, before layout has happened. For example, at a
            // client width of 806, cw is 800, min is 260 and desired is 400. The second clamp
            // keeps desired inside the panels' minimum-size range, because WinForms rejects an
            // out-of-range SplitterDistance with an exception. The value is assigned only when it
            // differs.
            Action resizeSplit = () => {
                int cw=split.ClientSize.Width-split.SplitterWidth; if(cw<=1) return; int min=Math.Min(260,cw/2); int desired=cw/2; desired=Math.Max(min,Math.Min(desired,cw-min));
                int min1=split.Panel1MinSize; int min2=split.Panel2MinSize; int max=split.ClientSize.Width-min2-split.SplitterWidth;
                if(max>=min1){ desired=Math.Max(min1,Math.Min(desired,max)); if(split.SplitterDistance!=desired) split.SplitterDistance=desired; }
            };
            split.Resize += (s,e)=>resizeSplit();
            // Gives each list a fixed width for every column but one, which takes the leftover
            // width. The leftover is the client width minus the vertical scroll bar and 4 pixels.
            // For example, at a client width of 500 with a 17-pixel scroll bar, width is 479 and
            // Receipt gets 479−150−105 = 224, never less than 130. In the GRV list, Supplier gets
            // width−460 with a floor of 150.
            Action resizeColumns = () => {
                if(lvSales.Columns.Count>=3){ int width=lvSales.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-4; if(width>0){ int timeW=150; int totalW=105; lvSales.Columns[0].Width=Math.Max(130,width-timeW-totalW); lvSales.Columns[1].Width=timeW; lvSales.Columns[2].Width=totalW; } }
                if(lvGrv.Columns.Count>=5){ int width=lvGrv.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-4; if(width>0){ int storeW=75; int grvW=135; int totalW=100; int dateW=150; int supplierW=Math.Max(150,width-storeW-grvW-totalW-dateW); lvGrv.Columns[0].Width=storeW; lvGrv.Columns[1].Width=grvW; lvGrv.Columns[2].Width=supplierW; lvGrv.Columns[3].Width=totalW; lvGrv.Columns[4].Width=dateW; } }
            };
            // Either list resizing reruns the whole lambda, so both lists are relaid out together.
            lvSales.Resize += (s,e)=>resizeColumns(); lvGrv.Resize += (s,e)=>resizeColumns();
            btnRefresh.Text="Refresh"; btnRefresh.Size=new Size(120,40); btnRefresh.Margin=new Padding(8,0,0,0); btnRefresh.Font=new Font("Segoe UI",9f,FontStyle.Bold,GraphicsUnit.Point); btnRefresh.Click += (s,e)=>LoadData();
            var buttonPanel = new FlowLayoutPanel { Dock=DockStyle.Fill, AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink, FlowDirection=FlowDirection.RightToLeft, WrapContents=false, Margin=new Padding(0,12,0,0) };
            buttonPanel.Controls.Add(btnRefresh);
            root.Controls.Add(header,0,0); root.Controls.Add(cardsTop,0,1); root.Controls.Add(split,0,2); root.Controls.Add(buttonPanel,0,3);
            // AcceptButton makes Enter trigger a refresh. Data loads here, before the form is
            // shown, so columns are sized once now and again in Shown.
            Controls.Add(root); AcceptButton = btnRefresh; LoadData(); resizeColumns();
            // Final control sizes are known only once the form is shown, so both layouts are
            // recalculated then.
            Shown += (s,e)=>{ resizeSplit(); resizeColumns(); btnRefresh.Focus(); };
        }

        private Control MakeSectionTitle(string text) => new Label { Text=text, Font=new Font("Segoe UI",11f,FontStyle.Bold,GraphicsUnit.Point), Dock=DockStyle.Top, AutoSize=true, ForeColor=Color.FromArgb(45,55,65), Margin=new Padding(0,0,0,8) };
        /// <summary>
        /// Wraps a caption and the given value label in a shaded two-row panel. It changes the
        /// caller's label in place, setting its text to "0" and its fonts and alignment, and
        /// returns only the panel.
        /// </summary>
        private Control MakeCard(string title, Label valueLabel) {
            var panel = new TableLayoutPanel { Dock=DockStyle.Fill, Margin=new Padding(6), Padding=new Padding(12), BackColor=Color.FromArgb(245,247,250), ColumnCount=1, RowCount=2, ColumnStyles={new ColumnStyle(SizeType.Percent,100f)}, RowStyles={new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent,100f)} };
            var titleLabel = new Label { Text=title, Font=new Font("Segoe UI",9f,FontStyle.Regular,GraphicsUnit.Point), ForeColor=Color.FromArgb(70,80,90), Dock=DockStyle.Top, AutoSize=true, AutoEllipsis=true, Margin=new Padding(0,0,0,4) };
            valueLabel.Text="0"; valueLabel.Font=new Font("Segoe UI",18f,FontStyle.Bold,GraphicsUnit.Point); valueLabel.ForeColor=Color.FromArgb(30,30,30); valueLabel.Dock=DockStyle.Fill; valueLabel.AutoSize=false; valueLabel.TextAlign=ContentAlignment.MiddleLeft; valueLabel.AutoEllipsis=true; valueLabel.Margin=new Padding(0);
            panel.Controls.Add(titleLabel,0,0); panel.Controls.Add(valueLabel,0,1); return panel;
        }
        private static void ConfigureBreakdownValue(Label label) { label.Text="0.00"; label.Dock=DockStyle.Fill; label.TextAlign=ContentAlignment.MiddleRight; label.Font=new Font("Segoe UI",11f,FontStyle.Bold,GraphicsUnit.Point); label.ForeColor=Color.FromArgb(30,30,30); label.AutoEllipsis=true; label.Margin=new Padding(0); }

        /// <summary>
        /// Reloads every figure and list from the database. Everything is reset to zero or emptied
        /// first, so each run starts from blank controls. If a query throws, a warning is shown,
        /// the values written before it stay and everything after it keeps its reset value.
        /// </summary>
        private void LoadData() {
            lblSalesToday.Text="0.00"; lblGrossSalesToday.Text="0.00"; lblRefundsToday.Text="0.00"; lblSalesCount.Text="0"; lblLowStock.Text="0"; lblOpenShifts.Text="0"; lblGrvToday.Text="0"; lvSales.Items.Clear(); lvGrv.Items.Clear();
            try {
                using (var con=DbHelper.Open()) {
                    // One pass over today's completed and return rows gives three figures. The
                    // count covers completed sales only. Gross is the sum of completed totals.
                    // Refunds is the sum of the absolute values of return totals, so a return
                    // counts the same whether its total is stored as negative or positive.
                    // COALESCE turns a day with no rows into 0 instead of NULL.
                    using (var cmd=new MySqlCommand(@"
SELECT
    COUNT(CASE WHEN status = 'completed' THEN 1 END),
    COALESCE(SUM(CASE WHEN status = 'completed' THEN total ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN status = 'return' THEN ABS(total) ELSE 0 END), 0)
FROM sales
WHERE DATE(created_at) = CURDATE()
  AND status IN ('completed', 'return');", con)) {
                        using (var r=cmd.ExecuteReader()) {
                            if (r.Read()) {
                                long count = r.IsDBNull(0) ? 0L : r.GetInt64(0);
                                decimal gross = r.IsDBNull(1) ? 0m : r.GetDecimal(1);
                                decimal refunds = r.IsDBNull(2) ? 0m : r.GetDecimal(2);
                                lblSalesCount.Text = count.ToString();
                                lblGrossSalesToday.Text = gross.ToString("0.00");
                                lblRefundsToday.Text = refunds.ToString("0.00");
                                // Net is gross minus refunds. For example, completed sales of 100
                                // and 50 plus a return of −20 give gross 150.00, refunds 20.00 and
                                // net 130.00.
                                lblSalesToday.Text = (gross - refunds).ToString("0.00");
                            }
                        }
                    }
                    // The LEFT JOIN keeps active, tracked items that have no balance row; their
                    // quantity counts as 0, so they are low whenever min_stock is zero or more.
                    // DISTINCT keeps one row per item, so an item with several low balance rows
                    // is counted once.
                    using (var cmd=new MySqlCommand(@"
SELECT COUNT(*) FROM (
  SELECT DISTINCT s.id
  FROM stock_items s
  LEFT JOIN stock_balances sb ON sb.stock_item_id = s.id
  WHERE s.track_stock=1 AND s.active=1
    AND COALESCE(sb.qty_on_hand, 0) <= s.min_stock
) t;", con)) { var v=cmd.ExecuteScalar(); if (v!=null) lblLowStock.Text=Convert.ToInt64(v).ToString(); }
                    // Counts every shift still open, whatever date it was opened on.
                    using (var cmd=new MySqlCommand("SELECT COUNT(*) FROM shifts WHERE status='open'", con)) { var v=cmd.ExecuteScalar(); if (v!=null) lblOpenShifts.Text=Convert.ToInt64(v).ToString(); }
                    using (var cmd=new MySqlCommand("SELECT COUNT(*) FROM grv_headers WHERE DATE(created_at)=CURDATE()", con)) { var v=cmd.ExecuteScalar(); if (v!=null) lblGrvToday.Text=Convert.ToInt64(v).ToString(); }
                    // Lists the eight newest sales of any status and any date, not just today's
                    // completed ones. Null receipt numbers and times show as blank, and a null
                    // total shows as "0.00".
                    using (var cmd=new MySqlCommand("SELECT sale_no, created_at, total FROM sales ORDER BY created_at DESC LIMIT 8", con)) using (var r=cmd.ExecuteReader()) while(r.Read()){ var item=new ListViewItem(r.IsDBNull(0)?"":r.GetString(0)); item.SubItems.Add(r.IsDBNull(1)?"":r.GetDateTime(1).ToString("yyyy-MM-dd HH:mm")); item.SubItems.Add(r.IsDBNull(2)?"0.00":r.GetDecimal(2).ToString("0.00")); lvSales.Items.Add(item); }
                    // The LEFT JOIN to stores keeps GRVs that have no matching store, showing an
                    // empty store code. Rows are the eight newest GRVs by creation time, across
                    // all dates.
                    using (var cmd=new MySqlCommand(@"
SELECT COALESCE(st.code, ''), gh.grv_no, gh.supplier_name, gh.total, gh.created_at
FROM grv_headers gh
LEFT JOIN stores st ON st.id = gh.store_id
ORDER BY gh.created_at DESC
LIMIT 8", con)) using (var r=cmd.ExecuteReader()) while(r.Read()){ var item=new ListViewItem(r.IsDBNull(0)?"":r.GetString(0)); item.SubItems.Add(r.IsDBNull(1)?"":r.GetString(1)); item.SubItems.Add(r.IsDBNull(2)?"":r.GetString(2)); item.SubItems.Add(r.IsDBNull(3)?"0.00":r.GetDecimal(3).ToString("0.00")); item.SubItems.Add(r.IsDBNull(4)?"":r.GetDateTime(4).ToString("yyyy-MM-dd HH:mm")); lvGrv.Items.Add(item); }
                }
            } catch (Exception ex) { MessageBox.Show("Could not load dashboard data: " + ex.Message, "Dashboard", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
