/*
 * More of the till's jobs, worked through FrmMainPos as a cashier would after logging in (each
 * test starts where Program.cs has passed the licence check): a lay-by and its last payment after
 * the cashier has logged in again, an account sale and an account payment, a discount approved by
 * a manager, a promotion, a held sale recalled after serving another customer, the X report, a web
 * order recalled and paid (also from a held sale), and an expense. Each checks what the job leaves
 * in the database (sales, tenders, balances, stock).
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
    /// This collection is shared with ReceiptPreviewPrintTests, so these tests never overlap with
    /// that class's tests.
    /// </summary>
    [Collection("till")]
    public sealed class TillJobTests : IDisposable
    {
        /// <summary>
        /// A new seeded database for every test, since xUnit builds a new instance per test.
        /// </summary>
        private readonly TillDatabase _db = new TillDatabase();

        public TillJobTests()
        {
            // Printing of sale receipts is turned off for every test in this class. The X report
            // test adds its own output settings on top of this.
            _db.SetTerminalValue("receipt_print_enabled", "0");
        }

        public void Dispose()
        {
            _db.Dispose();
        }

        /// <summary>
        /// Convert.ToString turns both null (no row) and DBNull (NULL value) into an empty string,
        /// so a missing row fails the comparison rather than throwing.
        /// </summary>
        private string Row(string sql)
        {
            return Convert.ToString(_db.Scalar(sql));
        }

        /// <summary>
        /// Item 1 is the seeded bread, starting from the 50-unit movement. For example, one sale of
        /// two loaves is expected to leave 48.
        /// </summary>
        private decimal StockOnHand()
        {
            return Convert.ToDecimal(_db.Scalar("SELECT qty_on_hand FROM stock_balances WHERE stock_item_id = 1"));
        }

        [Fact]
        public void ALayByTakesADepositAndItsLastPaymentClearsIt()
        {
            TillScript.Login(_db, TillDatabase.CashierPin);
            // Two loaves come to 30.00. The first tender of the shift asks for an opening float of
            // 500. The lay-by takes 10 now, leaving 20 due.
            var till = new TillScript()
                .OnMain("scan", f => TillScript.Scan(f, "2*1001"))
                .OnMain("pay", f => TillScript.Press(f, "Tender"))
                .OnDialog("Opening Float", d => { TillScript.Type(d, b => true, "500"); TillScript.Press(d, "OK"); })
                .On<FrmTender>(d =>
                {
                    TillScript.Press(d, "Lay-By");
                    TillScript.Type(d, b => b.Name == "txtTendered", "10");
                    TillScript.Press(d, "Complete Tender");
                })
                .On<FrmLayByCustomer>(d =>
                {
                    // The boxes are taken in control order: the first is the customer's name and
                    // the second the phone number, which the payment search below uses.
                    var boxes = TillScript.All<TextBox>(d).ToList();
                    boxes[0].Text = "Lerato Dube";
                    boxes[1].Text = "0821234567";
                    TillScript.Press(d, "OK");
                })
                .Message("Sale");
            till.Run();
            // The customer comes back later; the cashier has logged in again, and the payment
            // goes onto the till's open shift.
            TillScript.Login(_db, TillDatabase.CashierPin);
            var payment = new TillScript()
                .TillFunction("Lay-By Payment")
                .On<FrmLayByPayment>(d =>
                {
                    // boxes[0] is the phone search and boxes[1] the amount. 20 is exactly the
                    // balance left after the 10 deposit, so this payment clears the lay-by.
                    var boxes = TillScript.All<TextBox>(d).ToList();
                    boxes[0].Text = "0821234567";
                    TillScript.Press(d, "Search");
                    boxes[1].Text = "20";
                    TillScript.Press(d, "Take Payment");
                })
                .Message("Lay-By")
                .On<FrmLayByPayment>(d => TillScript.Press(d, "Close"));
            payment.Run();

            // 30.00 total minus the 10.00 deposit leaves 20.00 due.
            Assert.Contains(till.Messages, m => m.StartsWith("Sale: Sale saved.") && m.Contains("Balance Due: 20.00"));
            Assert.Equal("Lay-By: Payment recorded.", Assert.Single(payment.Messages));
            // Exactly one open shift means the payment after logging in again went onto the
            // existing shift rather than opening a second one.
            Assert.Equal(1L, Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM shifts WHERE status = 'open'")));
            // Decimal columns print with four places. A balance of 0.0000 shows that the 20
            // payment settled the lay-by in full.
            Assert.Equal("1|30.0000|0.0000|Lerato Dube", Row("SELECT CONCAT_WS('|', is_layby, total, layby_balance, layby_customer_name) FROM sales"));
            // The LAYBY tender rows in id order are the deposit, then the final payment; together
            // they make the 30.00 total.
            Assert.Equal("10.0000|20.0000", Row(@"
SELECT GROUP_CONCAT(st.amount ORDER BY st.id SEPARATOR '|') FROM sale_tenders st JOIN tenders t ON t.id = st.tender_id WHERE t.code = 'LAYBY'"));
            // Paid in full: the goods go to packing, once.
            Assert.Equal(1L, Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM packing_orders p JOIN sales s ON s.id = p.sale_id")));
            // 50 - 2 = 48: the two loaves leave stock once, despite two payments.
            Assert.Equal(48m, StockOnHand());
            // AppSession.LayBySales is expected to carry the lay-by's full 30.00 total.
            Assert.Equal(30m, AppSession.LayBySales);
        }

        [Fact]
        public void ALayByPaymentCountsAPaymentTakenOnAnotherTillAfterTheSearch()
        {
            TillScript.Login(_db, TillDatabase.CashierPin);
            // The lay-by is inserted straight into the database with 20 due, taking its terminal
            // id from the terminals table. The shift is opened first with a 200 float.
            var payment = new TillScript()
                .OnMain("open shift", f => FrmShift.EnsureShiftStartedForSale(f))
                .OnDialog("Opening Float", d => { TillScript.Type(d, b => true, "200"); TillScript.Press(d, "OK"); })
                .OnMain("a lay-by with 20.00 due", f => _db.Execute(@"
INSERT INTO sales (store_id, terminal_id, sale_no, status, total, is_layby, layby_balance, layby_customer_name, layby_customer_phone)
  SELECT 1, id, 'S01-POS1-000001', 'completed', 30, 1, 20, 'Lerato Dube', '0821234567' FROM terminals;"))
                .TillFunction("Lay-By Payment")
                .On<FrmLayByPayment>(d =>
                {
                    // The search loads the balance of 20. The update below then lowers it to 5 in
                    // the database only, behind the form's back.
                    var boxes = TillScript.All<TextBox>(d).ToList();
                    boxes[0].Text = "0821234567";
                    TillScript.Press(d, "Search");
                    // Meanwhile another till takes 15.00 of it.
                    _db.Execute("UPDATE sales SET layby_balance = 5;");
                    boxes[1].Text = "20";
                    TillScript.Press(d, "Take Payment");
                })
                .Message("Lay-By")
                .On<FrmLayByPayment>(d => TillScript.Press(d, "Close"));
            payment.Run();

            // Paying 20 must be refused against the stored 5, not the 20 seen at search time.
            Assert.Equal("Lay-By: Payment failed. Payment cannot exceed balance.", Assert.Single(payment.Messages));
            // The refused payment leaves the balance that the other till's payment set.
            Assert.Equal("5.0000", Row("SELECT layby_balance FROM sales"));
        }

        [Fact]
        public void AnAccountSaleChargesTheAccountAndAPaymentLowersItsBalance()
        {
            // The account starts with a zero balance and a 1000 credit limit, enough for the 30.00
            // sale.
            _db.Execute("INSERT INTO accounts (store_id, account_no, name, balance, credit_limit, active) VALUES (1, 'A100', 'Acme Builders', 0, 1000, 1);");
            TillScript.Login(_db, TillDatabase.CashierPin);
            // The Account tender opens the lookup, Select Account picks the account there, and the
            // tender is then completed for the full 30.00.
            var till = new TillScript()
                .OnMain("scan", f => TillScript.Scan(f, "2*1001"))
                .OnMain("pay", f => TillScript.Press(f, "Tender"))
                .OnDialog("Opening Float", d => { TillScript.Type(d, b => true, "500"); TillScript.Press(d, "OK"); })
                .On<FrmTender>(d => TillScript.Press(d, "Account"))
                .On<FrmAccountLookup>(d => TillScript.Press(d, "Select Account"))
                .On<FrmTender>(d => TillScript.Press(d, "Complete Tender"))
                .Message("Sale");
            till.Run();
            // The customer pays later, after the cashier has logged in again.
            TillScript.Login(_db, TillDatabase.CashierPin);
            // After logging in again, a 20 payment is taken through the Account till function. Its
            // receipt preview and the lookup are closed in turn.
            new TillScript()
                .TillFunction("Account")
                .On<FrmAccountLookup>(d => TillScript.Press(d, "Payment"))
                .On<FrmAccountPayment>(d => { TillScript.Type(d, b => true, "20"); TillScript.Press(d, "Save"); })
                .On<FrmReceiptPreview>(d => TillScript.Press(d, "Close"))
                .On<FrmAccountLookup>(d => TillScript.Press(d, "Close"))
                .Run();

            // The whole sale is paid by one ACCOUNT tender row.
            Assert.Equal("ACCOUNT|30.0000", Row("SELECT CONCAT_WS('|', t.code, st.amount) FROM sale_tenders st JOIN tenders t ON t.id = st.tender_id"));
            // The charge is linked to the sale. The payment is stored negative with no sale, so IF
            // on the NULL comparison gives '-'.
            Assert.Equal("charge 30.00 sale|payment -20.00 -", Row(@"
SELECT GROUP_CONCAT(CONCAT_WS(' ', x.type, FORMAT(x.amount, 2), IF(x.sale_id = s.id, 'sale', '-')) ORDER BY x.id SEPARATOR '|')
FROM account_transactions x JOIN accounts a ON a.id = x.account_id LEFT JOIN sales s ON s.id = x.sale_id WHERE a.account_no = 'A100'"));
            // 0 + 30 charged - 20 paid = 10.
            Assert.Equal(10m, Convert.ToDecimal(_db.Scalar("SELECT balance FROM accounts WHERE account_no = 'A100'")));
            Assert.Equal(48m, StockOnHand());
            Assert.Contains("ACCOUNT PAYMENT", AppSession.LastReceiptText);
            // The cash paid in stays in the drawer's expected cash that X and Z reports reload.
            using (var conn = _db.Open())
                Assert.Equal(20m, CashDb.LoadShiftSnapshot(conn, AppSession.ShiftId).CashInTotal);
        }

        [Fact]
        public void AnApprovedDiscountIsTakenOffTheSale()
        {
            TillScript.Login(_db, TillDatabase.CashierPin);
            // The discount needs a manager's approval before its amount can be typed. 10% of the
            // 30.00 basket is 3.00.
            var till = new TillScript()
                .OnMain("scan", f => TillScript.Scan(f, "2*1001"))
                .OnMain("discount", f => TillScript.Press(f, "Discount"))
                .On<FrmManagerApproval>(TillScript.ManagerApproves)
                .OnDialog("Discount", d => { TillScript.Type(d, b => true, "10%"); TillScript.Press(d, "OK"); });
            till.PayCash("30").Run();

            // A total of 30 - 3 = 27.00. Its 15% VAT, taken as included, is 27 × 15 / 115 =
            // 3.5217, stored as 3.5200.
            Assert.Equal("30.0000|3.0000|27.0000|3.5200", Row("SELECT CONCAT_WS('|', subtotal, discount_total, total, tax_total) FROM sales"));
            Assert.Equal("3.0000", Row("SELECT FORMAT(discount, 4) FROM sale_items"));
            // The cash tender covers 27.00 from 30 tendered, giving 3.00 change.
            Assert.Equal("27.0000|30.0000|3.0000", Row("SELECT CONCAT_WS('|', amount, tendered_amount, change_amount) FROM sale_tenders"));
        }

        [Fact]
        public void APromotionPricesTheBasket()
        {
            // "2 for 25.00" on the bread, as the Back Office's promotions screen stores it.
            _db.Execute(@"INSERT INTO promotions (store_id, name, promo_type, scope, value, plu_id, trigger_qty)
VALUES (1, 'Bread 2 for 25', 'multi_buy_price', 'plu', 25.00, 1, 2);");
            TillScript.Login(_db, TillDatabase.CashierPin);
            var till = new TillScript().OnMain("scan", f => TillScript.Scan(f, "2*1001"));
            till.PayCash("25").Run();

            Assert.Equal("25.0000", Row("SELECT total FROM sales"));
            // The promotion is spread over the line: 25.00 / 2 = 12.50 a loaf.
            Assert.Equal("2.0000|12.5000|25.0000", Row("SELECT CONCAT_WS('|', qty, unit_price, line_total) FROM sale_items"));
            // An exact tender of 25, so there is no change.
            Assert.Equal("25.0000|0.0000", Row("SELECT CONCAT_WS('|', amount, change_amount) FROM sale_tenders"));
        }

        [Fact]
        public void AHeldSaleIsRecalledAfterServingTheNextCustomer()
        {
            TillScript.Login(_db, TillDatabase.CashierPin);
            // Two loaves are held as Table 4, and one loaf is sold to the next customer for 15.
            // The held sale is then recalled and paid at 30.
            var till = new TillScript()
                .OnMain("scan", f => TillScript.Scan(f, "2*1001"))
                .OnMain("hold", f => TillScript.Press(f, "Hold"))
                .OnDialog("Hold Sale", d => { TillScript.Type(d, b => true, "Table 4"); TillScript.Press(d, "OK"); })
                .Message("Hold")
                .OnMain("next customer", f => TillScript.Scan(f, "1001"));
            till.PayCash("15")
                .OnMain("recall", f => TillScript.Press(f, "Recall"))
                .On<FrmHoldRecall>(d =>
                {
                    var list = TillScript.All<ListView>(d).Single();
                    list.Items.Cast<ListViewItem>().Single(i => i.Text == "Table 4").Selected = true;
                    TillScript.Press(d, "Load");
                });
            // This is the second cash payment on the same shift, so it passes firstOfShift: false.
            till.PayCash("30", firstOfShift: false).Run();

            Assert.Contains("Hold: Sale held: Table 4", till.Messages);
            // Two sales in id order: the next customer's 15.00 for one loaf, then the recalled
            // 30.00 for two.
            Assert.Equal("15.0000 1.0000|30.0000 2.0000", Row(@"
SELECT GROUP_CONCAT(CONCAT_WS(' ', s.total, si.qty) ORDER BY s.id SEPARATOR '|') FROM sales s JOIN sale_items si ON si.sale_id = s.id"));
            // Once the recalled sale is paid, it no longer appears among AppSession.HeldSales.
            Assert.DoesNotContain(AppSession.HeldSales, h => h.Reference == "Table 4");
            // 50 - 1 - 2 = 47.
            Assert.Equal(47m, StockOnHand());
        }

        [Fact]
        public void TheXReportPrintsTheShiftSoFarAndLeavesItOpen()
        {
            // The process id keeps the port path apart from other test runs, and the Guid does the
            // same for the output folder.
            string port = "/dev/ttyUSBnx004x" + Process.GetCurrentProcess().Id;
            string output = Path.Combine(Path.GetTempPath(), "nx004-xreport-" + Guid.NewGuid().ToString("N"));
            // The printer process must report a line starting with ready before the till is
            // pointed at the port.
            var printer = TillScript.StartSerialPrinter(port, output);
            try
            {
                Assert.StartsWith("ready", printer.StandardOutput.ReadLine());
                _db.SetTerminalValue("receipt_output_mode", "SerialReceiptPrinter");
                _db.SetTerminalValue("serial_receipt_port", port);
                TillScript.Login(_db, TillDatabase.CashierPin);
                // 50 is tendered for the 30.00 sale, so 20 change goes back and cash sales count
                // 30.
                new TillScript().OnMain("scan", f => TillScript.Scan(f, "2*1001")).PayCash("50").Run();
                // Later, after the cashier has logged in again.
                TillScript.Login(_db, TillDatabase.CashierPin);
                // Cash Out takes 40 from the drawer before the X report is printed.
                var till = new TillScript()
                    .TillFunction("Cash In/Out")
                    .On<FrmCashInOut>(d =>
                    {
                        TillScript.All<RadioButton>(d).Single(r => r.Text == "Cash Out").Checked = true;
                        var boxes = TillScript.All<TextBox>(d).ToList();
                        boxes[0].Text = "40";
                        boxes[1].Text = "Window cleaner";
                        TillScript.Press(d, "Save");
                    })
                    .On<FrmCashInOut>(d => TillScript.Press(d, "Close"))
                    .TillFunction("X Report")
                    .Message("Shift");
                till.Run();

                Assert.Contains("Shift: X report printed.", till.Messages);
                // WaitFor repeats the lookup until it gives a value. It stays null until a receipt
                // file holding X Report appears in the output folder.
                string report = TillScript.WaitFor(() => Directory.Exists(output)
                    ? Directory.GetFiles(output, "receipt-*.txt").Select(File.ReadAllText).FirstOrDefault(t => t.Contains("X Report"))
                    : null);
                Assert.True(report != null, "No X report reached the printer");
                Assert.Contains("Opening Float: 500.00", report);
                Assert.Contains("Cash Sales: 30.00", report);
                Assert.Contains("Cash Out: 40.00", report);
                // 500 float + 30 cash sales - 40 cash out = 490.
                Assert.Contains("Expected Cash: 490.00", report);
                // Unlike a Z report, the shift is still open after the X report.
                Assert.Equal("open", Row("SELECT status FROM shifts"));
            }
            finally
            {
                // The printer is stopped in finally, so it ends even when an assertion above
                // fails.
                TillScript.StopSerialPrinter(printer, port, output);
            }
        }

        /// <summary>
        /// A web order for two loaves, waiting for payment at the till, with its stock reserved.
        /// </summary>
        private void WebOrderReadyForThePos()
        {
            // 2 × 15.00 = 30.00. LAST_INSERT_ID links the items to the order just inserted. The
            // reservation's web_order_id of 1 relies on a fresh table.
            _db.Execute(@"
INSERT INTO web_orders (store_id, order_no, customer_name, customer_phone, status, payment_status, total)
VALUES (1, 'WEB-7001', 'Ann Smith', '0830000000', 'ready_for_pos', 'unpaid', 30.00);
INSERT INTO web_order_items (web_order_id, plu_id, description, qty, unit_price, line_total)
VALUES (LAST_INSERT_ID(), 1, 'White Bread', 2, 15.00, 30.00);
INSERT INTO web_order_stock_reservations (web_order_id, stock_item_id, qty_reserved, status, reserved_at)
VALUES (1, 1, 2, 'active', NOW());");
        }

        /// <summary>
        /// This only adds steps to the script; the caller chooses how to pay and when to Run.
        /// </summary>
        private static TillScript RecallWebOrder(TillScript till)
        {
            return till
                .OnMain("web orders", f => TillScript.Press(f, "Web Orders"))
                .On<FrmWebOrders>(d =>
                {
                    // The order selected on opening shows its lines beside the list.
                    Assert.Contains("2 White Bread", TillScript.All<ListView>(d).SelectMany(l => l.Items.Cast<ListViewItem>()).Select(i => i.Text + " " + i.SubItems[1].Text));
                    // Expected lines read quantity in the first column and description in the
                    // second, for example "2 White Bread".
                    TillScript.Press(d, "Load for Payment");
                });
        }

        [Fact]
        public void AWebOrderIsRecalledAndPaidAtTheTill()
        {
            WebOrderReadyForThePos();
            TillScript.Login(_db, TillDatabase.CashierPin);
            RecallWebOrder(new TillScript()).PayCash("30").Run();

            // The order is linked through sale_id to a sale of its 30.00 total, and both of its
            // statuses are paid.
            Assert.Equal("paid|paid|30.0000", Row(@"
SELECT CONCAT_WS('|', w.status, w.payment_status, s.total) FROM web_orders w JOIN sales s ON s.id = w.sale_id"));
            Assert.Equal("White Bread|2.0000", Row("SELECT CONCAT_WS('|', description, qty) FROM sale_items"));
            // The active reservation is converted, not left active, once the sale is made.
            Assert.Equal("converted", Row("SELECT status FROM web_order_stock_reservations"));
            Assert.Equal(1L, Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM packing_orders p JOIN web_orders w ON w.sale_id = p.sale_id")));
            // 50 - 2 = 48: the reserved loaves leave stock once.
            Assert.Equal(48m, StockOnHand());
            // After payment, no web order remains active in the session.
            Assert.Equal(0L, AppSession.ActiveWebOrderId);
        }

        [Fact]
        public void AHeldWebOrderIsPaidWhenRecalledAndNotByTheNextCustomersSale()
        {
            WebOrderReadyForThePos();
            TillScript.Login(_db, TillDatabase.CashierPin);
            // The web order is held, one loaf is sold to the next customer, and the held order is
            // then recalled and paid.
            var till = RecallWebOrder(new TillScript())
                .OnMain("hold", f => TillScript.Press(f, "Hold"))
                .OnDialog("Hold Sale", d => { TillScript.Type(d, b => true, "Ann web order"); TillScript.Press(d, "OK"); })
                .Message("Hold")
                .OnMain("next customer", f => TillScript.Scan(f, "1001"));
            till.PayCash("15")
                .OnMain("recall", f => TillScript.Press(f, "Recall"))
                .On<FrmHoldRecall>(d =>
                {
                    TillScript.All<ListView>(d).Single().Items.Cast<ListViewItem>().Single(i => i.Text == "Ann web order").Selected = true;
                    TillScript.Press(d, "Load");
                });
            till.PayCash("30", firstOfShift: false).Run();

            // The web order must be linked to the 30.00 sale made after the recall, not to the
            // next customer's 15.00 sale.
            Assert.Equal("paid|30.0000", Row("SELECT CONCAT_WS('|', w.status, s.total) FROM web_orders w JOIN sales s ON s.id = w.sale_id"));
            Assert.Equal("converted", Row("SELECT status FROM web_order_stock_reservations"));
        }

        [Fact]
        public void AnExpenseIsPaidOutOfTheDrawerWithApproval()
        {
            TillScript.Login(_db, TillDatabase.CashierPin);
            // The shift is opened with a 200 float before the expense, so there is an open shift
            // to pay it from.
            var till = new TillScript()
                .OnMain("open shift", f => FrmShift.EnsureShiftStartedForSale(f))
                .OnDialog("Opening Float", d => { TillScript.Type(d, b => true, "200"); TillScript.Press(d, "OK"); })
                .TillFunction("Expense")
                .On<FrmExpense>(d =>
                {
                    // New Type, Amount, Tax Amount, Note.
                    var boxes = TillScript.All<TextBox>(d).ToList();
                    // No type is chosen, and the assertion below expects General Expense. The tax
                    // box is left as shown, and the assertion expects 0.
                    boxes[1].Text = "45";
                    boxes[3].Text = "Milk for the staff room";
                    TillScript.Press(d, "Save Expense");
                })
                .On<FrmManagerApproval>(TillScript.ManagerApproves)
                .Message("Expense")
                .On<FrmExpense>(d => TillScript.Press(d, "Close"));
            till.Run();

            Assert.Contains("Expense: Expense saved.", till.Messages);
            // The expense is recorded against the logged-in cashier.
            Assert.Equal("General Expense|45.0000|0.0000|cashier1", Row(@"
SELECT CONCAT_WS('|', t.name, e.amount, e.tax_amount, u.username)
FROM expenses e JOIN expense_types t ON t.id = e.expense_type_id JOIN users u ON u.id = e.cashier_id"));
            // The drawer movement is a cash_out on the open shift; its reason joins the type and
            // the note with " - ".
            Assert.Equal("cash_out|45.0000|General Expense - Milk for the staff room", Row(@"
SELECT CONCAT_WS('|', m.move_type, m.amount, m.reason) FROM cash_movements m JOIN shifts s ON s.id = m.shift_id WHERE s.status = 'open'"));
            // 200 float - 45 expense = 155.
            Assert.Equal(155m, AppSession.ExpectedCash());
        }
    }
}
