/*
 * A Windows Forms dialog whose constructor builds a scrolling field grid above a button bar, then
 * calls LoadExpenseTypes to fill the type list from the store's active expense_types rows.
 * Changing the selected type calls ApplyExpenseTypeSelection, which enables or zeroes the tax box.
 * SaveExpense runs its checks in a fixed order (shift, approval, amount, tax, type, note, expected
 * cash), then writes both rows on one connection and transaction. After the commit it updates the
 * session and the audit log, clears the inputs and reloads the types. A non-blank New Type text
 * takes precedence over the combo selection in both GetSelectedTypeName and ResolveExpenseTypeId.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    /// <summary>
    /// Holds no data of its own beyond its controls; every save reads the current control values
    /// and the AppSession state.
    /// </summary>
    public class FrmExpense : Form
    {
        /// <summary>
        /// Created in InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Holds ExpenseTypeItem objects, so SelectedItem carries the row id and taxable flag;
        /// DropDownList prevents free typing, which is why new names go through txtNewType.
        /// </summary>
        private readonly ComboBox cboType = new ComboBox();
        /// <summary>
        /// When this holds non-blank text it overrides the combo for both the saved type id and the
        /// name used in the reason and the audit line.
        /// </summary>
        private readonly TextBox txtNewType = new TextBox();
        private readonly TextBox txtAmount = new TextBox();
        private readonly TextBox txtTax = new TextBox();
        private readonly TextBox txtNote = new TextBox();
        private readonly Button btnRefresh = new Button();
        private readonly Button btnSave = new Button();
        private readonly Button btnClose = new Button();
        private readonly Label lblStatus = new Label();

        public FrmExpense()
        {
            // Runs first so that the title, size and scaling set below overwrite the values
            // InitializeComponent assigns.
            InitializeComponent();

            Text = "Expense";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(620, 520);
            MinimumSize = new Size(500, 430);

            // Row 0 takes all leftover height and row 1 sizes to the buttons, so the buttons stay
            // visible when the window is shrunk.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // AutoScroll lets the fields scroll when the window is near its 500x430 minimum.
            var bodyScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(18)
            };

            var fields = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 6,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (var row = 0; row < 6; row++)
            {
                fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            cboType.Dock = DockStyle.Fill;
            cboType.DropDownStyle = ComboBoxStyle.DropDownList;
            cboType.Margin = new Padding(0, 2, 0, 8);
            // Also raised when LoadExpenseTypes sets SelectedIndex to 0, which is how the tax box
            // gets its state after each load.
            cboType.SelectedIndexChanged += (s, e) => ApplyExpenseTypeSelection();

            txtNewType.Dock = DockStyle.Fill;
            txtNewType.Font = new Font("Segoe UI", 9.5f);
            txtNewType.Margin = new Padding(0, 3, 0, 8);

            txtAmount.Dock = DockStyle.Fill;
            txtAmount.Font = new Font("Segoe UI", 11f);
            txtAmount.TextAlign = HorizontalAlignment.Right;
            txtAmount.Margin = new Padding(0, 3, 0, 8);

            txtTax.Dock = DockStyle.Fill;
            txtTax.Font = new Font("Segoe UI", 9.5f);
            txtTax.TextAlign = HorizontalAlignment.Right;
            // Starts at "0.00" so the tax parse in SaveExpense succeeds when the box is left
            // alone.
            txtTax.Text = "0.00";
            txtTax.Margin = new Padding(0, 3, 0, 8);

            txtNote.Dock = DockStyle.Fill;
            txtNote.Multiline = true;
            txtNote.ScrollBars = ScrollBars.Vertical;
            txtNote.MinimumSize = new Size(0, 100);
            txtNote.Height = 100;
            txtNote.Font = new Font("Segoe UI", 9.5f);
            txtNote.Margin = new Padding(0, 3, 0, 8);

            lblStatus.Dock = DockStyle.Fill;
            lblStatus.AutoSize = true;
            lblStatus.Text = "Ready";
            lblStatus.ForeColor = Color.DimGray;
            lblStatus.Margin = new Padding(0, 4, 0, 0);

            // Places a left-aligned label in column 0 and the control in column 1 of the given
            // row.
            Action<int, string, Control> addField = (row, labelText, control) =>
            {
                var label = new Label
                {
                    Text = labelText,
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(0, 3, 12, 8)
                };
                fields.Controls.Add(label, 0, row);
                fields.Controls.Add(control, 1, row);
            };

            addField(0, "Expense Type", cboType);
            addField(1, "New Type", txtNewType);
            addField(2, "Amount", txtAmount);
            addField(3, "Tax Amount", txtTax);
            addField(4, "Note", txtNote);
            addField(5, "Status", lblStatus);

            var group = new GroupBox
            {
                Text = "Expense Details",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };
            group.Controls.Add(fields);
            bodyScroll.Controls.Add(group);

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(105, 38);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            // Reloading clears the list and selects the first item again, so the current selection
            // is lost.
            btnRefresh.Click += (s, e) => LoadExpenseTypes();

            btnSave.Text = "Save Expense";
            btnSave.Size = new Size(135, 38);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btnSave.Click += (s, e) => SaveExpense();

            btnClose.Text = "Close";
            btnClose.Size = new Size(105, 38);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            // Together with CancelButton below, this lets Esc close the dialog.
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => Close();

            // RightToLeft flow puts the first-added Close button at the far right, so the bar
            // reads Refresh, Save, Close from left to right.
            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Padding = new Padding(18, 10, 18, 12),
                Margin = new Padding(0)
            };
            actions.Controls.Add(btnClose);
            actions.Controls.Add(btnSave);
            actions.Controls.Add(btnRefresh);

            root.Controls.Add(bodyScroll, 0, 0);
            root.Controls.Add(actions, 0, 1);

            Controls.Clear();
            Controls.Add(root);
            // txtNote leaves AcceptsReturn at its default, so pressing Enter in the note box also
            // presses Save.
            AcceptButton = btnSave;
            CancelButton = btnClose;

            // Runs before the form is shown; a database failure appears in lblStatus instead of
            // throwing out of the constructor.
            LoadExpenseTypes();
            // Focus is deferred to Shown because a control cannot take focus before its form is
            // visible.
            Shown += (s, e) =>
            {
                txtAmount.Focus();
                txtAmount.SelectAll();
            };
        }

        private void AddLabel(TableLayoutPanel panel, string text, int col, int row)
        {
            var label = new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
            panel.Controls.Add(label, col, row);
        }

        /// <summary>
        /// Opens its own connection, makes sure the store has at least one expense type, then lists
        /// the active ones by name.
        /// </summary>
        private void LoadExpenseTypes()
        {
            // Cleared before the try, so a failed load leaves the list empty.
            cboType.Items.Clear();
            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    var storeId = ResolveStoreId(conn);
                    // The check counts any row for the store, active or not, so a store whose
                    // types are all inactive gets no default and ends up with an empty list.
                    EnsureDefaultExpenseType(conn, storeId);

                    using (var cmd = new MySqlCommand(@"
SELECT id, name, taxable
FROM expense_types
WHERE store_id=@sid AND active=1
ORDER BY name;", conn))
                    {
                        cmd.Parameters.AddWithValue("@sid", storeId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Taxable is true only when the column is exactly 1; NULL or any
                                // other value reads as not taxable.
                                cboType.Items.Add(new ExpenseTypeItem
                                {
                                    Id = reader.GetInt64(0),
                                    Name = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                    Taxable = !reader.IsDBNull(2) && reader.GetInt32(2) == 1
                                });
                            }
                        }
                    }
                }

                // After Clear the index is -1, so setting 0 raises SelectedIndexChanged; an empty
                // list raises nothing, hence the direct call that disables and zeroes the tax box.
                if (cboType.Items.Count > 0)
                {
                    cboType.SelectedIndex = 0;
                }
                else
                {
                    ApplyExpenseTypeSelection();
                }

                lblStatus.Text = "Loaded " + cboType.Items.Count + " expense type(s)";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Load failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Approval is asked before the inputs are parsed, so an input rejected afterwards needs a
        /// new approval on the next attempt.
        /// </summary>
        private void SaveExpense()
        {
            // After a login the till's open shift is resumed first; none is opened here.
            if (!FrmShift.ResumeOpenShift(this))
            {
                MessageBox.Show("Open a shift first.", "Expense", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var authForm = new FrmManagerApproval("Expense", "Expense requested on " + AppSession.PosCode + " by " + AppSession.CashierName))
            {
                // Both an OK dialog result and the Approved flag are required; closing the
                // approval dialog any other way aborts silently.
                if (authForm.ShowDialog(this) != DialogResult.OK || !authForm.Approved)
                {
                    return;
                }
            }

            decimal amount;
            // NumberStyles.Number with the current culture accepts group separators and a sign,
            // e.g. "1,250.50" gives 1250.50 under en-US; zero and negatives are rejected.
            if (!decimal.TryParse((txtAmount.Text ?? "").Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out amount) || amount <= 0m)
            {
                MessageBox.Show("Enter a valid amount.", "Expense", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            decimal taxAmount;
            // Zero tax is allowed, which is also the value a non-taxable type leaves in the
            // disabled box.
            if (!decimal.TryParse((txtTax.Text ?? "").Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out taxAmount) || taxAmount < 0m)
            {
                MessageBox.Show("Enter a valid tax amount.", "Expense", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Amount 10.00 with tax 12.00 is rejected; tax equal to the amount passes.
            if (taxAmount > amount)
            {
                MessageBox.Show("Tax amount cannot exceed the expense amount.", "Expense", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Blank only when the selected item has an empty name; with nothing selected the
            // fallback "Expense" passes here and ResolveExpenseTypeId later throws inside the
            // transaction.
            var typeName = GetSelectedTypeName();
            var note = (txtNote.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(typeName))
            {
                MessageBox.Show("Select or enter an expense type.", "Expense", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(note))
            {
                MessageBox.Show("Enter a note for the expense.", "Expense", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The cap applies only when expected cash is positive: with 50.00 expected, 60.00 is
            // refused, while at 0 or below any amount passes.
            var expected = AppSession.ExpectedCash();
            if (expected > 0m && amount > expected)
            {
                MessageBox.Show(string.Format("Expense amount exceeds expected cash on hand ({0:0.00}).", expected), "Expense", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    var storeId = ResolveStoreId(conn);
                    // These lookups run before the transaction begins, so any work they do is not
                    // rolled back with it.
                    var terminalId = CashDb.GetOrCreateTerminalId(conn, storeId, AppSession.PosCode);
                    // May be null; both inserts then store NULL for cashier_id.
                    var cashierId = CashDb.GetCashierId(conn, AppSession.CashierCode);

                    using (var tx = conn.BeginTransaction())
                    {
                        try
                        {
                            // Resolved inside the transaction so a newly inserted type disappears
                            // again if either later insert fails.
                            var expenseTypeId = ResolveExpenseTypeId(conn, tx, storeId);
                            // The reason stored with the cash movement combines the two, e.g.
                            // "Fuel - van refill".
                            var reason = typeName + " - " + note;

                            using (var insertExpense = new MySqlCommand(@"
INSERT INTO expenses (store_id, terminal_id, cashier_id, expense_type_id, amount, tax_amount)
VALUES (@store_id, @terminal_id, @cashier_id, @expense_type_id, @amount, @tax_amount);", conn, tx))
                            {
                                insertExpense.Parameters.AddWithValue("@store_id", storeId);
                                insertExpense.Parameters.AddWithValue("@terminal_id", terminalId);
                                insertExpense.Parameters.AddWithValue("@cashier_id", cashierId ?? (object)DBNull.Value);
                                insertExpense.Parameters.AddWithValue("@expense_type_id", expenseTypeId);
                                insertExpense.Parameters.AddWithValue("@amount", amount);
                                insertExpense.Parameters.AddWithValue("@tax_amount", taxAmount);
                                insertExpense.ExecuteNonQuery();
                            }

                            // The cash-out amount is the full expense amount including tax.
                            using (var insertMove = new MySqlCommand(@"
INSERT INTO cash_movements (shift_id, store_id, terminal_id, cashier_id, cashier_code, move_type, amount, reason)
VALUES (@shift_id, @store_id, @terminal_id, @cashier_id, @cashier_code, 'cash_out', @amount, @reason);", conn, tx))
                            {
                                // A shift id of 0 or less is stored as NULL.
                                insertMove.Parameters.AddWithValue("@shift_id", AppSession.ShiftId > 0 ? (object)AppSession.ShiftId : DBNull.Value);
                                insertMove.Parameters.AddWithValue("@store_id", storeId);
                                insertMove.Parameters.AddWithValue("@terminal_id", terminalId);
                                insertMove.Parameters.AddWithValue("@cashier_id", cashierId ?? (object)DBNull.Value);
                                insertMove.Parameters.AddWithValue("@cashier_code", AppSession.CashierCode ?? "");
                                insertMove.Parameters.AddWithValue("@amount", amount);
                                insertMove.Parameters.AddWithValue("@reason", reason);
                                insertMove.ExecuteNonQuery();
                            }

                            // The session cash-out total changes only after the commit, so a
                            // failed insert leaves expected cash untouched.
                            tx.Commit();
                            AppSession.RecordCashOut(amount);
                            // The inputs are still populated here, so the name matches the one
                            // saved in the reason.
                            AuditLogger.Log("expense", string.Format("type={0};amount={1:0.00};tax={2:0.00};note={3}", GetSelectedTypeName(), amount, taxAmount, note));
                        }
                        catch
                        {
                            // A failing rollback is swallowed so the original exception is the one
                            // rethrown to the outer catch.
                            try { tx.Rollback(); } catch { }
                            throw;
                        }
                    }
                }

                lblStatus.Text = "Expense saved";
                // Tax goes back to "0.00", though the reload below may re-set it through the first
                // item's taxable flag.
                txtAmount.Text = "";
                txtTax.Text = "0.00";
                txtNote.Text = "";
                txtNewType.Text = "";
                MessageBox.Show("Expense saved.", "Expense", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads so a type created from New Type appears in the list.
                LoadExpenseTypes();
            }
            catch (Exception ex)
            {
                // Covers failures from opening the connection through the inserts; the dialog
                // stays open with the inputs still filled in.
                MessageBox.Show("Save failed. " + ex.Message, "Expense", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// No selection or a non-taxable type disables the tax box and forces "0.00"; a taxable
        /// type enables it and keeps whatever value is in it.
        /// </summary>
        private void ApplyExpenseTypeSelection()
        {
            var selected = cboType.SelectedItem as ExpenseTypeItem;
            var taxable = selected != null && selected.Taxable;
            txtTax.Enabled = taxable;
            if (!taxable)
            {
                txtTax.Text = "0.00";
            }
        }

        /// <summary>
        /// Called on every load and every save, always with the store code and name held by
        /// AppSession.
        /// </summary>
        private long ResolveStoreId(MySqlConnection conn)
        {
            return PosSchema.EnsureStore(conn, AppSession.StoreCode, AppSession.StoreName);
        }

        /// <summary>
        /// Runs on the plain connection without a transaction, so the default row is committed as
        /// soon as it is inserted.
        /// </summary>
        private void EnsureDefaultExpenseType(MySqlConnection conn, long storeId)
        {
            using (var cmd = new MySqlCommand("SELECT id FROM expense_types WHERE store_id=@sid LIMIT 1", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                var scalar = cmd.ExecuteScalar();
                if (scalar != null && scalar != DBNull.Value)
                {
                    return;
                }
            }

            using (var insert = new MySqlCommand("INSERT INTO expense_types (store_id, name, taxable, active) VALUES (@sid, 'General Expense', 0, 1)", conn))
            {
                insert.Parameters.AddWithValue("@sid", storeId);
                insert.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A typed name is matched exactly within the store and returned even if that row is
        /// inactive; otherwise a non-taxable, active row is inserted under the caller's
        /// transaction.
        /// </summary>
        private long ResolveExpenseTypeId(MySqlConnection conn, MySqlTransaction tx, long storeId)
        {
            var typed = (txtNewType.Text ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(typed))
            {
                using (var select = new MySqlCommand("SELECT id FROM expense_types WHERE store_id=@sid AND name=@name LIMIT 1", conn, tx))
                {
                    select.Parameters.AddWithValue("@sid", storeId);
                    select.Parameters.AddWithValue("@name", typed);
                    var scalar = select.ExecuteScalar();
                    if (scalar != null && scalar != DBNull.Value)
                    {
                        return Convert.ToInt64(scalar);
                    }
                }

                using (var insert = new MySqlCommand("INSERT INTO expense_types (store_id, name, taxable, active) VALUES (@sid, @name, 0, 1)", conn, tx))
                {
                    insert.Parameters.AddWithValue("@sid", storeId);
                    insert.Parameters.AddWithValue("@name", typed);
                    insert.ExecuteNonQuery();
                    // LastInsertedId is the auto-increment id produced by this insert on this
                    // connection.
                    return insert.LastInsertedId;
                }
            }

            var selected = cboType.SelectedItem as ExpenseTypeItem;
            if (selected != null) return selected.Id;
            // Reaches SaveExpense's inner catch, which rolls back, and the outer catch then shows
            // "Save failed." with this message.
            throw new InvalidOperationException("Select or enter an expense type.");
        }

        /// <summary>
        /// Falls back to "Expense" when nothing is typed and nothing is selected, so the result is
        /// blank only for an item with an empty name.
        /// </summary>
        private string GetSelectedTypeName()
        {
            var typed = (txtNewType.Text ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(typed)) return typed;

            var selected = cboType.SelectedItem as ExpenseTypeItem;
            return selected == null ? "Expense" : selected.Name;
        }

        /// <summary>
        /// Disposes the components container; the controls are released through the form's own
        /// control disposal.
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
        /// Every value set here is overwritten by the constructor right after the call.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(900, 600);
            Text = "Expense";
        }

        /// <summary>
        /// ToString returns Name, which is the text the combo box shows for each item.
        /// </summary>
        private sealed class ExpenseTypeItem
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public bool Taxable { get; set; }
            public override string ToString() { return Name; }
        }
    }
}
