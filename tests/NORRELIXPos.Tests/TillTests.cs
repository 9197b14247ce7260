/*
 * The till's jobs, worked through FrmMainPos as a cashier would after logging in (each test
 * starts where Program.cs has passed the licence check): a cash sale, a part return of it, cash
 * in and out, manager approval, and receipt printing to the PDF queue and to a serial printer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NORRELIX.Pos.Tests
{
    /// <summary>
    /// Drives the point-of-sale main form the way a cashier would, through scripted steps, and
    /// checks what each till job leaves in the database and in the static AppSession. Each test
    /// first sets any terminal options on its own TillDatabase and logs in with a PIN. It then
    /// queues handlers for the main form, dialogs and message boxes on a TillScript, calls Run, and
    /// finally queries tables such as sales, cash_movements and approval_requests. The "till"
    /// collection turns off parallel runs against other collections, so tests that share AppSession
    /// state do not overlap.
    /// </summary>
    [CollectionDefinition("till", DisableParallelization = true)]
    public sealed class TillCollection
    {
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own database, and Dispose
    /// releases it when the test ends.
    /// </summary>
    [Collection("till")]
    public sealed class TillTests : IDisposable
    {
        private readonly TillDatabase _db = new TillDatabase();

        public void Dispose()
        {
            _db.Dispose();
        }

        /// <summary>
        /// Two loaves scanned, Pay, the shift's opening float, the cash tendered: the sale is saved.
        /// </summary>
        private static TillScript CashSale(TillScript till, string tendered)
        {
            // Only queues steps on the script passed in and returns it so more steps can be
            // chained; nothing happens until Run. The saved line has qty 2 and a total of 30, so
            // each loaf costs 15.
            return till
                .OnMain("scan", f => TillScript.Scan(f, "2*1001"))
                .PayCash(tendered);
        }

        [Fact]
        public void CashSaleWritesTheSaleItsTenderAndStock()
        {
            // Keeps receipt printing out of this sale, so the script only has to answer the sale
            // steps.
            _db.SetTerminalValue("receipt_print_enabled", "0");
            // Login comes before the script is built and run, so the main form opens already
            // signed in as the cashier.
            TillScript.Login(_db, TillDatabase.CashierPin);
            var till = CashSale(new TillScript(), "50");
            till.Run();

            Assert.Contains(till.Messages, m => m.StartsWith("Sale: Sale saved. Receipt:"));
            // Worked numbers: 50 tendered against a 30 total gives 20 change on the CASH tender
            // row.
            Assert.Equal("completed|30.0000|cashier1", _db.Scalar("SELECT CONCAT_WS('|', s.status, s.total, u.username) FROM sales s JOIN users u ON u.id = s.cashier_id"));
            Assert.Equal("White Bread|2.0000", _db.Scalar("SELECT CONCAT_WS('|', description, qty) FROM sale_items"));
            Assert.Equal("CASH|50.0000|20.0000", _db.Scalar("SELECT CONCAT_WS('|', t.code, st.tendered_amount, st.change_amount) FROM sale_tenders st JOIN tenders t ON t.id = st.tender_id"));
            // Two loaves leave stock item 1, so it ends at 48 from an opening level of 50.
            Assert.Equal(48m, Convert.ToDecimal(_db.Scalar("SELECT qty_on_hand FROM stock_balances WHERE stock_item_id = 1")));
            // CashSales grows by the sale total of 30, not by the 50 tendered.
            Assert.Equal(30m, AppSession.CashSales);
        }

        [Fact]
        public void PartOfASaleIsReturnedAgainstTheOriginalReceipt()
        {
            _db.SetTerminalValue("receipt_print_enabled", "0");
            TillScript.Login(_db, TillDatabase.CashierPin);
            string remainingAfterReturn = null;
            // Exactly 30 is tendered here, so the original sale gives no change before the return.
            var till = CashSale(new TillScript(), "30")
                .TillFunction("Return")
                .OnDialog("Return Lookup", d => { TillScript.Type(d, b => true, AppSession.LastReceiptNo); TillScript.Press(d, "OK"); })
                .On<FrmReturnSelection>(d =>
                {
                    // Only one of the two loaves is marked for return. The cell takes the quantity
                    // as text.
                    TillScript.All<DataGridView>(d).Single().Rows[0].Cells["ReturnQty"].Value = "1";
                    TillScript.Press(d, "Load Return");
                })
                .OnMain("refund", f => TillScript.Press(f, "Tender"))
                .On<FrmTender>(d => TillScript.Press(d, "Complete Refund"))
                .Message("Sale")
                // The same receipt again offers only the loaf not yet returned.
                .TillFunction("Return")
                .OnDialog("Return Lookup", d => { TillScript.Type(d, b => true, (string)_db.Scalar("SELECT sale_no FROM sales WHERE status = 'completed'")); TillScript.Press(d, "OK"); })
                .On<FrmReturnSelection>(d =>
                {
                    // Captured for the assertion after Run, because the grid is gone once the
                    // dialog is cancelled.
                    remainingAfterReturn = (string)TillScript.All<DataGridView>(d).Single().Rows[0].Cells["RemainingQty"].Value;
                    TillScript.Press(d, "Cancel");
                });
            till.Run();

            Assert.Contains(till.Messages, m => m.StartsWith("Sale: Return completed."));
            // The return is its own sales row, linked to the original through return_of_sale_id.
            // Its total is minus one loaf's price, so -15.
            Assert.Equal("-15.0000", _db.Scalar(@"
SELECT CONCAT(r.total) FROM sales r JOIN sales o ON o.id = r.return_of_sale_id
WHERE r.status = 'return' AND o.status = 'completed'"));
            Assert.Equal(1m, Convert.ToDecimal(_db.Scalar(@"
SELECT l.returned_qty FROM sale_return_links l JOIN sale_items si ON si.id = l.original_sale_item_id
WHERE si.description = 'White Bread'")));
            // 48 after the sale plus the one loaf returned gives 49.
            Assert.Equal(49m, Convert.ToDecimal(_db.Scalar("SELECT qty_on_hand FROM stock_balances WHERE stock_item_id = 1")));
            // 2 sold minus 1 returned leaves 1 loaf that can still be returned.
            Assert.Equal("1", remainingAfterReturn);
        }

        [Fact]
        public void CashInAndOutAreRecordedAgainstTheShift()
        {
            TillScript.Login(_db, TillDatabase.CashierPin);
            // A shift is opened with a float of 200 first, because the cash movements are checked
            // against the open shift.
            var till = new TillScript()
                .OnMain("open shift", f => FrmShift.EnsureShiftStartedForSale(f))
                .OnDialog("Opening Float", d => { TillScript.Type(d, b => true, "200"); TillScript.Press(d, "OK"); })
                .TillFunction("Cash In/Out")
                .On<FrmCashInOut>(d => Move(d, "Cash In", "100", "Change from the bank"))
                .On<FrmCashInOut>(d => Move(d, "Cash Out", "30", "Window cleaner"))
                .On<FrmCashInOut>(d => TillScript.Press(d, "Close"));
            till.Run();

            Assert.Equal("cash_in 100.00 Change from the bank|cash_out 30.00 Window cleaner", _db.Scalar(@"
SELECT GROUP_CONCAT(CONCAT_WS(' ', m.move_type, FORMAT(m.amount, 2), m.reason) ORDER BY m.id SEPARATOR '|')
FROM cash_movements m JOIN shifts s ON s.id = m.shift_id WHERE s.status = 'open' AND m.cashier_code = 'cashier1'"));
            // 200 float + 100 in - 30 out = 270. No sales were made in this test.
            Assert.Equal(270m, AppSession.ExpectedCash());
            using (var conn = _db.Open())
            {
                // Reads the shift's totals back from the database, separately from the in-memory
                // session figure checked above.
                var shift = CashDb.LoadShiftSnapshot(conn, AppSession.ShiftId);
                Assert.Equal(100m, shift.CashInTotal);
                Assert.Equal(30m, shift.CashOutTotal);
            }
        }

        private static void Move(FrmCashInOut dialog, string kind, string amount, string reason)
        {
            // Single throws unless exactly one radio button carries the given label.
            TillScript.All<RadioButton>(dialog).Single(r => r.Text == kind).Checked = true;
            var boxes = TillScript.All<TextBox>(dialog).ToList();
            // Relies on the dialog's order of text boxes: the first holds the amount, the second
            // the reason.
            boxes[0].Text = amount;
            boxes[1].Text = reason;
            TillScript.Press(dialog, "Save");
        }

        [Fact]
        public void ManagerApprovalByPinIsRefusedForACashierAndGrantedForAManager()
        {
            TillScript.Login(_db, TillDatabase.CashierPin);
            string refusal = null;
            var till = new TillScript()
                .OnMain("discount", f => TillScript.Press(f, "Discount"))
                .On<FrmManagerApproval>(d => { TillScript.Type(d, b => true, TillDatabase.CashierPin); TillScript.Press(d, "Approve"); })
                .On<FrmManagerApproval>(d =>
                {
                    refusal = string.Join(" ", TillScript.All<Label>(d).Select(l => l.Text));
                    TillScript.Press(d, "Cancel");
                })
                .Message("Manager Approval")
                .OnMain("discount again", f => TillScript.Press(f, "Discount"))
                .On<FrmManagerApproval>(TillScript.ManagerApproves)
                .OnDialog("Discount", d => { TillScript.Type(d, b => true, "10%"); TillScript.Press(d, "OK"); });
            till.Run();

            Assert.Contains("does not belong to an active manager", refusal);
            Assert.Contains("Manager Approval: Discount requires manager approval.", till.Messages);
            // The cancelled request has no resolver, so COALESCE turns its missing username into
            // an empty string.
            Assert.Equal("cancelled:|approved:manager1", _db.Scalar(@"
SELECT GROUP_CONCAT(CONCAT(r.status, ':', COALESCE(u.username, '')) ORDER BY r.id SEPARATOR '|')
FROM approval_requests r LEFT JOIN users u ON u.id = r.resolved_by WHERE r.action_key = 'discount'"));
            // A PIN entered at this till is logged as approved_local.
            Assert.Equal("approved_local", _db.Scalar("SELECT event_type FROM approval_request_events WHERE actor_name = 'Mo Manager'"));
            // The audit details record the discount kind and amount typed after approval.
            Assert.Equal("type=percent;value=10", _db.Scalar("SELECT GROUP_CONCAT(details) FROM audit_log WHERE action = 'discount'"));
        }

        [Fact]
        public void ARequestApprovedFromElsewhereLetsTheTillGoOn()
        {
            TillScript.Login(_db, TillDatabase.CashierPin);
            var till = new TillScript()
                .OnMain("discount", f => TillScript.Press(f, "Discount"))
                // A manager elsewhere resolves the pending request in the shared database.
                .On<FrmManagerApproval>(d => _db.Execute(
                    "UPDATE approval_requests SET status = 'approved', resolved_by = 2, resolved_at = NOW() WHERE status = 'pending';"))
                .OnDialog("Discount", d => { TillScript.Type(d, b => true, "5%"); TillScript.Press(d, "OK"); });
            till.Run();

            Assert.Equal("type=percent;value=5", _db.Scalar("SELECT GROUP_CONCAT(details) FROM audit_log WHERE action = 'discount'"));
        }

        [Fact]
        public void TheReceiptPrintsOnThePdfQueue()
        {
            _db.SetTerminalValue("receipt_printer", "PDF");
            // Taken two seconds early and given to PrintedPdfText together with the receipt
            // reference it searches for.
            DateTime started = DateTime.Now.AddSeconds(-2);
            TillScript.Login(_db, TillDatabase.CashierPin);
            var till = CashSale(new TillScript(), "30");
            till.Run();

            Assert.Contains(till.Messages, m => m.Contains("Receipt printed."));
            // The PDF printer names its files from the job title; the receipt is known by its text.
            string receiptNo = AppSession.LastReceiptNo;
            // Null means no PDF held the reference, which the next assertion reports together with
            // the receipt number.
            string text = TillScript.PrintedPdfText(started, "Receipt Ref: " + receiptNo);
            Assert.True(text != null, "No PDF holds receipt " + receiptNo);
            Assert.Contains("Cashier: Cara Cashier", text);
            // \s+ allows any padding between the label and the amount on the receipt line.
            Assert.Matches(@"Total:\s+R 30\.00", text);
            Assert.Matches(@"Tender:\s+CASH R 30\.00", text);
        }

        [Fact]
        public void TheReceiptPrintsAndTheDrawerOpensOnASerialPrinter()
        {
            // The process id keeps this port name apart from those of other test runs on the same
            // machine.
            string port = "/dev/ttyUSBnx004t" + Process.GetCurrentProcess().Id;
            // A fresh temporary folder for each run, so files left by earlier runs are not read.
            string output = Path.Combine(Path.GetTempPath(), "nx004-serial-" + Guid.NewGuid().ToString("N"));
            var printer = TillScript.StartSerialPrinter(port, output);
            try
            {
                // Waits for the printer's "ready" line before the till is pointed at its port.
                Assert.StartsWith("ready", printer.StandardOutput.ReadLine());
                _db.SetTerminalValue("receipt_output_mode", "SerialReceiptPrinter");
                _db.SetTerminalValue("serial_receipt_port", port);
                // Turns the drawer pulse on, which is what later writes drawer.log.
                _db.SetTerminalValue("serial_receipt_drawer_pulse_enabled", "1");
                TillScript.Login(_db, TillDatabase.CashierPin);
                var till = CashSale(new TillScript(), "50");
                till.Run();

                Assert.Contains(till.Messages, m => m.Contains("Receipt printed."));
                // The function returns null until a receipt file exists, and then the text of the
                // first one found.
                string receipt = TillScript.WaitFor(() => Directory.GetFiles(output, "receipt-*.txt").Select(File.ReadAllText).FirstOrDefault());
                Assert.Contains("Receipt Ref: " + AppSession.LastReceiptNo, receipt);
                Assert.Contains("NORRELIX Test Store", receipt);
                // The receipt text must include a "(cut)" marker.
                Assert.Contains("(cut)", receipt);
                Assert.Contains("drawer pulse", TillScript.WaitFor(() => File.Exists(Path.Combine(output, "drawer.log")) ? File.ReadAllText(Path.Combine(output, "drawer.log")) : null));
            }
            finally
            {
                // Runs even when an assertion fails, so the printer process, port and output
                // folder are not left behind.
                TillScript.StopSerialPrinter(printer, port, output);
            }
        }
    }
}
