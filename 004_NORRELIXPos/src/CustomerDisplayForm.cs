/*
 * Drives a second, shopper-facing till screen and a small lay-by customer dialog.
 * FrmCustomerDisplay builds its panels and labels once, in the constructor. The owner then pushes
 * whole snapshots through Render, and ShowMessage changes only the status line. Resize and Shown
 * events run ApplyResponsiveLayout, which picks one of three size tiers and rescales paddings, row
 * heights, column splits and fonts. List resizes re-run ApplyListViewColumns so the four basket
 * columns always fit. FrmLayByCustomer is a modal dialog that stays open until a name and a phone
 * are both filled in, then exposes them trimmed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    /// <summary>
    /// Every label is a field rather than a local, because Render and ApplyResponsiveLayout both
    /// reach them directly after construction. The panel fields exist so the responsive code can
    /// rescale their padding and styles later.
    /// </summary>
    internal sealed class FrmCustomerDisplay : Form
    {
        private readonly TableLayoutPanel _root = new TableLayoutPanel();
        private readonly TableLayoutPanel _headerPanel = new TableLayoutPanel();
        private readonly TableLayoutPanel _totalsPanel = new TableLayoutPanel();
        private readonly Panel _basketPanel = new Panel();
        private readonly Panel _footerPanel = new Panel();
        private readonly Label lblTitle = new Label();
        private readonly Label lblPoweredBy = new Label();
        private readonly Label lblStore = new Label();
        private readonly Label lblCashier = new Label();
        private readonly Label lblMode = new Label();
        private readonly Label lblStatus = new Label();
        private readonly ListView lvLines = new ListView();
        private readonly Label lblLastItem = new Label();
        private readonly Label lblSubtotal = new Label();
        private readonly Label lblDiscount = new Label();
        private readonly Label lblVat = new Label();
        private readonly Label lblTotal = new Label();
        private readonly Label lblTender = new Label();
        private readonly Label lblChange = new Label();
        private readonly Label lblReceipt = new Label();

        /// <summary>
        /// The layout has to be built and added before the event hooks are attached, because
        /// ApplyListViewColumns indexes columns 0 to 3 and ApplyResponsiveLayout indexes column and
        /// row styles that only exist after BuildRootLayout.
        /// </summary>
        public FrmCustomerDisplay()
        {
            Text = "Customer Display";
            ClientSize = new Size(1024, 640);
            MinimumSize = new Size(760, 520);
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = true;
            MaximizeBox = true;
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            TopMost = false;
            BackColor = Color.FromArgb(244, 247, 242);
            AutoScaleMode = AutoScaleMode.Dpi;

            BuildRootLayout();
            Controls.Add(_root);

            // Resize and Shown both re-run the tiering, so the first visible frame already matches
            // the real client size rather than the design-time values.
            Resize += (s, e) => ApplyResponsiveLayout();
            Shown += (s, e) => ApplyResponsiveLayout();
            // The list refits its columns on every resize of its own, which also covers size
            // changes caused by padding shifts inside the form.
            lvLines.Resize += (s, e) => ApplyListViewColumns();
        }

        /// <summary>
        /// Replaces everything shown with one snapshot; a null state is ignored and leaves the
        /// previous screen in place. Blank text fields fall back to fixed defaults, so a partly
        /// filled state still gives readable labels.
        /// </summary>
        public void Render(CustomerDisplayState state)
        {
            if (state == null) return;

            lblTitle.Text = string.IsNullOrWhiteSpace(state.ProductName) ? "PrinoRia" : state.ProductName;
            lblPoweredBy.Text = "Powered by Caldavel";
            lblStore.Text = string.IsNullOrWhiteSpace(state.StoreName)
                ? "Store: " + state.StoreCode + "   POS: " + state.PosCode
                : "Store: " + state.StoreCode + " - " + state.StoreName + "   POS: " + state.PosCode;
            lblCashier.Text = "Cashier: " + (string.IsNullOrWhiteSpace(state.CashierName) ? "---" : state.CashierName);
            lblMode.Text = string.IsNullOrWhiteSpace(state.Mode) ? "SALE" : state.Mode;
            lblStatus.Text = string.IsNullOrWhiteSpace(state.StatusMessage) ? "READY" : state.StatusMessage;

            // BeginUpdate and the EndUpdate in finally stop flicker while rows change, and they
            // make sure the list repaints again even if a line throws part way through.
            lvLines.BeginUpdate();
            try
            {
                // Existing rows are reused in place and only the surplus is added or removed. For
                // example, if 5 rows are shown and 3 lines arrive, rows 0 to 2 are overwritten,
                // then rows 4 and 3 are removed from the end. A null Lines clears the list.
                var lines = state.Lines ?? Enumerable.Empty<CustomerDisplayLine>();
                int i = 0;
                foreach (var line in lines)
                {
                    ListViewItem item;
                    if (i < lvLines.Items.Count)
                    {
                        item = lvLines.Items[i];
                    }
                    else
                    {
                        // A new row gets three empty sub-items up front, because the code below
                        // writes SubItems[1] to [3] by index. Without them those writes would
                        // fail.
                        item = new ListViewItem();
                        item.SubItems.Add(string.Empty);
                        item.SubItems.Add(string.Empty);
                        item.SubItems.Add(string.Empty);
                        lvLines.Items.Add(item);
                    }

                    item.Text = line.Description ?? string.Empty;
                    // "0.##" drops trailing zeros, so a quantity of 3 shows as "3" and 1.333 shows
                    // as "1.33". The money columns always show two decimals.
                    item.SubItems[1].Text = line.Qty.ToString("0.##");
                    item.SubItems[2].Text = line.UnitPrice.ToString("0.00");
                    item.SubItems[3].Text = line.LineTotal.ToString("0.00");
                    i++;
                }

                while (lvLines.Items.Count > i)
                {
                    lvLines.Items.RemoveAt(lvLines.Items.Count - 1);
                }
            }
            finally
            {
                lvLines.EndUpdate();
            }

            // The banner uses this priority: a last scanned line with a description wins;
            // otherwise an empty or null basket shows a welcome; otherwise a generic
            // basket-updated note.
            if (state.LastScannedLine != null && !string.IsNullOrWhiteSpace(state.LastScannedLine.Description))
                lblLastItem.Text = string.Format("Last item: {0}  x{1:0.##}", state.LastScannedLine.Description, state.LastScannedLine.Qty);
            else if ((state.Lines?.Count ?? 0) == 0)
                lblLastItem.Text = "Welcome";
            else
                lblLastItem.Text = "Basket updated";

            lblSubtotal.Text = state.Subtotal.ToString("0.00");
            lblDiscount.Text = state.Discount.ToString("0.00");
            lblVat.Text = state.Vat.ToString("0.00");
            lblTotal.Text = state.Total.ToString("0.00");
            // The tender label uses TenderCode as its caption when one is given, for example
            // "CARD: 150.00". A missing amount shows a dash.
            if (state.TenderedAmount.HasValue)
                lblTender.Text = string.Format("{0}: {1:0.00}", string.IsNullOrWhiteSpace(state.TenderCode) ? "Paid" : state.TenderCode, state.TenderedAmount.Value);
            else
                lblTender.Text = "Paid: -";

            // BalanceDue takes precedence over ChangeAmount, so a partly paid sale shows what is
            // still owed even if a change value is also set.
            if (state.BalanceDue.HasValue)
                lblChange.Text = string.Format("Balance Due: {0:0.00}", state.BalanceDue.Value);
            else if (state.ChangeAmount.HasValue)
                lblChange.Text = string.Format("Change: {0:0.00}", state.ChangeAmount.Value);
            else
                lblChange.Text = "Change: -";
            // A completed sale beats an active order number. The receipt number is added only when
            // one is present.
            if (state.SaleCompleted)
                lblReceipt.Text = string.IsNullOrWhiteSpace(state.ReceiptNo) ? "Thank you" : "Thank you - Receipt " + state.ReceiptNo;
            else if (!string.IsNullOrWhiteSpace(state.ActiveOrderNo))
                lblReceipt.Text = "Order: " + state.ActiveOrderNo;
            else
                lblReceipt.Text = "Powered by Caldavel";
        }

        /// <summary>
        /// Changes only the status line. The next Render call overwrites it with the state's
        /// StatusMessage, or READY.
        /// </summary>
        public void ShowMessage(string message)
        {
            lblStatus.Text = string.IsNullOrWhiteSpace(message) ? "READY" : message;
        }

        /// <summary>
        /// The root is a 2x3 grid: a fixed header row, a percent middle row that takes all
        /// remaining height, and a fixed footer row. Header and footer span both columns, while the
        /// middle row splits into basket and totals. The starting sizes equal the widest tier in
        /// ApplyResponsiveLayout. SuspendLayout and ResumeLayout in finally batch the work into a
        /// single layout pass.
        /// </summary>
        private void BuildRootLayout()
        {
            _root.SuspendLayout();
            try
            {
                _root.Dock = DockStyle.Fill;
                _root.Margin = new Padding(0);
                _root.Padding = new Padding(0);
                _root.ColumnCount = 2;
                _root.RowCount = 3;
                _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66F));
                _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
                _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 112F));
                _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90F));

                var header = BuildHeaderPanel();
                var basket = BuildBasketPanel();
                var totals = BuildTotalsPanel();
                var footer = BuildFooterPanel();

                _root.Controls.Add(header, 0, 0);
                _root.SetColumnSpan(header, 2);
                _root.Controls.Add(basket, 0, 1);
                _root.Controls.Add(totals, 1, 1);
                _root.Controls.Add(footer, 0, 2);
                _root.SetColumnSpan(footer, 2);
            }
            finally
            {
                _root.ResumeLayout(true);
            }
        }

        /// <summary>
        /// The header grid has three fixed rows: title with mode on the right, store with cashier
        /// on the right, and a full-width tagline. The row heights and column split set here are
        /// the wide-tier values that ApplyResponsiveLayout swaps later.
        /// </summary>
        private Control BuildHeaderPanel()
        {
            _headerPanel.Dock = DockStyle.Fill;
            _headerPanel.Margin = new Padding(0);
            _headerPanel.Padding = new Padding(24, 16, 24, 12);
            _headerPanel.ColumnCount = 2;
            _headerPanel.RowCount = 3;
            _headerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68F));
            _headerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            _headerPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            _headerPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            _headerPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            _headerPanel.BackColor = Color.White;

            // AutoSize is off and AutoEllipsis is on for every header label, so long store or
            // cashier names are clipped with an ellipsis instead of pushing the grid cells wider.
            lblTitle.AutoSize = false;
            lblTitle.Dock = DockStyle.Fill;
            lblTitle.Margin = new Padding(0);
            lblTitle.TextAlign = ContentAlignment.MiddleLeft;
            lblTitle.AutoEllipsis = true;
            lblTitle.Text = "PrinoRia";

            lblPoweredBy.AutoSize = false;
            lblPoweredBy.Dock = DockStyle.Fill;
            lblPoweredBy.Margin = new Padding(0);
            lblPoweredBy.ForeColor = Color.FromArgb(110, 118, 128);
            lblPoweredBy.TextAlign = ContentAlignment.MiddleLeft;
            lblPoweredBy.AutoEllipsis = true;
            lblPoweredBy.Text = "Powered by Caldavel";

            lblStore.AutoSize = false;
            lblStore.Dock = DockStyle.Fill;
            lblStore.Margin = new Padding(0);
            lblStore.TextAlign = ContentAlignment.MiddleLeft;
            lblStore.AutoEllipsis = true;

            lblCashier.AutoSize = false;
            lblCashier.Dock = DockStyle.Fill;
            lblCashier.Margin = new Padding(8, 0, 0, 0);
            lblCashier.ForeColor = Color.FromArgb(70, 80, 90);
            lblCashier.TextAlign = ContentAlignment.MiddleRight;
            lblCashier.AutoEllipsis = true;

            lblMode.AutoSize = false;
            lblMode.Dock = DockStyle.Fill;
            lblMode.Margin = new Padding(8, 0, 0, 0);
            lblMode.TextAlign = ContentAlignment.MiddleRight;
            lblMode.AutoEllipsis = true;

            _headerPanel.Controls.Add(lblTitle, 0, 0);
            _headerPanel.Controls.Add(lblMode, 1, 0);
            _headerPanel.Controls.Add(lblStore, 0, 1);
            _headerPanel.Controls.Add(lblCashier, 1, 1);
            _headerPanel.Controls.Add(lblPoweredBy, 0, 2);
            _headerPanel.SetColumnSpan(lblPoweredBy, 2);
            return _headerPanel;
        }

        /// <summary>
        /// Inside this plain panel, docking follows child order. The Fill list is added first,
        /// which puts it at the front of the z-order, so the Top status label and the Bottom
        /// last-item label are laid out first and the list fills what is left. Adding the list last
        /// would let it sit underneath the labels.
        /// </summary>
        private Control BuildBasketPanel()
        {
            _basketPanel.Dock = DockStyle.Fill;
            _basketPanel.Margin = new Padding(0);
            _basketPanel.Padding = new Padding(24, 18, 12, 18);

            lblStatus.Dock = DockStyle.Top;
            lblStatus.Height = 30;
            lblStatus.Margin = new Padding(0);
            lblStatus.ForeColor = Color.FromArgb(48, 82, 62);
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.AutoEllipsis = true;
            lblStatus.Text = "READY";

            lblLastItem.Dock = DockStyle.Bottom;
            lblLastItem.Height = 36;
            lblLastItem.Margin = new Padding(0);
            lblLastItem.ForeColor = Color.FromArgb(70, 80, 90);
            lblLastItem.TextAlign = ContentAlignment.MiddleLeft;
            lblLastItem.AutoEllipsis = true;
            lblLastItem.Text = "Welcome";

            lvLines.Dock = DockStyle.Fill;
            lvLines.Margin = new Padding(0);
            lvLines.View = View.Details;
            lvLines.FullRowSelect = true;
            lvLines.GridLines = true;
            lvLines.HideSelection = false;
            lvLines.MultiSelect = false;
            lvLines.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            // These starting widths are replaced as soon as ApplyListViewColumns runs; only the
            // header texts and alignments last.
            lvLines.Columns.Add("Item", 420);
            lvLines.Columns.Add("Qty", 90, HorizontalAlignment.Right);
            lvLines.Columns.Add("Price", 110, HorizontalAlignment.Right);
            lvLines.Columns.Add("Total", 120, HorizontalAlignment.Right);

            _basketPanel.Controls.Add(lvLines);
            _basketPanel.Controls.Add(lblLastItem);
            _basketPanel.Controls.Add(lblStatus);
            return _basketPanel;
        }

        /// <summary>
        /// The totals grid has six rows. Row 3, the grand total, is taller (70 against 46) to fit
        /// its larger bold font. ApplyResponsiveLayout rewrites these heights with the same rule,
        /// so the row order here must stay as it is.
        /// </summary>
        private Control BuildTotalsPanel()
        {
            _totalsPanel.Dock = DockStyle.Fill;
            _totalsPanel.Margin = new Padding(0);
            _totalsPanel.Padding = new Padding(12, 18, 24, 18);
            _totalsPanel.ColumnCount = 2;
            _totalsPanel.RowCount = 6;
            _totalsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48F));
            _totalsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));
            for (int i = 0; i < 6; i++)
            {
                // The special row is picked by index, so a row inserted above Total would need
                // this index and the one in ApplyResponsiveLayout changed together.
                _totalsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 3 ? 70F : 46F));
            }

            AddSummaryRow(_totalsPanel, 0, "Subtotal", lblSubtotal, 16F, FontStyle.Regular);
            AddSummaryRow(_totalsPanel, 1, "Discount", lblDiscount, 16F, FontStyle.Regular);
            AddSummaryRow(_totalsPanel, 2, "VAT", lblVat, 16F, FontStyle.Regular);
            AddSummaryRow(_totalsPanel, 3, "Total", lblTotal, 28F, FontStyle.Bold);
            AddSummaryRow(_totalsPanel, 4, "Tender", lblTender, 16F, FontStyle.Regular);
            AddSummaryRow(_totalsPanel, 5, "Change", lblChange, 16F, FontStyle.Regular);
            return _totalsPanel;
        }

        private Control BuildFooterPanel()
        {
            _footerPanel.Dock = DockStyle.Fill;
            _footerPanel.Margin = new Padding(0);
            _footerPanel.Padding = new Padding(24, 14, 24, 14);
            _footerPanel.BackColor = Color.White;

            lblReceipt.Dock = DockStyle.Fill;
            lblReceipt.Margin = new Padding(0);
            lblReceipt.TextAlign = ContentAlignment.MiddleCenter;
            lblReceipt.Text = "Powered by Caldavel";
            lblReceipt.AutoEllipsis = true;
            _footerPanel.Controls.Add(lblReceipt);
            return _footerPanel;
        }

        /// <summary>
        /// Places a caption in column 0 and the given value label in column 1 of one row. The
        /// caption is created here and kept nowhere else; ApplyResponsiveLayout later finds it
        /// again by its column. The value starts at "0.00" until Render fills it in.
        /// </summary>
        private void AddSummaryRow(TableLayoutPanel panel, int row, string label, Label valueLabel, float valueSize, FontStyle valueStyle)
        {
            var tag = new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            valueLabel.Text = "0.00";
            valueLabel.Dock = DockStyle.Fill;
            valueLabel.Margin = new Padding(0);
            valueLabel.TextAlign = ContentAlignment.MiddleRight;
            valueLabel.AutoEllipsis = true;
            panel.Controls.Add(tag, 0, row);
            panel.Controls.Add(valueLabel, 1, row);

            SetFont(tag, 14F, FontStyle.Bold);
            SetFont(valueLabel, valueSize, valueStyle);
        }

        /// <summary>
        /// Picks a size tier from the client area. compactWidth is set when width &lt; 980 or
        /// height &lt; 700, and veryTight when width &lt; 820 or height &lt; 600, so veryTight
        /// always implies compactWidth. For example, a 1024x640 area is compact only, because of
        /// its height: columns 60/40, header 88, footer 70. A client area with no width or height
        /// is skipped.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            if (w <= 0 || h <= 0) return;

            bool compactWidth = w < 980 || h < 700;
            bool veryTight = w < 820 || h < 600;

            // All three grids are suspended so the many style changes below cause one layout pass.
            // They are resumed in reverse order in finally, so the inner grids are laid out before
            // the root.
            _root.SuspendLayout();
            _headerPanel.SuspendLayout();
            _totalsPanel.SuspendLayout();
            try
            {
                // Restating Percent keeps the Width values below meaning percentages, whatever
                // SizeType the styles held before.
                _root.ColumnStyles[0].SizeType = SizeType.Percent;
                _root.ColumnStyles[1].SizeType = SizeType.Percent;

                if (veryTight)
                {
                    _root.ColumnStyles[0].Width = 58F;
                    _root.ColumnStyles[1].Width = 42F;
                    _root.RowStyles[0].Height = 88F;
                    _root.RowStyles[2].Height = 62F;
                }
                else if (compactWidth)
                {
                    _root.ColumnStyles[0].Width = 60F;
                    _root.ColumnStyles[1].Width = 40F;
                    _root.RowStyles[0].Height = 88F;
                    _root.RowStyles[2].Height = 70F;
                }
                else
                {
                    _root.ColumnStyles[0].Width = 66F;
                    _root.ColumnStyles[1].Width = 34F;
                    _root.RowStyles[0].Height = 112F;
                    _root.RowStyles[2].Height = 90F;
                }

                // Below the root, only two tiers exist. The veryTight case uses the same compact
                // paddings and fonts, and differs only in the root sizes above.
                _headerPanel.ColumnStyles[0].Width = compactWidth ? 62F : 68F;
                _headerPanel.ColumnStyles[1].Width = compactWidth ? 38F : 32F;
                _headerPanel.Padding = compactWidth ? new Padding(14, 10, 14, 8) : new Padding(24, 16, 24, 12);
                _headerPanel.RowStyles[0].Height = compactWidth ? 28F : 34F;
                _headerPanel.RowStyles[1].Height = compactWidth ? 22F : 28F;
                _headerPanel.RowStyles[2].Height = compactWidth ? 18F : 22F;

                _basketPanel.Padding = compactWidth ? new Padding(14, 10, 8, 10) : new Padding(24, 18, 12, 18);
                _totalsPanel.Padding = compactWidth ? new Padding(8, 10, 14, 10) : new Padding(12, 18, 24, 18);
                _footerPanel.Padding = compactWidth ? new Padding(14, 8, 14, 8) : new Padding(24, 14, 24, 14);

                lblStatus.Height = compactWidth ? 24 : 30;
                lblLastItem.Height = compactWidth ? 28 : 36;

                SetFont(lblTitle, compactWidth ? 16F : 22F, FontStyle.Bold);
                SetFont(lblPoweredBy, compactWidth ? 8F : 9F, FontStyle.Regular);
                SetFont(lblStore, compactWidth ? 10F : 12F, FontStyle.Bold);
                SetFont(lblCashier, compactWidth ? 9.5F : 11F, FontStyle.Regular);
                SetFont(lblMode, compactWidth ? 14F : 18F, FontStyle.Bold);
                SetFont(lblStatus, compactWidth ? 10F : 13F, FontStyle.Bold);
                SetFont(lblLastItem, compactWidth ? 10F : 12F, FontStyle.Bold);
                SetFont(lblReceipt, compactWidth ? 11F : 16F, FontStyle.Bold);

                float topSize = compactWidth ? 11F : 14F;
                float secondarySize = compactWidth ? 13F : 16F;
                float totalSize = compactWidth ? 20F : 28F;

                // Only captions sit in column 0 of the totals grid, so this loop restyles the
                // unnamed labels made by AddSummaryRow. The value labels in column 1 are handled
                // by name right after.
                foreach (Control c in _totalsPanel.Controls)
                {
                    var lbl = c as Label;
                    if (lbl == null) continue;
                    if (_totalsPanel.GetPositionFromControl(c).Column == 0)
                    {
                        SetFont(lbl, topSize, FontStyle.Bold);
                    }
                }

                SetFont(lblSubtotal, secondarySize, FontStyle.Regular);
                SetFont(lblDiscount, secondarySize, FontStyle.Regular);
                SetFont(lblVat, secondarySize, FontStyle.Regular);
                SetFont(lblTotal, totalSize, FontStyle.Bold);
                SetFont(lblTender, secondarySize, FontStyle.Regular);
                SetFont(lblChange, secondarySize, FontStyle.Regular);

                for (int i = 0; i < _totalsPanel.RowStyles.Count; i++)
                {
                    // The same rule as BuildTotalsPanel: row 3 is the tall Total row (54 or 70),
                    // and every other row is 34 or 46.
                    _totalsPanel.RowStyles[i].Height = i == 3 ? (compactWidth ? 54F : 70F) : (compactWidth ? 34F : 46F);
                }

                SetFont(lvLines, compactWidth ? 10F : 14F, FontStyle.Regular);
                // Columns are refit here as well, because the list font and the panel paddings
                // just changed even if the list's own Resize has not fired yet.
                ApplyListViewColumns();
            }
            finally
            {
                _totalsPanel.ResumeLayout(true);
                _headerPanel.ResumeLayout(true);
                _root.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Gives the Item column whatever width the three fixed numeric columns leave. Space for a
        /// vertical scrollbar is always reserved, so a long basket does not cause horizontal
        /// scrolling. For example, a 600-pixel list with a 17-pixel scrollbar in the wide tier
        /// gives 600-17-4 = 579, and 579-90-110-120 = 259 for Item.
        /// </summary>
        private void ApplyListViewColumns()
        {
            if (lvLines.Columns.Count < 4)
                return;

            // Both floors (300 overall and 110 for Item) hold on very narrow lists, so there the
            // column widths can add up to more than the visible width.
            int total = Math.Max(300, lvLines.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            // Uses the same thresholds as compactWidth in ApplyResponsiveLayout, read from the
            // form's client size rather than the list's. The two must be changed together to stay
            // in step.
            bool compactWidth = ClientSize.Width < 980 || ClientSize.Height < 700;
            int qtyWidth = compactWidth ? 58 : 90;
            int priceWidth = compactWidth ? 76 : 110;
            int totalWidth = compactWidth ? 84 : 120;
            int itemWidth = Math.Max(110, total - qtyWidth - priceWidth - totalWidth);

            lvLines.Columns[0].Width = itemWidth;
            lvLines.Columns[1].Width = qtyWidth;
            lvLines.Columns[2].Width = priceWidth;
            lvLines.Columns[3].Width = totalWidth;
        }

        /// <summary>
        /// A new Font is created only when the point size (within 0.01) or the style differs.
        /// Repeated resizes with unchanged values then keep the current Font object. Only size and
        /// style are compared; the family is not checked.
        /// </summary>
        private static void SetFont(Control control, float size, FontStyle style)
        {
            if (control.Font != null && Math.Abs(control.Font.SizeInPoints - size) < 0.01F && control.Font.Style == style)
                return;
            control.Font = new Font("Segoe UI", size, style);
        }
    }
    /// <summary>
    /// A modal dialog that collects a lay-by customer's name and phone. The caller reads
    /// CustomerName and CustomerPhone once the dialog returns OK.
    /// </summary>
    internal class FrmLayByCustomer : Form
    {
        private readonly TextBox txtName = new TextBox();
        private readonly TextBox txtPhone = new TextBox();
        private readonly Button btnOk = new Button();
        private readonly Button btnCancel = new Button();

        /// <summary>
        /// Both getters trim their text, so surrounding spaces never reach the caller and an
        /// all-space entry reads as empty.
        /// </summary>
        public string CustomerName { get { return (txtName.Text ?? string.Empty).Trim(); } }
        public string CustomerPhone { get { return (txtPhone.Text ?? string.Empty).Trim(); } }

        /// <summary>
        /// AcceptButton makes Enter go through the OK click and so through Confirm's check.
        /// CancelButton makes Escape go through the cancel button. The Shown handler puts the caret
        /// in the name box with its text selected, ready to type over.
        /// </summary>
        public FrmLayByCustomer()
        {
            Text = "Lay-By Customer";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(420, 240);
            MinimumSize = new Size(390, 220);

            BuildLayout();
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            Shown += (s, e) =>
            {
                txtName.Focus();
                txtName.SelectAll();
            };
        }

        /// <summary>
        /// The single-column grid stacks label, box, label, box, then a 100% spacer row that pushes
        /// the button row to the bottom. All other rows size to their content.
        /// </summary>
        private void BuildLayout()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18),
                ColumnCount = 1,
                RowCount = 6
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lblName = new Label
            {
                Text = "Customer Name",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 6),
                TextAlign = ContentAlignment.BottomLeft
            };
            txtName.Dock = DockStyle.Top;
            txtName.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
            txtName.Margin = new Padding(0, 0, 0, 14);

            var lblPhone = new Label
            {
                Text = "Phone",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 6),
                TextAlign = ContentAlignment.BottomLeft
            };
            txtPhone.Dock = DockStyle.Top;
            txtPhone.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
            txtPhone.Margin = new Padding(0);

            btnOk.Text = "OK";
            btnOk.Size = new Size(100, 36);
            btnOk.Margin = new Padding(8, 0, 0, 0);
            // OK has no DialogResult of its own, so a click only runs Confirm. Confirm decides
            // whether the dialog closes.
            btnOk.Click += (s, e) => Confirm();

            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(100, 36);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            // Setting DialogResult.Cancel here means the dialog returns Cancel whether it is
            // closed by this button or by Escape.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += (s, e) => Close();

            // The flow runs right to left, so Cancel, added first, ends up at the far right with
            // OK to its left.
            var buttonRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0)
            };
            buttonRow.Controls.Add(btnCancel);
            buttonRow.Controls.Add(btnOk);

            root.Controls.Add(lblName, 0, 0);
            root.Controls.Add(txtName, 0, 1);
            root.Controls.Add(lblPhone, 0, 2);
            root.Controls.Add(txtPhone, 0, 3);
            root.Controls.Add(buttonRow, 0, 5);
            Controls.Add(root);
        }

        /// <summary>
        /// Both trimmed fields must be non-blank. If either is blank, a notice is shown, focus
        /// moves to the first missing field (name before phone), and the dialog stays open.
        /// DialogResult is set to OK before Close, so the caller sees OK only after this check
        /// passes.
        /// </summary>
        private void Confirm()
        {
            if (string.IsNullOrWhiteSpace(CustomerName) || string.IsNullOrWhiteSpace(CustomerPhone))
            {
                MessageBox.Show("Enter customer name and phone.", "Lay-By",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (string.IsNullOrWhiteSpace(CustomerName))
                {
                    txtName.Focus();
                }
                else
                {
                    txtPhone.Focus();
                }
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
