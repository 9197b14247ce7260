/*
 * Shows one account's header details and its transaction list, and lets staff add a transaction or
 * open the receipt of a sale-linked one. The constructor builds the layout, sizes the columns once
 * and calls LoadItems. LoadItems reads the account and its transactions over a single connection
 * and stores each transaction object in its row's Tag. Adding goes through a modal
 * FrmAccountTransactionEdit and reloads only when that dialog returns OK. Double-clicking a row
 * reads the Tag back to fetch the receipt text for preview.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal class FrmAccountTransactions : Form
    {
        /// <summary>
        /// This key is used by every query on this form and is fixed for the form's lifetime.
        /// </summary>
        private readonly long _accountId;
        private readonly Label lblAccount = new Label();
        private readonly Label lblBalance = new Label();
        private readonly ListView lvItems = new ListView();
        private readonly Button btnAdd = new Button();
        private readonly Button btnRefresh = new Button();
        private readonly Button btnClose = new Button();

        public FrmAccountTransactions(long accountId)
        {
            _accountId = accountId;
            Text = "Account Transactions";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(780, 540);
            MinimumSize = new Size(620, 440);

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 3;
            root.Padding = new Padding(10);
            root.Margin = new Padding(0);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The header and buttons take their natural height; the list gets all remaining space.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            TableLayoutPanel headerPanel = new TableLayoutPanel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.AutoSize = true;
            headerPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            headerPanel.ColumnCount = 1;
            headerPanel.RowCount = 2;
            headerPanel.Margin = new Padding(0, 0, 0, 10);
            headerPanel.Padding = new Padding(0);
            headerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            headerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            headerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lblAccount.Dock = DockStyle.Top;
            lblAccount.AutoSize = false;
            lblAccount.Height = 24;
            // A fixed height with ellipsis stops a long account name from pushing the list down.
            lblAccount.AutoEllipsis = true;
            lblAccount.TextAlign = ContentAlignment.MiddleLeft;
            lblAccount.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            lblAccount.Margin = new Padding(0, 0, 0, 2);
            lblBalance.Dock = DockStyle.Top;
            lblBalance.AutoSize = false;
            lblBalance.Height = 24;
            lblBalance.AutoEllipsis = true;
            lblBalance.TextAlign = ContentAlignment.MiddleLeft;
            lblBalance.Margin = new Padding(0);
            headerPanel.Controls.Add(lblAccount, 0, 0);
            headerPanel.Controls.Add(lblBalance, 0, 1);

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            // Single selection means PreviewReceipt only ever needs SelectedItems[0].
            lvItems.MultiSelect = false;
            lvItems.Columns.Add("Date", 160);
            lvItems.Columns.Add("Type", 130);
            lvItems.Columns.Add("Amount", 110, HorizontalAlignment.Right);
            lvItems.Columns.Add("Receipt", 200);
            lvItems.DoubleClick += delegate { PreviewReceipt(); };
            // Recomputes the four widths to fill the list, narrowing the fixed columns on small
            // windows and giving the rest to Receipt.
            Action resizeColumns = delegate
            {
                if (lvItems.Columns.Count < 4) return;
                // Subtracts a vertical scroll bar's width plus 4 pixels, so the columns leave room
                // for that bar when it appears.
                int contentWidth = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                if (contentWidth <= 0) return;

                // Example with a 17-pixel scroll bar: a 740-pixel list gives 719 content pixels,
                // so 160/130/110 and Receipt 319. A 600-pixel list gives 579, so 135/105/90 and
                // Receipt 249.
                int dateWidth = contentWidth < 650 ? 135 : 160;
                int typeWidth = contentWidth < 650 ? 105 : 130;
                int amountWidth = contentWidth < 650 ? 90 : 110;
                // Receipt never drops below 160 pixels, so on very narrow lists the total can
                // exceed the visible width.
                int receiptWidth = Math.Max(160, contentWidth - dateWidth - typeWidth - amountWidth);

                lvItems.Columns[0].Width = dateWidth;
                lvItems.Columns[1].Width = typeWidth;
                lvItems.Columns[2].Width = amountWidth;
                lvItems.Columns[3].Width = receiptWidth;
            };
            lvItems.Resize += delegate { resizeColumns(); };

            btnAdd.Text = "Add Transaction";
            btnAdd.Size = new Size(150, 36);
            btnAdd.Margin = new Padding(8, 0, 0, 0);
            btnAdd.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnAdd.Click += delegate { AddTransaction(); };

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(100, 36);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Click += delegate { LoadItems(); };

            btnClose.Text = "Close";
            btnClose.Size = new Size(100, 36);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += delegate { Close(); };

            FlowLayoutPanel buttonsPanel = new FlowLayoutPanel();
            buttonsPanel.Dock = DockStyle.Fill;
            buttonsPanel.AutoSize = true;
            buttonsPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttonsPanel.FlowDirection = FlowDirection.RightToLeft;
            // Wrapping lets the three buttons drop to a second line rather than be cut off when
            // the form is narrow.
            buttonsPanel.WrapContents = true;
            buttonsPanel.Margin = new Padding(0, 10, 0, 0);
            // Right-to-left order places Close at the far right, then Refresh, then Add
            // Transaction.
            buttonsPanel.Controls.Add(btnClose);
            buttonsPanel.Controls.Add(btnRefresh);
            buttonsPanel.Controls.Add(btnAdd);

            root.Controls.Add(headerPanel, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(buttonsPanel, 0, 2);
            Controls.Add(root);
            CancelButton = btnClose;

            // Sizes the columns for the initial width before rows are added; the Resize handler
            // keeps them in step after that.
            resizeColumns();
            LoadItems();
        }

        private void LoadItems()
        {
            // Cleared before the query, so a failed load leaves the list empty or partly filled
            // rather than showing the previous rows.
            lvItems.Items.Clear();
            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    AccountItem acc = DbHelper.GetAccountById(cn, _accountId);
                    // If the account is not found, the header labels keep their earlier text
                    // (blank on first load) and the transactions are still queried.
                    if (acc != null)
                    {
                        lblAccount.Text = "Account: " + acc.AccountNo + " - " + acc.Name;
                        lblBalance.Text = "Balance: " + acc.Balance.ToString("0.00") + " / Limit: " + acc.CreditLimit.ToString("0.00");
                    }

                    System.Collections.Generic.List<AccountTxItem> rows = DbHelper.GetAccountTransactions(cn, _accountId);
                    for (int i = 0; i < rows.Count; i++)
                    {
                        AccountTxItem tx = rows[i];
                        // Rows appear in the order GetAccountTransactions returns them; nothing
                        // here sorts them.
                        ListViewItem item = new ListViewItem(tx.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
                        item.SubItems.Add(tx.Type);
                        item.SubItems.Add(tx.Amount.ToString("0.00"));
                        // Blank or whitespace sale numbers show as an empty cell.
                        item.SubItems.Add(string.IsNullOrWhiteSpace(tx.SaleNo) ? "" : tx.SaleNo);
                        // The whole transaction is kept on the row so PreviewReceipt can read its
                        // SaleId without another query.
                        item.Tag = tx;
                        lvItems.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Debtors");
            }
        }

        private void AddTransaction()
        {
            using (FrmAccountTransactionEdit frm = new FrmAccountTransactionEdit(_accountId))
            {
                // Reloading re-reads the balance as well as the list, since a new transaction can
                // change it; Cancel skips the round trip.
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    LoadItems();
                }
            }
        }

        private void PreviewReceipt()
        {
            if (lvItems.SelectedItems.Count <= 0) return;
            AccountTxItem tx = lvItems.SelectedItems[0].Tag as AccountTxItem;
            // Transactions with no SaleId have no receipt, so the double-click is ignored without
            // a message.
            if (tx == null || !tx.SaleId.HasValue) return;

            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    string receipt;
                    // A false result, not an exception, reports a missing receipt, and the user
                    // sees a notice instead of an empty preview.
                    if (!DbHelper.TryGetSaleReceiptText(cn, tx.SaleId.Value, out receipt))
                    {
                        MessageBox.Show("Receipt not found.", "Debtors");
                        return;
                    }
                    // The preview is modal and disposed on close, and the connection stays open
                    // until the preview closes.
                    using (FrmTextPreview preview = new FrmTextPreview("Receipt Preview", receipt))
                    {
                        preview.ShowDialog(this);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Preview failed. " + ex.Message, "Debtors");
            }
        }
    }
}
