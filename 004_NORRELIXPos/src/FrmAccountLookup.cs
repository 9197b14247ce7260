/*
 * Shows the current store's customer credit accounts from MySQL in a details list, filtered by the
 * search box, and acts on the selected row in one of two ways. In payment mode it opens a payment
 * dialog for the account. In selection mode it returns an active account to the caller through
 * SelectedAccountId and SelectedAccountName with DialogResult OK. All loading goes through
 * LoadItems, which uses the _loading flag and SetLoadingState to block input and re-entry while a
 * query runs. The first load happens when the form is shown, and column widths are recalculated on
 * show, on resize and after every load.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    public class FrmAccountLookup : Form
    {
        /// <summary>
        /// Holds one account row and is kept in ListViewItem.Tag, so StartPayment can read Id and
        /// Active without querying again.
        /// </summary>
        private sealed class AccountItem
        {
            public long Id { get; set; }
            public string AccountNo { get; set; }
            public string Name { get; set; }
            public decimal Balance { get; set; }
            public decimal CreditLimit { get; set; }
            /// <summary>
            /// A value of 1 means active, and LoadItems reads NULL as 1. Any other value shows "No"
            /// and blocks selection.
            /// </summary>
            public int Active { get; set; }
        }

        /// <summary>
        /// Set only by SetLoadingState. While it is true, LoadItems returns at once and
        /// StartPayment ignores clicks.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Fixed at construction. It decides whether StartPayment returns the account or opens the
        /// payment dialog.
        /// </summary>
        private readonly bool _selectionMode;
        private System.ComponentModel.IContainer components;
        private TableLayoutPanel mainLayout;
        private TableLayoutPanel searchLayout;
        private Label lblSearch;
        private TextBox txtSearch;
        private Button btnSearch;
        private ListView lvItems;
        private ColumnHeader colAccountNo;
        private ColumnHeader colName;
        private ColumnHeader colBalance;
        private ColumnHeader colLimit;
        private ColumnHeader colActive;
        private FlowLayoutPanel bottomPanel;
        private Button btnPay;
        private Button btnRefresh;
        private Button btnClose;

        /// <summary>
        /// Set only in selection mode when an active account is chosen, and stays null if the form
        /// is closed any other way.
        /// </summary>
        public long? SelectedAccountId { get; private set; }
        /// <summary>
        /// Built as account number, " - ", then name, for example "0012 - Walk-in".
        /// </summary>
        public string SelectedAccountName { get; private set; }

        /// <summary>
        /// Opens the form in payment mode.
        /// </summary>
        public FrmAccountLookup()
            : this(false)
        {
        }

        public FrmAccountLookup(bool selectionMode)
        {
            _selectionMode = selectionMode;
            InitializeComponent();

            // Only the caption and button text change here. The selection behaviour itself lives
            // in StartPayment.
            if (_selectionMode)
            {
                Text = "Select Customer Account";
                btnPay.Text = "Select Account";
            }
        }

        /// <summary>
        /// The first load runs here and not in the constructor, so columns are sized against the
        /// real client area and any error appears over a visible form.
        /// </summary>
        private void FrmAccountLookup_Shown(object sender, EventArgs e)
        {
            SizeItemColumns();
            LoadItems();
            txtSearch.Focus();
        }

        private void FrmAccountLookup_Resize(object sender, EventArgs e)
        {
            SizeItemColumns();
        }

        private void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            // Marks Enter as consumed so the text box does not also process the key.
            e.Handled = true;
            e.SuppressKeyPress = true;
            LoadItems();
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            LoadItems();
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            LoadItems();
        }

        private void btnPay_Click(object sender, EventArgs e)
        {
            StartPayment();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void lvItems_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Uses the same rule as SetLoadingState: the button is enabled only when a row is
            // selected and no load is running.
            btnPay.Enabled = !_loading && lvItems.SelectedItems.Count > 0;
        }

        private void lvItems_DoubleClick(object sender, EventArgs e)
        {
            StartPayment();
        }

        private void LoadItems()
        {
            if (_loading)
            {
                return;
            }

            SetLoadingState(true);
            lvItems.BeginUpdate();

            try
            {
                // The list is cleared before querying, so a failed load leaves it empty rather
                // than showing old rows.
                lvItems.Items.Clear();

                using (MySqlConnection cn = PosDatabase.OpenConnection())
                {
                    List<AccountItem> items = new List<AccountItem>();
                    // Surrounding spaces are trimmed, and an empty or whitespace-only search
                    // chooses the unfiltered query.
                    string q = (txtSearch.Text ?? string.Empty).Trim();
                    // Both queries return only accounts of the store whose code is
                    // AppSession.StoreCode, sorted by account number. If no store has that code,
                    // the subquery yields NULL and no rows match.
                    string sql =
                        string.IsNullOrWhiteSpace(q)
                            ? "SELECT id, account_no, name, balance, credit_limit, active\n" +
                              "                            FROM accounts\n" +
                              "                            WHERE store_id=(\n" +
                              "                                SELECT id\n" +
                              "                                FROM stores\n" +
                              "                                WHERE code=@store_code\n" +
                              "                                LIMIT 1\n" +
                              "                            )\n" +
                              "                            ORDER BY account_no;"
                            : "SELECT id, account_no, name, balance, credit_limit, active\n" +
                              "                            FROM accounts\n" +
                              "                            WHERE store_id=(\n" +
                              "                                SELECT id\n" +
                              "                                FROM stores\n" +
                              "                                WHERE code=@store_code\n" +
                              "                                LIMIT 1\n" +
                              "                            )\n" +
                              "                              AND (account_no LIKE @q OR name LIKE @q)\n" +
                              "                            ORDER BY account_no;";

                    using (MySqlCommand cmd = new MySqlCommand(sql, cn))
                    {
                        cmd.Parameters.AddWithValue("@store_code", AppSession.StoreCode);

                        if (!string.IsNullOrWhiteSpace(q))
                        {
                            // The percent signs make LIKE match anywhere in the account number or
                            // name. For example, "12" becomes "%12%", which matches "A0123".
                            cmd.Parameters.AddWithValue("@q", "%" + q + "%");
                        }

                        using (MySqlDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // NULL columns become an empty string, 0, or active (1), so every
                                // row can be displayed.
                                items.Add(new AccountItem
                                {
                                    Id = r.GetInt64(0),
                                    AccountNo = r.IsDBNull(1) ? "" : r.GetString(1),
                                    Name = r.IsDBNull(2) ? "" : r.GetString(2),
                                    Balance = r.IsDBNull(3) ? 0m : r.GetDecimal(3),
                                    CreditLimit = r.IsDBNull(4) ? 0m : r.GetDecimal(4),
                                    Active = r.IsDBNull(5) ? 1 : r.GetInt32(5)
                                });
                            }
                        }
                    }

                    // Rows are added to the list only after the reader is closed, so an error
                    // during reading adds none of them.
                    foreach (AccountItem item in items)
                    {
                        ListViewItem li = new ListViewItem(item.AccountNo);
                        li.SubItems.Add(item.Name);
                        // Formatted with two decimals, so 1234.5 shows as "1234.50".
                        li.SubItems.Add(item.Balance.ToString("0.00"));
                        li.SubItems.Add(item.CreditLimit.ToString("0.00"));
                        li.SubItems.Add(item.Active == 1 ? "Yes" : "No");
                        li.Tag = item;
                        lvItems.Items.Add(li);
                    }
                }

                // Preselects the first row. The button stays disabled at this point because
                // _loading is still true, and SetLoadingState(false) in finally enables it.
                if (lvItems.Items.Count > 0)
                {
                    lvItems.Items[0].Selected = true;
                    lvItems.Items[0].Focused = true;
                    lvItems.EnsureVisible(0);
                }
            }
            catch (Exception ex)
            {
                // Connection, query and read errors are all reported here and swallowed, leaving
                // the list empty.
                MessageBox.Show("Load failed. " + ex.Message, "Account Payments",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs even after a failure, so the list is never left in update mode and the
                // controls are always re-enabled.
                lvItems.EndUpdate();
                SetLoadingState(false);
                SizeItemColumns();
            }
        }

        /// <summary>
        /// Shared by the Pay button and a double-click on a row.
        /// </summary>
        private void StartPayment()
        {
            if (_loading || lvItems.SelectedItems.Count == 0)
            {
                return;
            }

            AccountItem item = lvItems.SelectedItems[0].Tag as AccountItem;
            if (item == null)
            {
                return;
            }

            if (_selectionMode)
            {
                // Inactive accounts cannot be picked for a sale. Payment mode allows any account.
                if (item.Active != 1)
                {
                    MessageBox.Show("This customer account is inactive.", "Account Sale",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                SelectedAccountId = item.Id;
                SelectedAccountName = item.AccountNo + " - " + item.Name;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // The list reloads only when the payment dialog returns OK, so an updated balance
            // shows.
            using (FrmAccountPayment frm = new FrmAccountPayment(item.Id))
            {
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    LoadItems();
                }
            }
        }

        private void SetLoadingState(bool loading)
        {
            _loading = loading;
            UseWaitCursor = loading;
            txtSearch.Enabled = !loading;
            btnSearch.Enabled = !loading;
            btnRefresh.Enabled = !loading;
            // Re-evaluated against the current selection, because the button is forced off while
            // loading.
            btnPay.Enabled = !loading && lvItems.SelectedItems.Count > 0;
            lvItems.Enabled = !loading;
        }

        /// <summary>
        /// Gives Account No, Balance, Limit and Active fixed widths, and Name the rest but never
        /// less than 160. For example, a client width of 800 with a 17-pixel scroll bar gives 779,
        /// so Name gets 779-130-100-100-70 = 379. Below 700 the fixed columns shrink, and if Name
        /// still hits 160 the list scrolls horizontally.
        /// </summary>
        private void SizeItemColumns()
        {
            // Resize can fire before the columns are added.
            if (lvItems.Columns.Count < 5)
            {
                return;
            }

            int totalWidth = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
            // The width can be zero or negative when the form is minimized or very small.
            if (totalWidth <= 0)
            {
                return;
            }

            int accountWidth = 130;
            int balanceWidth = 100;
            int limitWidth = 100;
            int activeWidth = 70;

            if (totalWidth < 700)
            {
                accountWidth = 115;
                balanceWidth = 90;
                limitWidth = 90;
                activeWidth = 62;
            }

            int nameWidth = Math.Max(160, totalWidth - accountWidth - balanceWidth - limitWidth - activeWidth);

            lvItems.Columns[0].Width = accountWidth;
            lvItems.Columns[1].Width = nameWidth;
            lvItems.Columns[2].Width = balanceWidth;
            lvItems.Columns[3].Width = limitWidth;
            lvItems.Columns[4].Width = activeWidth;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The Pay button starts disabled, and Enter triggers Find. Close carries DialogResult
        /// Cancel and is the CancelButton, so Escape closes the form with Cancel. The bottom panel
        /// flows right to left, so Close sits rightmost with Refresh and Pay to its left. Shown and
        /// Resize are wired to the load and column-sizing handlers.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            mainLayout = new TableLayoutPanel();
            searchLayout = new TableLayoutPanel();
            lblSearch = new Label();
            txtSearch = new TextBox();
            btnSearch = new Button();
            lvItems = new ListView();
            colAccountNo = new ColumnHeader();
            colName = new ColumnHeader();
            colBalance = new ColumnHeader();
            colLimit = new ColumnHeader();
            colActive = new ColumnHeader();
            bottomPanel = new FlowLayoutPanel();
            btnClose = new Button();
            btnRefresh = new Button();
            btnPay = new Button();

            mainLayout.SuspendLayout();
            searchLayout.SuspendLayout();
            bottomPanel.SuspendLayout();
            SuspendLayout();

            mainLayout.ColumnCount = 1;
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            mainLayout.Controls.Add(searchLayout, 0, 0);
            mainLayout.Controls.Add(lvItems, 0, 1);
            mainLayout.Controls.Add(bottomPanel, 0, 2);
            mainLayout.Dock = DockStyle.Fill;
            mainLayout.Location = new Point(0, 0);
            mainLayout.Margin = new Padding(0);
            mainLayout.Name = "mainLayout";
            mainLayout.Padding = new Padding(10);
            mainLayout.RowCount = 3;
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.Size = new Size(760, 480);
            mainLayout.TabIndex = 0;

            searchLayout.AutoSize = true;
            searchLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            searchLayout.ColumnCount = 3;
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
            searchLayout.Controls.Add(lblSearch, 0, 0);
            searchLayout.Controls.Add(txtSearch, 1, 0);
            searchLayout.Controls.Add(btnSearch, 2, 0);
            searchLayout.Dock = DockStyle.Fill;
            searchLayout.Location = new Point(10, 10);
            searchLayout.Margin = new Padding(0, 0, 0, 10);
            searchLayout.Name = "searchLayout";
            searchLayout.RowCount = 1;
            searchLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            searchLayout.Size = new Size(740, 32);
            searchLayout.TabIndex = 0;

            lblSearch.AutoSize = true;
            lblSearch.Dock = DockStyle.Fill;
            lblSearch.Location = new Point(0, 0);
            lblSearch.Margin = new Padding(0, 0, 10, 0);
            lblSearch.Name = "lblSearch";
            lblSearch.Size = new Size(42, 32);
            lblSearch.TabIndex = 0;
            lblSearch.Text = "Search";
            lblSearch.TextAlign = ContentAlignment.MiddleLeft;

            txtSearch.Dock = DockStyle.Fill;
            txtSearch.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            txtSearch.Location = new Point(52, 2);
            txtSearch.Margin = new Padding(0, 2, 10, 2);
            txtSearch.Name = "txtSearch";
            txtSearch.Size = new Size(582, 25);
            txtSearch.TabIndex = 1;
            txtSearch.KeyDown += new KeyEventHandler(txtSearch_KeyDown);

            btnSearch.Dock = DockStyle.Fill;
            btnSearch.Location = new Point(644, 0);
            btnSearch.Margin = new Padding(0);
            btnSearch.Name = "btnSearch";
            btnSearch.Size = new Size(96, 32);
            btnSearch.TabIndex = 2;
            btnSearch.Text = "Find";
            btnSearch.UseVisualStyleBackColor = true;
            btnSearch.Click += new EventHandler(btnSearch_Click);

            lvItems.Columns.AddRange(new ColumnHeader[] {
            colAccountNo,
            colName,
            colBalance,
            colLimit,
            colActive});
            lvItems.Dock = DockStyle.Fill;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.Location = new Point(10, 52);
            lvItems.Margin = new Padding(0, 0, 0, 10);
            lvItems.MultiSelect = false;
            lvItems.Name = "lvItems";
            lvItems.Size = new Size(740, 370);
            lvItems.TabIndex = 1;
            lvItems.UseCompatibleStateImageBehavior = false;
            lvItems.View = View.Details;
            lvItems.SelectedIndexChanged += new EventHandler(lvItems_SelectedIndexChanged);
            lvItems.DoubleClick += new EventHandler(lvItems_DoubleClick);

            colAccountNo.Text = "Account No";
            colAccountNo.Width = 130;
            colName.Text = "Name";
            colName.Width = 300;
            colBalance.Text = "Balance";
            colBalance.TextAlign = HorizontalAlignment.Right;
            colBalance.Width = 100;
            colLimit.Text = "Limit";
            colLimit.TextAlign = HorizontalAlignment.Right;
            colLimit.Width = 100;
            colActive.Text = "Active";
            colActive.TextAlign = HorizontalAlignment.Center;
            colActive.Width = 70;

            bottomPanel.AutoSize = true;
            bottomPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            bottomPanel.Controls.Add(btnClose);
            bottomPanel.Controls.Add(btnRefresh);
            bottomPanel.Controls.Add(btnPay);
            bottomPanel.Dock = DockStyle.Fill;
            bottomPanel.FlowDirection = FlowDirection.RightToLeft;
            bottomPanel.Location = new Point(10, 432);
            bottomPanel.Margin = new Padding(0);
            bottomPanel.Name = "bottomPanel";
            bottomPanel.Size = new Size(740, 38);
            bottomPanel.TabIndex = 2;
            bottomPanel.WrapContents = false;

            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Location = new Point(642, 0);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(98, 36);
            btnClose.TabIndex = 2;
            btnClose.Text = "Close";
            btnClose.UseVisualStyleBackColor = true;
            btnClose.Click += new EventHandler(btnClose_Click);

            btnRefresh.Location = new Point(536, 0);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new Size(98, 36);
            btnRefresh.TabIndex = 1;
            btnRefresh.Text = "Refresh";
            btnRefresh.UseVisualStyleBackColor = true;
            btnRefresh.Click += new EventHandler(btnRefresh_Click);

            btnPay.Enabled = false;
            btnPay.Location = new Point(430, 0);
            btnPay.Margin = new Padding(8, 0, 0, 0);
            btnPay.Name = "btnPay";
            btnPay.Size = new Size(98, 36);
            btnPay.TabIndex = 0;
            btnPay.Text = "Payment";
            btnPay.UseVisualStyleBackColor = true;
            btnPay.Click += new EventHandler(btnPay_Click);

            AcceptButton = btnSearch;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            CancelButton = btnClose;
            ClientSize = new Size(760, 480);
            Controls.Add(mainLayout);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            MinimumSize = new Size(680, 420);
            Name = "FrmAccountLookup";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Account Payments";
            Shown += new EventHandler(FrmAccountLookup_Shown);
            Resize += new EventHandler(FrmAccountLookup_Resize);

            mainLayout.ResumeLayout(false);
            mainLayout.PerformLayout();
            searchLayout.ResumeLayout(false);
            searchLayout.PerformLayout();
            bottomPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
