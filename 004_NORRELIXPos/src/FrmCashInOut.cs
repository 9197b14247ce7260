/*
 * A dialog that records money put into or taken out of the drawer during a shift: cash in, cash
 * out, or a safe drop. Save checks the shift, the amount and the reason, then writes one
 * cash_movements row through CashDb.InsertCashMovement and moves the session's cash-in or
 * cash-out total, so expected cash at the close includes the movement. The dialog stays open
 * after a save so several movements can be entered in a row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    internal class FrmCashInOut : Form
    {
        /// <summary>
        /// The three radio buttons share one parent panel, so Windows Forms lets only one of them
        /// be checked at a time.
        /// </summary>
        private readonly RadioButton rdoCashIn = new RadioButton();
        private readonly RadioButton rdoCashOut = new RadioButton();
        private readonly RadioButton rdoSafeDrop = new RadioButton();
        private readonly TextBox txtAmount = new TextBox();
        private readonly TextBox txtReason = new TextBox();
        private readonly Label lblExpected = new Label();
        private readonly Label lblStatus = new Label();
        private readonly Button btnSave = new Button();
        private readonly Button btnClose = new Button();

        public FrmCashInOut()
        {
            Text = "Cash In / Out";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(520, 360);
            MinimumSize = new Size(460, 340);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            rdoCashIn.Text = "Cash In";
            rdoCashOut.Text = "Cash Out";
            rdoSafeDrop.Text = "Safe Drop";
            rdoCashIn.AutoSize = true;
            rdoCashOut.AutoSize = true;
            rdoSafeDrop.AutoSize = true;
            // Cash In starts checked, so the dialog always opens with a movement type selected.
            rdoCashIn.Checked = true;

            var types = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 3, 0, 8)
            };
            types.Controls.Add(rdoCashIn);
            types.Controls.Add(rdoCashOut);
            types.Controls.Add(rdoSafeDrop);

            txtAmount.Dock = DockStyle.Fill;
            txtAmount.Font = new Font("Segoe UI", 11f);
            txtAmount.TextAlign = HorizontalAlignment.Right;
            txtAmount.Margin = new Padding(0, 3, 0, 8);

            txtReason.Dock = DockStyle.Fill;
            txtReason.Margin = new Padding(0, 3, 0, 8);

            lblExpected.AutoSize = true;
            lblExpected.ForeColor = Color.DimGray;
            lblExpected.Margin = new Padding(0, 3, 0, 8);

            lblStatus.AutoSize = true;
            lblStatus.Margin = new Padding(14, 8, 14, 4);

            var fields = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 4,
                Padding = new Padding(18)
            };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // One auto-sized row is added for each of the four AddField calls below, so every row
            // takes the height of its tallest control.
            for (var row = 0; row < 4; row++)
            {
                fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            AddField(fields, 0, "Movement", types);
            AddField(fields, 1, "Amount", txtAmount);
            AddField(fields, 2, "Reason", txtReason);
            AddField(fields, 3, "Expected Cash", lblExpected);

            btnSave.Text = "Save";
            btnSave.Size = new Size(110, 40);
            btnSave.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            // Saving does not close the dialog; the form stays open for the next entry.
            btnSave.Click += (s, e) => SaveMovement();
            btnClose.Text = "Close";
            btnClose.Size = new Size(110, 40);
            // Close sets DialogResult to Cancel, and together with CancelButton below, Escape also
            // closes the dialog.
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => Close();

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(14, 8, 14, 12)
            };
            // Right-to-left flow puts Close at the right edge and Save to its left.
            buttons.Controls.Add(btnClose);
            buttons.Controls.Add(btnSave);

            // Row 0 takes all spare height, so the status label and the buttons stay at the bottom
            // when the window is resized.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(fields, 0, 0);
            layout.Controls.Add(lblStatus, 0, 1);
            layout.Controls.Add(buttons, 0, 2);
            Controls.Add(layout);

            // Enter in either text box triggers SaveMovement through btnSave.
            AcceptButton = btnSave;
            CancelButton = btnClose;
            // The expected-cash figure is filled in once here and refreshed only after a
            // successful save, so it does not follow changes made elsewhere while the dialog is
            // open.
            UpdateExpected();
            Shown += (s, e) => txtAmount.Focus();
        }

        /// <summary>
        /// The caption goes in the fixed 130-pixel first column and the control in the stretching
        /// second column. Setting Dock to Fill here overrides any Dock the caller set earlier.
        /// </summary>
        private static void AddField(TableLayoutPanel layout, int row, string text, Control control)
        {
            var label = new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 3, 12, 8)
            };
            control.Dock = DockStyle.Fill;
            layout.Controls.Add(label, 0, row);
            layout.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// When a shift is open the label shows AppSession.ExpectedCash with two decimals.
        /// Otherwise it shows a text in its place.
        /// </summary>
        private void UpdateExpected()
        {
            lblExpected.Text = AppSession.ShiftOpen
                ? AppSession.ExpectedCash().ToString("0.00")
                : "No shift open";
        }

        /// <summary>
        /// The checks run in order: shift, amount, reason, then for money taken out, the cash the
        /// drawer should hold. The session totals move only after the row is written.
        /// </summary>
        private void SaveMovement()
        {
            // After a login the till's open shift is resumed first; none is opened here.
            if (!FrmShift.ResumeOpenShift(this))
            {
                // Nothing has been written at this point, so the cashier's entries stay in the
                // fields.
                MessageBox.Show("Open a shift first.", "Cash In / Out", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            decimal amount;
            // NumberStyles.Number with the current culture accepts group separators and a sign but
            // no currency symbol. Zero and negative values are rejected, so the direction of a
            // movement comes only from the radio buttons. Example: "1,250.50" under an English
            // culture parses to 1250.50.
            if (!decimal.TryParse((txtAmount.Text ?? "").Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out amount) || amount <= 0m)
            {
                MessageBox.Show("Enter a valid amount.", "Cash In / Out", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var reason = (txtReason.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(reason))
            {
                MessageBox.Show("Enter a reason for the movement.", "Cash In / Out", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // When neither Cash In nor Safe Drop is checked, the type is cash_out.
            string moveType = rdoCashIn.Checked ? "cash_in" : rdoSafeDrop.Checked ? "safe_drop" : "cash_out";
            // As with expenses, money cannot be taken out beyond the cash the drawer should hold
            // while that figure is positive.
            var expected = AppSession.ExpectedCash();
            // Safe drops are limited as cash out is. Example: with 300.00 expected, a drop of
            // 350.00 is refused, but 300.00 is allowed. When expected cash is zero or negative, no
            // limit applies. Cash in is never limited.
            if (moveType != "cash_in" && expected > 0m && amount > expected)
            {
                MessageBox.Show(string.Format("Amount exceeds expected cash on hand ({0:0.00}).", expected), "Cash In / Out", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    // The store, terminal and cashier ids are resolved on the same connection that
                    // writes the row. GetOrCreateTerminalId may add the terminal record as part of
                    // this save.
                    long storeId = CashDb.GetStoreId(conn, AppSession.StoreCode);
                    long terminalId = CashDb.GetOrCreateTerminalId(conn, storeId, AppSession.PosCode);
                    long? cashierId = CashDb.GetCashierId(conn, AppSession.CashierCode);
                    // A ShiftId of zero or below is stored as a null shift instead of an id.
                    CashDb.InsertCashMovement(
                        conn,
                        AppSession.ShiftId > 0 ? AppSession.ShiftId : (long?)null,
                        storeId,
                        terminalId,
                        cashierId,
                        AppSession.CashierCode ?? "",
                        moveType,
                        amount,
                        reason);
                }

                // Safe drops are added to the cash-out total, because only cash_in goes to
                // RecordCashIn. These totals change only after InsertCashMovement has returned
                // without an exception.
                if (moveType == "cash_in")
                    AppSession.RecordCashIn(amount);
                else
                    AppSession.RecordCashOut(amount);
                AuditLogger.Log(moveType, string.Format("amount={0:0.00};reason={1}", amount, reason));
            }
            catch (Exception ex)
            {
                // On failure the amount and reason stay in their fields, so the cashier can
                // correct them and press Save again.
                lblStatus.Text = "Save failed. " + ex.Message;
                lblStatus.ForeColor = Color.Maroon;
                return;
            }

            // The message uses the same two-decimal format as the expected-cash label, for example
            // "Safe drop of 50.00 saved."
            lblStatus.Text = (moveType == "cash_in" ? "Cash in" : moveType == "safe_drop" ? "Safe drop" : "Cash out") + " of " + amount.ToString("0.00") + " saved.";
            lblStatus.ForeColor = Color.DarkGreen;
            // The fields are cleared and the expected figure is refreshed, so it already reflects
            // this movement when the next amount is typed.
            txtAmount.Text = "";
            txtReason.Text = "";
            UpdateExpected();
            txtAmount.Focus();
        }
    }
}
