/*
 * Runs a modal tender step: the cashier chooses a payment method, builds an amount, sees change or
 * balance due, and confirms. The constructor first calls InitializeComponent to create and wire
 * the controls, then moves them into a resizable table layout and builds the keypad. OnShown reads
 * TotalDue, IsRefund and any refund account, then picks the starting method. SetTenderMethod is
 * the single mode switch that locks or unlocks input. The keypad and quick buttons edit the
 * _amountText buffer and copy it into txtTendered. After each change, UpdateChangeDue redraws the
 * change label and RaiseTenderPreview notifies listeners. btnOk_Click validates the input, then
 * sets TenderedAmount and DialogResult.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    /// <summary>
    /// Callers set TotalDue (and for refunds call SetRefundAccount) before ShowDialog, then read
    /// TenderedAmount, SelectedTenderCode and the account fields once DialogResult is OK.
    /// </summary>
    public class FrmTender : Form
    {
        /// <summary>
        /// OnShown reads this once to fill the labels, so a change made after the form is shown
        /// does not reach the labels. The decimal constructors store it as a positive value.
        /// </summary>
        public decimal TotalDue { get; set; }
        /// <summary>
        /// Written only by btnOk_Click, just before DialogResult becomes OK. For card, account and
        /// refund it equals TotalDue. For cash and lay-by it is the parsed entry, so with a total
        /// of 150 and 200 tendered it holds 200, not the 50 change.
        /// </summary>
        public decimal TenderedAmount { get; private set; }
        /// <summary>
        /// Holds one of "CASH", "CARD", "LAYBY" or "ACCOUNT". All comparisons are exact,
        /// case-sensitive string matches, so a new method code must be added to every check below.
        /// </summary>
        public string SelectedTenderCode { get; private set; } = "CASH";
        /// <summary>
        /// Filled either from the account lookup dialog or from the refund account in OnShown.
        /// btnOk_Click needs it when the method is ACCOUNT on a sale.
        /// </summary>
        public long? SelectedAccountId { get; private set; }
        public string? SelectedAccountName { get; private set; }
        public bool IsRefund { get; private set; }
        /// <summary>
        /// Holds the value from SetRefundAccount until OnShown copies it into the public selection.
        /// It only has an effect when IsRefund is true.
        /// </summary>
        private long? _refundAccountId;
        private string? _refundAccountName;
        /// <summary>
        /// Keypad and quick-button buffer, always written in invariant-culture form. Each handler
        /// copies it into txtTendered. Typing straight into the text box does not update this
        /// buffer, so the next keypad press rebuilds the text from the buffer alone.
        /// </summary>
        private string _amountText = string.Empty;
        /// <summary>
        /// Captured in OnShown and used to restore the label after lay-by or refund wording has
        /// replaced it.
        /// </summary>
        private string _defaultChangeLabel = "Change Due:";
        /// <summary>
        /// Created here rather than in InitializeComponent, so its Click handler is attached in the
        /// constructor instead of with the other method buttons.
        /// </summary>
        private readonly Button btnAccount = new Button();
        /// <summary>
        /// Raised after every method or amount change. The event args use null for any value that
        /// does not apply or could not be parsed.
        /// </summary>
        internal event EventHandler<TenderPreviewEventArgs>? TenderPreviewChanged;

        private System.ComponentModel.IContainer? components;
        private Panel? leftPanel;
        private Panel? rightPanel;
        private Label? lblMethod;
        private Button? btnCash;
        private Button? btnCard;
        private Button? btnLayBy;
        private Label? lblTotalLabel;
        private Label? lblTotalValue;
        private Label? lblChangeLabel;
        private Label? lblChangeValue;
        private Label? lblTenderLabel;
        private TextBox? txtTendered;
        private FlowLayoutPanel? quickPanel;
        private Button? btnQuick20;
        private Button? btnQuick50;
        private Button? btnQuick100;
        private Button? btnQuick200;
        private TableLayoutPanel? keypadLayout;
        private Button? btnOk;
        private Button? btnCancel;

        public FrmTender()
        {
            // Must run first: it creates every control field used below and attaches the Click and
            // TextChanged handlers that this code does not attach again.
            InitializeComponent();
            Text = "Tender";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            // These settings replace the fixed-dialog size, scaling and border values that
            // InitializeComponent assigned.
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(820, 680);
            MinimumSize = new Size(680, 560);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // Five stacked rows: totals, method buttons, amount entry, the quick-amount and keypad
            // area (which takes all spare height), and the action buttons.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(14),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var totalsTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(14),
                Margin = new Padding(0, 0, 0, 12)
            };
            totalsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            totalsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            totalsTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            totalsTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lblTotalLabel = new Label
            {
                Text = "Total Due",
                AutoSize = true,
                Dock = DockStyle.Top,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Margin = new Padding(0, 0, 8, 4)
            };
            // The value label came from InitializeComponent with AutoSize on. Turning AutoSize off
            // here lets the fixed 46-pixel height hold the 22-point text.
            lblTotalValue.Dock = DockStyle.Top;
            lblTotalValue.AutoSize = false;
            lblTotalValue.Height = 46;
            lblTotalValue.TextAlign = ContentAlignment.MiddleLeft;
            lblTotalValue.Font = new Font("Segoe UI", 22F, FontStyle.Bold);
            lblTotalValue.Margin = new Padding(0, 0, 8, 0);

            lblChangeLabel.Dock = DockStyle.Top;
            lblChangeLabel.AutoSize = true;
            lblChangeLabel.Text = "Change Due:";
            lblChangeLabel.TextAlign = ContentAlignment.MiddleRight;
            lblChangeLabel.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblChangeLabel.Margin = new Padding(8, 0, 0, 4);

            lblChangeValue.Dock = DockStyle.Top;
            lblChangeValue.AutoSize = false;
            lblChangeValue.Height = 46;
            lblChangeValue.TextAlign = ContentAlignment.MiddleRight;
            lblChangeValue.Font = new Font("Segoe UI", 22F, FontStyle.Bold);
            lblChangeValue.Margin = new Padding(8, 0, 0, 0);

            // Captions go in row 0 and values in row 1, with Total on the left and Change on the
            // right.
            totalsTable.Controls.Add(lblTotalLabel, 0, 0);
            totalsTable.Controls.Add(lblChangeLabel, 1, 0);
            totalsTable.Controls.Add(lblTotalValue, 0, 1);
            totalsTable.Controls.Add(lblChangeValue, 1, 1);

            var totalsBox = new GroupBox
            {
                Text = "Sale Total",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 12)
            };
            totalsBox.Controls.Add(totalsTable);

            var methodTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 1,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };
            methodTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            methodTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            methodTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            methodTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            // A single row with a fixed 52-pixel height, so the four method buttons keep their
            // size when the window is resized.
            methodTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));

            // Gives the four method buttons the same fill, margin and bold font, replacing the
            // fixed sizes set in InitializeComponent.
            Action<Button> styleMethodButton = button =>
            {
                button.Dock = DockStyle.Fill;
                button.Margin = new Padding(5);
                button.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            };
            styleMethodButton(btnCash);
            styleMethodButton(btnCard);
            styleMethodButton(btnLayBy);
            styleMethodButton(btnAccount);

            btnCash.Text = "Cash";
            btnCard.Text = "Card";
            btnLayBy.Text = "Lay-By";
            btnAccount.Text = "Account";
            // Cash, Card and Lay-By had their Click handlers attached in InitializeComponent. Only
            // the account button needs one here.
            btnAccount.Click += btnAccount_Click;
            methodTable.Controls.Add(btnCash, 0, 0);
            methodTable.Controls.Add(btnCard, 1, 0);
            methodTable.Controls.Add(btnLayBy, 2, 0);
            methodTable.Controls.Add(btnAccount, 3, 0);

            var methodBox = new GroupBox
            {
                Text = "Tender Method",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 12)
            };
            methodBox.Controls.Add(methodTable);

            var amountTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            // The caption column is fixed at 180 pixels and the amount box takes the remaining
            // width.
            amountTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            amountTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            amountTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lblTenderLabel.Dock = DockStyle.Fill;
            lblTenderLabel.AutoSize = false;
            lblTenderLabel.Text = "Tendered Amount:";
            lblTenderLabel.TextAlign = ContentAlignment.MiddleLeft;
            lblTenderLabel.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblTenderLabel.Margin = new Padding(0, 4, 12, 0);

            txtTendered.Dock = DockStyle.Fill;
            txtTendered.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
            txtTendered.TextAlign = HorizontalAlignment.Right;
            txtTendered.Margin = new Padding(0);
            txtTendered.SelectAll();

            amountTable.Controls.Add(lblTenderLabel, 0, 0);
            amountTable.Controls.Add(txtTendered, 1, 0);

            var amountBox = new GroupBox
            {
                Text = "Amount",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 12)
            };
            amountBox.Controls.Add(amountTable);

            var tenderPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // Quick amounts get 38% of the width and the keypad gets 62%.
            tenderPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            tenderPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
            tenderPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            quickPanel.Dock = DockStyle.Fill;
            quickPanel.AutoScroll = true;
            quickPanel.WrapContents = true;
            quickPanel.FlowDirection = FlowDirection.LeftToRight;
            quickPanel.Padding = new Padding(8);
            quickPanel.Margin = new Padding(0, 0, 6, 0);

            // InitializeComponent already put the four quick buttons in quickPanel, so this loop
            // enlarges them to 100 by 46 for touch use.
            foreach (Control control in quickPanel.Controls)
            {
                if (control is Button b)
                {
                    b.Width = 100;
                    b.Height = 46;
                    b.Margin = new Padding(5);
                    b.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
                }
            }

            var quickBox = new GroupBox
            {
                Text = "Quick Amounts",
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 6, 0)
            };
            quickBox.Controls.Add(quickPanel);

            // InitializeComponent already added four column styles and four row styles. The Clear
            // calls stop this code from doubling them to eight.
            keypadLayout.Dock = DockStyle.Fill;
            keypadLayout.ColumnCount = 4;
            keypadLayout.RowCount = 4;
            keypadLayout.Margin = new Padding(0);
            keypadLayout.Padding = new Padding(4);
            keypadLayout.ColumnStyles.Clear();
            keypadLayout.RowStyles.Clear();
            for (var c = 0; c < 4; c++)
                keypadLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            for (var r = 0; r < 4; r++)
                keypadLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));

            var keypadBox = new GroupBox
            {
                Text = "Keypad",
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                Margin = new Padding(6, 0, 0, 0)
            };
            keypadBox.Controls.Add(keypadLayout);

            tenderPanel.Controls.Add(quickBox, 0, 0);
            tenderPanel.Controls.Add(keypadBox, 1, 0);

            btnOk.Text = "Complete Tender";
            btnOk.Size = new Size(165, 44);
            btnOk.Margin = new Padding(8, 0, 0, 0);
            btnOk.Font = new Font("Segoe UI", 10F, FontStyle.Bold);

            // This Cancel button is the one placed on screen and set as CancelButton. Its
            // DialogResult.Cancel and its Close handler both end the dialog without touching
            // TenderedAmount.
            var btnCancel = new Button
            {
                Text = "Cancel",
                Size = new Size(115, 44),
                Margin = new Padding(8, 0, 0, 0),
                DialogResult = DialogResult.Cancel
            };
            btnCancel.Click += (s, e) => Close();

            // With RightToLeft flow, the first control added (Cancel) sits at the far right and
            // Complete Tender appears to its left.
            var actionPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 12, 0, 0)
            };
            actionPanel.Controls.Add(btnCancel);
            actionPanel.Controls.Add(btnOk);

            root.Controls.Add(totalsBox, 0, 0);
            root.Controls.Add(methodBox, 0, 1);
            root.Controls.Add(amountBox, 0, 2);
            root.Controls.Add(tenderPanel, 0, 3);
            root.Controls.Add(actionPanel, 0, 4);

            // Removes leftPanel and rightPanel from InitializeComponent. The controls moved out of
            // them above now belong to the new tables, so only the empty panels are dropped.
            Controls.Clear();
            Controls.Add(root);
            // Makes Enter run btnOk_Click, which performs the same validation as clicking the
            // button.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            // Runs last so the keypad buttons fill keypadLayout after its styles have been reset.
            BuildKeypad();
        }

        public FrmTender(decimal totalDue) : this()
        {
            // A negative sale total such as -150 is shown and charged as 150. Whether it is a
            // refund is carried by IsRefund, not by the sign.
            TotalDue = Math.Abs(totalDue);
        }

        public FrmTender(decimal totalDue, bool isRefund) : this()
        {
            TotalDue = Math.Abs(totalDue);
            IsRefund = isRefund;
        }

        /// <summary>
        /// Must be called before the form is shown, because OnShown is the only place that reads
        /// these fields. A null name is stored as an empty string.
        /// </summary>
        public void SetRefundAccount(long accountId, string accountName)
        {
            _refundAccountId = accountId;
            _refundAccountName = accountName ?? "";
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The labels use the current culture, while the input buffer always uses invariant
            // formatting.
            lblTotalValue.Text = TotalDue.ToString("0.00");
            lblChangeValue.Text = "0.00";
            // Must run before the refund branch rewrites the label, so the saved default stays
            // "Change Due:" even in refund mode.
            _defaultChangeLabel = lblChangeLabel.Text;
            if (IsRefund)
            {
                Text = "Refund";
                btnLayBy.Enabled = false;
                btnAccount.Enabled = false;
                btnOk.Text = "Complete Refund";
                lblTenderLabel.Text = "Refund Amount:";
                lblChangeLabel.Text = "Refund Amount:";
            }
            // A refund to an account disables Cash and Card and leaves Account as the only enabled
            // method. It is then preselected, which fills in the total and locks input.
            if (IsRefund && _refundAccountId.HasValue)
            {
                SelectedAccountId = _refundAccountId;
                SelectedAccountName = _refundAccountName;
                btnCash.Enabled = false;
                btnCard.Enabled = false;
                btnAccount.Enabled = true;
                SetTenderMethod("ACCOUNT");
            }
            else
                SetTenderMethod("CASH");
            // The input box gets focus and a first preview is raised, so listeners see the
            // starting state before any key is pressed.
            txtTendered.Focus();
            RaiseTenderPreview();
        }

        /// <summary>
        /// Refunds and card sales return TotalDue without reading the text box. An account sale
        /// also needs a chosen account. Cash and lay-by are parsed and range-checked, and on
        /// failure the dialog stays open with the text selected for re-entry.
        /// </summary>
        private void btnOk_Click(object? sender, EventArgs e)
        {
            if (IsRefund)
            {
                // Accepts the three methods a refund can use. SetTenderMethod already refuses
                // LAYBY while IsRefund is true.
                if (SelectedTenderCode != "CASH" && SelectedTenderCode != "CARD" && SelectedTenderCode != "ACCOUNT")
                {
                    MessageBox.Show("Select the required refund method.", "Refund");
                    return;
                }
                // The refund amount is always the full total; the read-only text box is not read.
                TenderedAmount = TotalDue;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            var raw = txtTendered.Text ?? _amountText;
            // A card payment is taken as exactly the total, so no change is calculated and
            // whatever the text box shows is ignored.
            if (SelectedTenderCode == "CARD")
            {
                TenderedAmount = TotalDue;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            if (SelectedTenderCode == "ACCOUNT")
            {
                if (!SelectedAccountId.HasValue)
                {
                    MessageBox.Show("Select a customer account.", "Account Sale");
                    return;
                }
                TenderedAmount = TotalDue;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // Rejects blank, unparseable, zero and negative entries. Only cash and lay-by reach
            // this point.
            if (!TryParseAmount(raw, out var tendered) || tendered <= 0)
            {
                MessageBox.Show("Please enter tendered amount", "Tender");
                txtTendered.SelectAll();
                txtTendered.Focus();
                return;
            }

            // A lay-by deposit may be anything from just above zero up to the full total,
            // inclusive. Cash must be at least the total. With a total of 150: a deposit of 40
            // passes and 200 is rejected; cash of 120 is rejected and 150 passes.
            if (SelectedTenderCode == "LAYBY")
            {
                if (tendered > TotalDue)
                {
                    MessageBox.Show("Lay-By amount cannot exceed total", "Tender");
                    txtTendered.SelectAll();
                    txtTendered.Focus();
                    return;
                }
            }
            else if (tendered < TotalDue)
            {
                MessageBox.Show("Tendered amount must be at least total", "Tender");
                txtTendered.SelectAll();
                txtTendered.Focus();
                return;
            }
            // Stores the gross amount handed over. Any change is left for the caller to work out.
            TenderedAmount = tendered;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCash_Click(object? sender, EventArgs e) => SetTenderMethod("CASH");

        private void btnCard_Click(object? sender, EventArgs e) => SetTenderMethod("CARD");

        /// <summary>
        /// Ignored during a refund. OnShown also disables this button in that mode.
        /// </summary>
        private void btnLayBy_Click(object? sender, EventArgs e) { if (!IsRefund) SetTenderMethod("LAYBY"); }

        /// <summary>
        /// Opens the account lookup as a modal child. Cancelling, or returning without an id, keeps
        /// the current method and any earlier account choice. The lookup form is disposed when the
        /// method ends.
        /// </summary>
        private void btnAccount_Click(object? sender, EventArgs e)
        {
            if (IsRefund)
                return;
            using var lookup = new FrmAccountLookup(true);
            if (lookup.ShowDialog(this) != DialogResult.OK || !lookup.SelectedAccountId.HasValue)
                return;
            SelectedAccountId = lookup.SelectedAccountId;
            SelectedAccountName = lookup.SelectedAccountName;
            // The account is stored before SetTenderMethod runs, because that method builds the
            // "Account: name" caption from SelectedAccountName.
            SetTenderMethod("ACCOUNT");
        }

        /// <summary>
        /// Fires on typing and on every programmatic Text assignment by the keypad, quick buttons
        /// and SetTenderMethod. In the locked modes the change value is fixed, so the typed text is
        /// not parsed.
        /// </summary>
        private void txtTendered_TextChanged(object? sender, EventArgs e)
        {
            if (IsRefund)
            {
                lblChangeValue.Text = TotalDue.ToString("0.00");
                RaiseTenderPreview();
                return;
            }
            if (SelectedTenderCode == "CARD" || SelectedTenderCode == "ACCOUNT")
            {
                lblChangeValue.Text = "0.00";
                RaiseTenderPreview();
                return;
            }
            UpdateChangeDue(txtTendered.Text);
            RaiseTenderPreview();
        }

        /// <summary>
        /// Replaces the buffer with the button's amount instead of adding to it. With a total of
        /// 87.50, pressing R100 sets "100" and the change shows 12.50. Clicks do nothing while the
        /// amount is locked.
        /// </summary>
        private void btnQuick_Click(object? sender, EventArgs e)
        {
            if (IsRefund || SelectedTenderCode == "CARD" || SelectedTenderCode == "ACCOUNT")
                return;
            if (sender is not Button b)
                return;
            // A null caption is treated as empty. A caption matching neither pattern leaves the
            // buffer unchanged but still refreshes the display.
            var text = (b.Text ?? string.Empty).Trim();
            if (text.Equals("Exact", StringComparison.OrdinalIgnoreCase))
                _amountText = TotalDue.ToString("0.00", CultureInfo.InvariantCulture);
            else if (text.StartsWith("R", StringComparison.OrdinalIgnoreCase))
                _amountText = text.TrimStart('R', 'r');
            txtTendered.Text = _amountText;
            // Moves the caret to the end, so anything the cashier types next is added after the
            // amount.
            txtTendered.SelectionStart = txtTendered.Text.Length;
            UpdateChangeDue(txtTendered.Text);
            RaiseTenderPreview();
        }

        /// <summary>
        /// The single place that changes the method. It highlights one button, relabels the input,
        /// and either locks the amount to TotalDue or reopens free entry, then refreshes the
        /// preview.
        /// </summary>
        private void SetTenderMethod(string code)
        {
            // Blocks lay-by during a refund, even when this method is called directly.
            if (IsRefund && code == "LAYBY")
                return;
            SelectedTenderCode = code;
            btnCash.BackColor = SystemColors.Control;
            btnCard.BackColor = SystemColors.Control;
            btnLayBy.BackColor = SystemColors.Control;
            btnAccount.BackColor = SystemColors.Control;
            if (code == "CASH") btnCash.BackColor = Color.LightSteelBlue;
            if (code == "CARD") btnCard.BackColor = Color.LightSteelBlue;
            if (code == "LAYBY") btnLayBy.BackColor = Color.LightSteelBlue;
            if (code == "ACCOUNT") btnAccount.BackColor = Color.LightSteelBlue;
            // Refund wording overrides all others. Otherwise the caption names the lay-by deposit,
            // the chosen account holder, or the ordinary tendered amount.
            lblTenderLabel.Text = IsRefund ? "Refund Amount:" :
                code == "LAYBY" ? "Deposit Amount:" : code == "ACCOUNT" ? $"Account: {SelectedAccountName}" : "Tendered Amount:";

            if (IsRefund || code == "CARD" || code == "ACCOUNT")
            {
                _amountText = TotalDue.ToString("0.00", CultureInfo.InvariantCulture);
                txtTendered.Text = _amountText;
                txtTendered.ReadOnly = true;
                keypadLayout.Enabled = false;
                quickPanel.Enabled = false;
                // UpdateChangeDue is not called on this branch, so the label is reset here.
                // Otherwise "Balance Due:" from an earlier lay-by selection would remain.
                lblChangeLabel.Text = IsRefund ? "Refund Amount:" : _defaultChangeLabel;
                lblChangeValue.Text = IsRefund ? TotalDue.ToString("0.00") : "0.00";
            }
            else
            {
                // Clears a buffer that still holds the exact total written by a locked mode. With
                // a total of 150, switching Card and then Cash leaves an empty box instead of
                // "150.00". An Exact amount keyed by the cashier is cleared the same way.
                if (_amountText == TotalDue.ToString("0.00", CultureInfo.InvariantCulture))
                    _amountText = string.Empty;
                txtTendered.Text = _amountText;
                txtTendered.ReadOnly = false;
                keypadLayout.Enabled = true;
                quickPanel.Enabled = true;
                UpdateChangeDue(txtTendered.Text);
            }
            RaiseTenderPreview();
        }

        /// <summary>
        /// Lays the 16 labels out row by row: column i % 4, row i / 4. For example, index 6 ("6")
        /// goes to column 2, row 1. The blank last label makes a disabled spacer button, and Tag
        /// keeps the label for the click handler.
        /// </summary>
        private void BuildKeypad()
        {
            keypadLayout.Controls.Clear();
            string[] keyLabels =
            {
                "7", "8", "9", "Back",
                "4", "5", "6", "Clear",
                "1", "2", "3", "00",
                "0", ".", "Exact", ""
            };

            for (var i = 0; i < keyLabels.Length; i++)
            {
                var label = keyLabels[i];
                var button = new Button
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(4),
                    Font = new Font("Segoe UI", 11F),
                    Text = label,
                    Enabled = !string.IsNullOrWhiteSpace(label),
                    Tag = label
                };
                button.Click += KeypadButton_Click;
                keypadLayout.Controls.Add(button, i % 4, i / 4);
            }
        }

        /// <summary>
        /// Edits the buffer one key at a time and mirrors it into the text box. Pressing 1, 2, .
        /// and 5 builds "12.5". Keys do nothing while the amount is locked.
        /// </summary>
        private void KeypadButton_Click(object? sender, EventArgs e)
        {
            if (IsRefund || SelectedTenderCode == "CARD" || SelectedTenderCode == "ACCOUNT")
                return;
            if (sender is not Button button)
                return;
            var value = button.Tag?.ToString() ?? string.Empty;

            if (value == "Clear")
                _amountText = string.Empty;
            else if (value == "Back")
            {
                if (_amountText.Length > 0)
                    _amountText = _amountText.Substring(0, _amountText.Length - 1);
            }
            else if (value == "Exact")
                _amountText = TotalDue.ToString("0.00", CultureInfo.InvariantCulture);
            else if (value == ".")
            {
                // Allows at most one decimal point, and adds a leading zero when the buffer is
                // empty, so "." becomes "0.".
                if (!_amountText.Contains("."))
                    _amountText = _amountText.Length == 0 ? "0." : _amountText + ".";
            }
            else if (value == "00")
            {
                // On an empty buffer a leading zero is added first, so the result is "000", which
                // parses as 0.
                if (_amountText.Length == 0)
                    _amountText = "0";
                _amountText += "00";
            }
            else if (!string.IsNullOrWhiteSpace(value))
                _amountText += value;

            txtTendered.Text = _amountText;
            UpdateChangeDue(txtTendered.Text);
            RaiseTenderPreview();
        }

        /// <summary>
        /// Returns false with amount 0 for null or blank input. Every R or r anywhere is removed
        /// before parsing. Input holding the current culture's decimal separator, when that is not
        /// a point, is read in the current culture first. Otherwise invariant culture is tried
        /// first, so the keypad's "0.00" form parses on any machine, and the current culture is
        /// the fallback. NumberStyles.Number accepts group
        /// separators and a sign, so "R1,250.50" gives 1250.50. Negative values are returned as
        /// parsed and are rejected later in btnOk_Click.
        /// </summary>
        private bool TryParseAmount(string? input, out decimal amount)
        {
            amount = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;
            var cleaned = input.Trim().Replace("R", "").Replace("r", "").Trim();
            var decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (decimalSeparator != "." && cleaned.Contains(decimalSeparator)
                && decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.CurrentCulture, out amount))
                return true;
            if (decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
                return true;
            return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.CurrentCulture, out amount);
        }

        /// <summary>
        /// Refunds always show the total. Lay-by shows the balance left: total 150 and deposit 40
        /// show 110.00, and unparseable input shows the full total. Cash shows change, with a floor
        /// of zero: 200 shows 50.00 and 120 shows 0.00.
        /// </summary>
        private void UpdateChangeDue(string? input)
        {
            if (IsRefund)
            {
                lblChangeLabel.Text = "Refund Amount:";
                lblChangeValue.Text = TotalDue.ToString("0.00");
                return;
            }
            if (SelectedTenderCode == "LAYBY")
            {
                lblChangeLabel.Text = "Balance Due:";
                if (TryParseAmount(input, out var paid))
                {
                    var balance = TotalDue - paid;
                    if (balance < 0)
                        balance = 0m;
                    lblChangeValue.Text = balance.ToString("0.00");
                }
                else
                    lblChangeValue.Text = TotalDue.ToString("0.00");
                return;
            }
            lblChangeLabel.Text = _defaultChangeLabel;
            if (TryParseAmount(input, out var tendered))
            {
                var change = tendered - TotalDue;
                if (change < 0) change = 0m;
                lblChangeValue.Text = change.ToString("0.00");
            }
            else
                lblChangeValue.Text = "0.00";
        }

        /// <summary>
        /// Cash fills change and leaves balanceDue null; lay-by does the reverse. Unparseable input
        /// leaves tendered null too. Refund, card and account report the total with zero change.
        /// </summary>
        private void RaiseTenderPreview()
        {
            decimal? tendered = null;
            decimal? change = null;
            decimal? balanceDue = null;
            if (IsRefund)
            {
                tendered = TotalDue;
                change = 0m;
            }
            else if (SelectedTenderCode == "CARD" || SelectedTenderCode == "ACCOUNT")
            {
                tendered = TotalDue;
                change = 0m;
            }
            else if (TryParseAmount(txtTendered.Text, out var parsed))
            {
                tendered = parsed;
                if (SelectedTenderCode == "LAYBY")
                {
                    var bal = TotalDue - parsed;
                    if (bal < 0) bal = 0m;
                    balanceDue = bal;
                }
                else
                {
                    var changeVal = parsed - TotalDue;
                    if (changeVal < 0) changeVal = 0m;
                    change = changeVal;
                }
            }
            // The event is skipped when nothing has subscribed. It is raised on the UI thread, so
            // handlers run synchronously during the click or keystroke.
            TenderPreviewChanged?.Invoke(this, new TenderPreviewEventArgs
            {
                TenderCode = SelectedTenderCode,
                TenderedAmount = tendered,
                ChangeAmount = change,
                BalanceDue = balanceDue
            });
        }

        /// <summary>
        /// Disposes the designer component container only when called from Dispose. The base call
        /// then disposes the form and the controls it still holds.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates every control field and attaches the Click handlers for Cash, Card, Lay-By, the
        /// quick buttons and OK, plus the text box's TextChanged. Its fixed positions, sizes and
        /// two-panel arrangement are replaced by the constructor's layout.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            leftPanel = new Panel();
            rightPanel = new Panel();
            lblMethod = new Label();
            btnCash = new Button();
            btnCard = new Button();
            btnLayBy = new Button();
            lblTotalLabel = new Label();
            lblTotalValue = new Label();
            lblChangeLabel = new Label();
            lblChangeValue = new Label();
            lblTenderLabel = new Label();
            txtTendered = new TextBox();
            quickPanel = new FlowLayoutPanel();
            btnQuick20 = new Button();
            btnQuick50 = new Button();
            btnQuick100 = new Button();
            btnQuick200 = new Button();
            keypadLayout = new TableLayoutPanel();
            btnOk = new Button();
            btnCancel = new Button();

            SuspendLayout();
            // leftPanel
            leftPanel.Dock = DockStyle.Left;
            leftPanel.Width = 170;
            leftPanel.Padding = new Padding(12);
            leftPanel.BackColor = Color.FromArgb(245, 245, 245);

            // rightPanel
            rightPanel.Dock = DockStyle.Fill;
            rightPanel.Padding = new Padding(12);

            // lblMethod
            lblMethod.AutoSize = true;
            lblMethod.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            lblMethod.Location = new Point(12, 12);
            lblMethod.Name = "lblMethod";
            lblMethod.Size = new Size(124, 20);
            lblMethod.TabIndex = 0;
            lblMethod.Text = "Payment Method";

            // buttons left
            btnCash.Font = new Font("Segoe UI", 11F);
            btnCash.Location = new Point(12, 48);
            btnCash.Name = "btnCash";
            btnCash.Size = new Size(140, 44);
            btnCash.TabIndex = 1;
            btnCash.Text = "Cash";
            btnCash.UseVisualStyleBackColor = true;
            btnCash.Click += btnCash_Click;

            btnCard.Font = new Font("Segoe UI", 11F);
            btnCard.Location = new Point(12, 100);
            btnCard.Name = "btnCard";
            btnCard.Size = new Size(140, 44);
            btnCard.TabIndex = 2;
            btnCard.Text = "Card";
            btnCard.UseVisualStyleBackColor = true;
            btnCard.Click += btnCard_Click;

            btnLayBy.Font = new Font("Segoe UI", 11F);
            btnLayBy.Location = new Point(12, 152);
            btnLayBy.Name = "btnLayBy";
            btnLayBy.Size = new Size(140, 44);
            btnLayBy.TabIndex = 3;
            btnLayBy.Text = "Lay-By";
            btnLayBy.UseVisualStyleBackColor = true;
            btnLayBy.Click += btnLayBy_Click;

            // totals
            lblTotalLabel.AutoSize = true;
            lblTotalLabel.Font = new Font("Segoe UI", 11F);
            lblTotalLabel.Location = new Point(12, 12);
            lblTotalLabel.Name = "lblTotalLabel";
            lblTotalLabel.Size = new Size(78, 20);
            lblTotalLabel.TabIndex = 4;
            lblTotalLabel.Text = "Total Due:";

            lblTotalValue.AutoSize = true;
            lblTotalValue.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            lblTotalValue.Location = new Point(108, 12);
            lblTotalValue.Name = "lblTotalValue";
            lblTotalValue.Size = new Size(45, 20);
            lblTotalValue.TabIndex = 5;
            lblTotalValue.Text = "0.00";

            lblChangeLabel.AutoSize = true;
            lblChangeLabel.Font = new Font("Segoe UI", 10F);
            lblChangeLabel.Location = new Point(12, 38);
            lblChangeLabel.Name = "lblChangeLabel";
            lblChangeLabel.Size = new Size(85, 19);
            lblChangeLabel.TabIndex = 6;
            lblChangeLabel.Text = "Change Due:";

            lblChangeValue.AutoSize = true;
            lblChangeValue.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblChangeValue.Location = new Point(108, 38);
            lblChangeValue.Name = "lblChangeValue";
            lblChangeValue.Size = new Size(40, 19);
            lblChangeValue.TabIndex = 7;
            lblChangeValue.Text = "0.00";

            // tender input
            lblTenderLabel.AutoSize = true;
            lblTenderLabel.Font = new Font("Segoe UI", 11F);
            lblTenderLabel.Location = new Point(12, 68);
            lblTenderLabel.Name = "lblTenderLabel";
            lblTenderLabel.Size = new Size(130, 20);
            lblTenderLabel.TabIndex = 8;
            lblTenderLabel.Text = "Tendered Amount:";

            txtTendered.Font = new Font("Segoe UI", 14F);
            txtTendered.Location = new Point(16, 94);
            txtTendered.Name = "txtTendered";
            txtTendered.Size = new Size(280, 32);
            txtTendered.TabIndex = 9;
            txtTendered.TextAlign = HorizontalAlignment.Right;
            txtTendered.TextChanged += txtTendered_TextChanged;

            // quick
            quickPanel.Location = new Point(16, 134);
            quickPanel.Name = "quickPanel";
            quickPanel.Size = new Size(280, 36);
            quickPanel.TabIndex = 10;

            btnQuick20.Font = new Font("Segoe UI", 9F);
            btnQuick20.Margin = new Padding(3);
            btnQuick20.Name = "btnQuick20";
            btnQuick20.Size = new Size(64, 28);
            btnQuick20.TabIndex = 0;
            btnQuick20.Text = "R20";
            btnQuick20.UseVisualStyleBackColor = true;
            btnQuick20.Click += btnQuick_Click;

            btnQuick50.Font = new Font("Segoe UI", 9F);
            btnQuick50.Margin = new Padding(3);
            btnQuick50.Name = "btnQuick50";
            btnQuick50.Size = new Size(64, 28);
            btnQuick50.TabIndex = 1;
            btnQuick50.Text = "R50";
            btnQuick50.UseVisualStyleBackColor = true;
            btnQuick50.Click += btnQuick_Click;

            btnQuick100.Font = new Font("Segoe UI", 9F);
            btnQuick100.Margin = new Padding(3);
            btnQuick100.Name = "btnQuick100";
            btnQuick100.Size = new Size(64, 28);
            btnQuick100.TabIndex = 2;
            btnQuick100.Text = "R100";
            btnQuick100.UseVisualStyleBackColor = true;
            btnQuick100.Click += btnQuick_Click;

            btnQuick200.Font = new Font("Segoe UI", 9F);
            btnQuick200.Margin = new Padding(3);
            btnQuick200.Name = "btnQuick200";
            btnQuick200.Size = new Size(64, 28);
            btnQuick200.TabIndex = 3;
            btnQuick200.Text = "R200";
            btnQuick200.UseVisualStyleBackColor = true;
            btnQuick200.Click += btnQuick_Click;

            // keypad
            keypadLayout.ColumnCount = 4;
            keypadLayout.RowCount = 4;
            keypadLayout.Location = new Point(16, 178);
            keypadLayout.Name = "keypadLayout";
            keypadLayout.Size = new Size(280, 200);
            keypadLayout.TabIndex = 11;
            keypadLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            keypadLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            keypadLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            keypadLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            keypadLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            keypadLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            keypadLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            keypadLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));

            // buttons bottom
            btnOk.Font = new Font("Segoe UI", 10F);
            btnOk.Location = new Point(16, 392);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(130, 32);
            btnOk.TabIndex = 12;
            btnOk.Text = "OK";
            btnOk.UseVisualStyleBackColor = true;
            btnOk.Click += btnOk_Click;

            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Font = new Font("Segoe UI", 10F);
            btnCancel.Location = new Point(166, 392);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(130, 32);
            btnCancel.TabIndex = 13;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;

            AcceptButton = btnOk;
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new Size(520, 440);
            Controls.Add(rightPanel);
            Controls.Add(leftPanel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmTender";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Tender";

            leftPanel.Controls.Add(lblMethod);
            leftPanel.Controls.Add(btnCash);
            leftPanel.Controls.Add(btnCard);
            leftPanel.Controls.Add(btnLayBy);
            rightPanel.Controls.Add(lblTotalLabel);
            rightPanel.Controls.Add(lblTotalValue);
            rightPanel.Controls.Add(lblChangeLabel);
            rightPanel.Controls.Add(lblChangeValue);
            rightPanel.Controls.Add(lblTenderLabel);
            rightPanel.Controls.Add(txtTendered);
            rightPanel.Controls.Add(quickPanel);
            rightPanel.Controls.Add(keypadLayout);
            rightPanel.Controls.Add(btnOk);
            rightPanel.Controls.Add(btnCancel);
            quickPanel.Controls.Add(btnQuick20);
            quickPanel.Controls.Add(btnQuick50);
            quickPanel.Controls.Add(btnQuick100);
            quickPanel.Controls.Add(btnQuick200);
            ResumeLayout(false);
        }
    }
}
