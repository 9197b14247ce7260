/*
 * Shows online shop customer accounts with their pay-on-collection status and debtor link, and
 * queues approval or revocation changes for each customer. The constructor builds the controls and
 * then calls LoadData, which fills the customer cache, the debtor combo box and the list view
 * before resetting the buttons through UpdateSelectedCustomer. Selecting a row enables or disables
 * the buttons and moves the combo box to that customer's debtor. SaveApproval reads the selected
 * row and the chosen debtor, queues the change and a sync_now command, then reloads everything.
 * Each database action opens its own connection, which is disposed when the using block ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal sealed class FrmOnlineCustomerApprovals : Form
    {
        private readonly ListView lvCustomers = new ListView();
        private readonly ComboBox cmbDebtor = new ComboBox();
        private readonly Label lblDetail = new Label();
        private readonly Button btnApprove = new Button();
        private readonly Button btnRevoke = new Button();
        /// <summary>
        /// Holds the rows from the last load; each list view item's Tag points at one of these
        /// objects, and the list is cleared and refilled on every LoadData.
        /// </summary>
        private readonly List<OnlineCustomerAccountItem> _customers = new List<OnlineCustomerAccountItem>();

        public FrmOnlineCustomerApprovals()
        {
            Text = "Online Customer Approvals";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(980, 600);
            MinimumSize = new Size(760, 480);
            BuildLayout();
            // Must follow BuildLayout, because loading fills the combo box and list view and
            // relies on the selection handler and button state set up there.
            LoadData();
        }

        private void BuildLayout()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var help = new Label
            {
                AutoSize = true,
                Text = "Approve collection payment for online customer accounts. Link a Debtor only when the customer may buy on account.",
                Font = new Font("Segoe UI", 10),
                Margin = new Padding(0, 0, 0, 10)
            };

            lvCustomers.Dock = DockStyle.Fill;
            lvCustomers.View = View.Details;
            lvCustomers.FullRowSelect = true;
            lvCustomers.GridLines = true;
            lvCustomers.MultiSelect = false;
            lvCustomers.HideSelection = false;
            lvCustomers.Columns.Add("Customer", 180);
            lvCustomers.Columns.Add("Email", 210);
            lvCustomers.Columns.Add("Phone", 120);
            lvCustomers.Columns.Add("Collection", 105);
            lvCustomers.Columns.Add("Linked Debtor", 175);
            lvCustomers.Columns.Add("Active", 70);
            // Any change of selection re-evaluates the buttons, the detail text and the debtor
            // choice.
            lvCustomers.SelectedIndexChanged += (s, e) => UpdateSelectedCustomer();

            var detailRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0, 10, 0, 0) };
            detailRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            detailRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            detailRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            detailRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            lblDetail.Dock = DockStyle.Fill;
            lblDetail.AutoSize = true;
            lblDetail.ForeColor = Color.DimGray;
            lblDetail.Margin = new Padding(0, 6, 8, 4);
            cmbDebtor.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbDebtor.Width = 260;
            // These name DebtorChoice properties, so each item shows its DisplayName text.
            cmbDebtor.DisplayMember = "DisplayName";
            cmbDebtor.ValueMember = "Id";

            var debtorPanel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
            debtorPanel.Controls.Add(new Label { Text = "Debtor link:", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
            debtorPanel.Controls.Add(cmbDebtor);

            // With right-to-left flow the first control added sits rightmost, so on screen the
            // order is Approve, Revoke, Refresh, Close.
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var close = new Button { Text = "Close", Size = new Size(100, 34), DialogResult = DialogResult.Cancel };
            var refresh = new Button { Text = "Refresh", Size = new Size(100, 34) };
            btnRevoke.Text = "Revoke";
            btnRevoke.Size = new Size(100, 34);
            // Both action buttons stay disabled until UpdateSelectedCustomer finds a selected
            // active customer.
            btnRevoke.Enabled = false;
            btnApprove.Text = "Approve";
            btnApprove.Size = new Size(100, 34);
            btnApprove.Enabled = false;
            refresh.Click += (s, e) => LoadData();
            btnApprove.Click += (s, e) => SaveApproval(true);
            btnRevoke.Click += (s, e) => SaveApproval(false);
            buttons.Controls.Add(close);
            buttons.Controls.Add(refresh);
            buttons.Controls.Add(btnRevoke);
            buttons.Controls.Add(btnApprove);

            detailRow.Controls.Add(lblDetail, 0, 0);
            detailRow.Controls.Add(debtorPanel, 1, 0);
            detailRow.Controls.Add(buttons, 0, 1);
            detailRow.SetColumnSpan(buttons, 2);

            root.Controls.Add(help, 0, 0);
            root.Controls.Add(lvCustomers, 0, 1);
            root.Controls.Add(detailRow, 0, 2);
            Controls.Add(root);
            CancelButton = close;
        }

        private void LoadData()
        {
            try
            {
                using (var connection = DbHelper.Open())
                {
                    // The cache is cleared only after the connection has opened, so a failed Open
                    // keeps the previous rows.
                    _customers.Clear();
                    _customers.AddRange(DbHelper.GetOnlineCustomerAccounts(connection));
                    var debtors = DbHelper.GetAccounts(connection);
                    cmbDebtor.Items.Clear();
                    // This entry with a null Id must stay at index 0, because
                    // UpdateSelectedCustomer falls back to index 0 when no other match is found.
                    cmbDebtor.Items.Add(new DebtorChoice { Id = null, DisplayName = "No Debtor link" });
                    foreach (var debtor in debtors)
                        cmbDebtor.Items.Add(new DebtorChoice { Id = debtor.Id, DisplayName = debtor.AccountNo + " - " + debtor.Name });
                }

                // Repainting is suspended while the rows are rebuilt and resumes at EndUpdate.
                lvCustomers.BeginUpdate();
                // Clearing the items also drops the selection, so after every load, including the
                // reload after a save, no customer is selected until the user picks one again.
                lvCustomers.Items.Clear();
                foreach (var customer in _customers)
                {
                    var item = new ListViewItem(customer.DisplayName ?? "");
                    item.SubItems.Add(customer.Email ?? "");
                    item.SubItems.Add(customer.Phone ?? "");
                    item.SubItems.Add(customer.PayOnCollectionApproved ? "Approved" : "Not approved");
                    // The column stays blank without an account number; otherwise it shows a value
                    // such as "D100 - Smith".
                    item.SubItems.Add(string.IsNullOrWhiteSpace(customer.DebtorAccountNo) ? "" : customer.DebtorAccountNo + " - " + customer.DebtorName);
                    item.SubItems.Add(customer.Active ? "Yes" : "No");
                    // SelectedCustomer reads the customer object back from this Tag.
                    item.Tag = customer;
                    lvCustomers.Items.Add(item);
                }
                lvCustomers.EndUpdate();
                UpdateSelectedCustomer();
            }
            catch (Exception ex)
            {
                // Load failures are only reported here, so the list may still show the rows from
                // the previous load.
                MessageBox.Show(this, "Online customers could not be loaded. " + ex.Message, "Online Customers");
            }
        }

        private void UpdateSelectedCustomer()
        {
            var customer = SelectedCustomer;
            // Approve needs an active customer and stays enabled for customers who are already
            // approved, which lets staff change the debtor link. Revoke also requires an existing
            // approval.
            btnApprove.Enabled = customer != null && customer.Active;
            btnRevoke.Enabled = customer != null && customer.Active && customer.PayOnCollectionApproved;
            lblDetail.Text = customer == null
                ? "Customer accounts appear after the connector completes an online customer sync."
                : "Changes are queued securely and sent by the Back Office service on its next connector cycle.";
            if (customer == null) return;

            // This is a linear search for the customer's linked account. A null DebtorAccountId
            // equals the null Id of the first entry, so an unlinked customer selects "No Debtor
            // link".
            for (var i = 0; i < cmbDebtor.Items.Count; i++)
            {
                var choice = cmbDebtor.Items[i] as DebtorChoice;
                if (choice != null && choice.Id == customer.DebtorAccountId)
                {
                    cmbDebtor.SelectedIndex = i;
                    return;
                }
            }
            // This is reached when the linked debtor is not among the loaded accounts. Approving
            // in that state sends a null debtor id.
            cmbDebtor.SelectedIndex = 0;
        }

        private OnlineCustomerAccountItem SelectedCustomer
        {
            // MultiSelect is off, so at most one item is selected. The result is null when nothing
            // is selected or when the Tag is not a customer.
            get { return lvCustomers.SelectedItems.Count == 0 ? null : lvCustomers.SelectedItems[0].Tag as OnlineCustomerAccountItem; }
        }

        private void SaveApproval(bool approved)
        {
            var customer = SelectedCustomer;
            // The buttons are already disabled without a selection, but this guard also covers the
            // selection changing between the click and this line.
            if (customer == null) return;
            // The result is null if the combo box has no selected item, and it is then sent as no
            // link.
            var debtor = cmbDebtor.SelectedItem as DebtorChoice;
            try
            {
                using (var connection = DbHelper.Open())
                {
                    // Revoking always sends a null debtor id. Approving sends the chosen Id, or
                    // null for the "No Debtor link" entry.
                    DbHelper.QueueOnlineCustomerApproval(connection, customer, approved ? (debtor == null ? null : debtor.Id) : null, approved);
                    // A sync_now command for the customer's store follows on the same connection.
                    DbHelper.QueueOnlineOrderingCommand(connection, customer.StoreId, "sync_now");
                }
                MessageBox.Show(this, approved ? "Collection payment approval was queued and sync requested." : "Collection payment approval was revoked and sync requested.", "Online Customers");
                // Reloading shows the stored state and clears the selection.
                LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Approval could not be queued. " + ex.Message, "Online Customers");
            }
        }

        /// <summary>
        /// Item type for the debtor combo box; a null Id stands for no debtor link.
        /// </summary>
        private sealed class DebtorChoice
        {
            public long? Id { get; set; }
            public string DisplayName { get; set; }
        }
    }
}
