/*
 * Lists customer credit accounts in a details ListView and opens dialogs to add, edit, view
 * transactions for, or view statements of the selected account. LoadItems rebuilds the list from
 * DbHelper.GetAccounts and puts each AccountItem in its row's Tag, which the edit, transaction and
 * statement actions read back. The list is reloaded only after an add or edit dialog returns OK,
 * or when Refresh is pressed. The three per-account buttons are enabled only while a row is
 * selected, and the online approvals button is shown only when that permission check passes at
 * construction time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal class FrmDebtors : Form
    {
        private readonly ListView lvItems = new ListView();
        private readonly Button btnAdd = new Button();
        private readonly Button btnEdit = new Button();
        private readonly Button btnTx = new Button();
        private readonly Button btnStatement = new Button();
        private readonly Button btnRefresh = new Button();
        private readonly Button btnOnlineApprovals = new Button();

        public FrmDebtors()
        {
            Text = "Debtors (Accounts)";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(920, 560);
            MinimumSize = new Size(680, 460);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };

            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 10)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var title = new Label
            {
                Text = "Debtors and Customer Accounts",
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 15F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 3)
            };

            var subtitle = new Label
            {
                Text = "Manage account balances, limits, transactions and statements.",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = Color.DimGray,
                Margin = new Padding(0)
            };

            header.Controls.Add(title, 0, 0);
            header.Controls.Add(subtitle, 0, 1);

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            lvItems.Columns.Add("Account No", 145);
            lvItems.Columns.Add("Name", 350);
            lvItems.Columns.Add("Balance", 110, HorizontalAlignment.Right);
            lvItems.Columns.Add("Credit Limit", 120, HorizontalAlignment.Right);
            lvItems.Columns.Add("Active", 75, HorizontalAlignment.Center);
            lvItems.DoubleClick += (s, e) => ShowStatement();
            // The Edit, Transactions and Statements buttons start disabled and follow the
            // selection, so they work only while a row is selected.
            lvItems.SelectedIndexChanged += (s, e) =>
            {
                var has = lvItems.SelectedItems.Count > 0;
                btnEdit.Enabled = has;
                btnTx.Enabled = has;
                btnStatement.Enabled = has;
            };
            // Keeps four columns at fixed widths and gives the name column whatever is left.
            // Example: a client width of 900 with a 17-pixel scroll bar leaves 879, and 879 - 450
            // = 429 for the name column. Below 220 the name column is held at 220 and the list
            // scrolls sideways.
            Action resizeColumns = () =>
            {
                // Stops early if fewer than five columns exist or the width is not yet positive,
                // which can happen during layout before the control has a size.
                if (lvItems.Columns.Count < 5) return;
                var available = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                if (available <= 0) return;

                var accountWidth = 145;
                var balanceWidth = 110;
                var limitWidth = 120;
                var activeWidth = 75;
                var nameWidth = Math.Max(220, available - accountWidth - balanceWidth - limitWidth - activeWidth);

                lvItems.Columns[0].Width = accountWidth;
                lvItems.Columns[1].Width = nameWidth;
                lvItems.Columns[2].Width = balanceWidth;
                lvItems.Columns[3].Width = limitWidth;
                lvItems.Columns[4].Width = activeWidth;
            };
            lvItems.Resize += (s, e) => resizeColumns();

            btnAdd.Text = "Add";
            btnAdd.Size = new Size(100, 40);
            btnAdd.Margin = new Padding(8, 0, 0, 0);
            btnAdd.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            btnAdd.Click += (s, e) => AddItem();

            btnEdit.Text = "Edit";
            btnEdit.Size = new Size(100, 40);
            btnEdit.Margin = new Padding(8, 0, 0, 0);
            btnEdit.Enabled = false;
            btnEdit.Click += (s, e) => EditItem();

            btnTx.Text = "Transactions";
            btnTx.Size = new Size(125, 40);
            btnTx.Margin = new Padding(8, 0, 0, 0);
            btnTx.Enabled = false;
            btnTx.Click += (s, e) => ShowTransactions();

            btnStatement.Text = "Statements / Invoices";
            btnStatement.Size = new Size(165, 40);
            btnStatement.Margin = new Padding(8, 0, 0, 0);
            btnStatement.Enabled = false;
            btnStatement.Click += (s, e) => ShowStatement();

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(105, 40);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Click += (s, e) => LoadItems();

            btnOnlineApprovals.Text = "Online Approvals";
            btnOnlineApprovals.Size = new Size(135, 40);
            btnOnlineApprovals.Margin = new Padding(8, 0, 0, 0);
            // Visibility is decided once, when the form is built; a permission change takes effect
            // only the next time the form opens.
            btnOnlineApprovals.Visible = BackOfficePermissions.HasPermission("debtors.online_approvals");
            btnOnlineApprovals.Click += (s, e) =>
            {
                // The list is not reloaded after approvals close, so newly approved accounts
                // appear only after Refresh.
                using (var f = new FrmOnlineCustomerApprovals())
                    f.ShowDialog(this);
            };

            var closeButton = new Button
            {
                Text = "Close",
                Size = new Size(105, 40),
                Margin = new Padding(8, 0, 0, 0),
                DialogResult = DialogResult.Cancel
            };
            closeButton.Click += (s, e) => Close();

            // With RightToLeft flow, Close is rightmost and Online Approvals leftmost, and
            // WrapContents moves buttons to a new line when the form is narrow.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Margin = new Padding(0, 10, 0, 0)
            };
            buttons.Controls.Add(closeButton);
            buttons.Controls.Add(btnRefresh);
            buttons.Controls.Add(btnStatement);
            buttons.Controls.Add(btnTx);
            buttons.Controls.Add(btnEdit);
            buttons.Controls.Add(btnAdd);
            buttons.Controls.Add(btnOnlineApprovals);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(buttons, 0, 2);

            Controls.Add(root);
            // Enter reloads the list and Escape closes the form.
            AcceptButton = btnRefresh;
            CancelButton = closeButton;

            // Loading happens in the constructor, so a database error appears in a message box
            // before the form is visible.
            LoadItems();
            resizeColumns();
            Shown += (s, e) =>
            {
                // Selecting the first row raises SelectedIndexChanged, which enables the
                // per-account buttons; when the list is empty, focus goes to Add instead.
                if (lvItems.Items.Count > 0)
                {
                    lvItems.Items[0].Selected = true;
                    lvItems.Items[0].Focused = true;
                    lvItems.Items[0].EnsureVisible();
                    lvItems.Focus();
                }
                else
                {
                    btnAdd.Focus();
                }
            };
        }

        private void LoadItems()
        {
            // The list is cleared before the query runs, so if loading fails the list stays empty
            // rather than showing old rows.
            lvItems.Items.Clear();
            try
            {
                using (var c = DbHelper.Open())
                {
                    foreach (var a in DbHelper.GetAccounts(c))
                    {
                        var lvi = new ListViewItem(a.AccountNo);
                        lvi.SubItems.Add(a.Name);
                        // Amounts use two decimals and the current culture's decimal separator, so
                        // 1234.5 is shown as "1234.50" in an en-US culture.
                        lvi.SubItems.Add(a.Balance.ToString("0.00"));
                        lvi.SubItems.Add(a.CreditLimit.ToString("0.00"));
                        // Only the value 1 shows as Yes; every other value shows as No.
                        lvi.SubItems.Add(a.Active == 1 ? "Yes" : "No");
                        // The row's Tag carries the AccountItem used later by EditItem,
                        // ShowTransactions and ShowStatement.
                        lvi.Tag = a;
                        lvItems.Items.Add(lvi);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Debtors");
            }
        }

        private void AddItem()
        {
            // Passing null instead of an account opens the edit dialog without an existing
            // account, and the list is reloaded only if it returns OK.
            using (var f = new FrmAccountEdit(null))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                    LoadItems();
            }
        }

        private void EditItem()
        {
            if (lvItems.SelectedItems.Count == 0) return;
            // The Tag is read with an as-cast, so a row without an AccountItem is ignored rather
            // than raising an error.
            var a = lvItems.SelectedItems[0].Tag as AccountItem;
            if (a == null) return;
            using (var f = new FrmAccountEdit(a))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                    LoadItems();
            }
        }

        private void ShowTransactions()
        {
            if (lvItems.SelectedItems.Count == 0) return;
            var a = lvItems.SelectedItems[0].Tag as AccountItem;
            if (a == null) return;
            // Only the account Id is passed on, and the list is not reloaded afterwards, so
            // balances shown may be out of date until Refresh.
            using (var f = new FrmAccountTransactions(a.Id))
                f.ShowDialog(this);
        }

        /// <summary>
        /// Also reached by double-clicking a row; it does nothing when no row is selected.
        /// </summary>
        private void ShowStatement()
        {
            if (lvItems.SelectedItems.Count == 0) return;
            var a = lvItems.SelectedItems[0].Tag as AccountItem;
            if (a == null) return;
            using (var f = new FrmAccountStatement(a.Id))
                f.ShowDialog(this);
        }
    }
}
