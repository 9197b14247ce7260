/*
 * Till jobs worked through FrmMainPos as a cashier would, each from where Program.cs has passed
 * the licence check: the Price Change button, a price override through later changes to the
 * basket and the stock check, the Z report after a new login, the shift after a logout, the Back
 * Office launch, and the store's VAT number on the receipt.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace NORRELIX.Pos.Tests
{
    [Collection("till")]
    public sealed class TillOverrideShiftBackOfficeVatTests : IDisposable
    {
        private readonly TillDatabase _db = new TillDatabase();

        public void Dispose()
        {
            _db.Dispose();
        }

        [Fact]
        public void ThePriceChangeButtonIsOnTheScreenAndAsksForAManager()
        {
            TillScript.Login(_db, TillDatabase.CashierPin);
            var till = new TillScript()
                .OnMain("scan", f => TillScript.Scan(f, "1001"))
                .OnMain("price change", f => TillScript.Press(f, "Price Change"))
                .On<FrmManagerApproval>(d => TillScript.Press(d, "Cancel"))
                .Message("Manager Approval");
            till.Run();

            Assert.Contains("Manager Approval: Override requires manager approval.", till.Messages);
        }

        /// <summary>
        /// An override to the catalogue price still keeps the loaf added after it on a line of its own.
        /// </summary>
        [Theory]
        [InlineData("12.00", "12.0000|13.5000", "25.50")]
        [InlineData("15.00", "15.0000|13.5000", "28.50")]
        public void AnOverriddenPriceIsChargedAndStaysWhenAnotherItemIsAdded(string overridePrice, string unitPrices, string total)
        {
            _db.SetTerminalValue("receipt_print_enabled", "0");
            _db.Execute("INSERT INTO promotions (store_id, name, promo_type, scope, value, plu_id) VALUES (1, 'Bread 10% off', 'percent', 'plu', 10, 1);");
            TillScript.Login(_db, TillDatabase.CashierPin);
            var till = OverriddenLoaf(overridePrice)
                .OnMain("scan again", f => TillScript.Scan(f, "1001"))
                .PayCash("30");
            till.Run();

            // The overridden loaf at its override, the one added after it at the promotion's 13.50.
            Assert.Equal(unitPrices, _db.Scalar("SELECT GROUP_CONCAT(unit_price ORDER BY id SEPARATOR '|') FROM sale_items"));
            Assert.Equal(decimal.Parse(total, System.Globalization.CultureInfo.InvariantCulture), Convert.ToDecimal(_db.Scalar("SELECT total FROM sales")));
        }

        /// <summary>
        /// With 3 on hand, 3 more loaves after an overridden one make 4 for the basket: refused.
        /// </summary>
        [Fact]
        public void TheStockCheckOfAnAddCountsTheOverriddenLine()
        {
            _db.SetTerminalValue("receipt_print_enabled", "0");
            _db.Execute("INSERT INTO stock_movements (store_id, stock_item_id, qty_delta, reason) VALUES (1, 1, -47, 'adjustment');");
            TillScript.Login(_db, TillDatabase.CashierPin);
            var till = OverriddenLoaf("12.00")
                .OnMain("scan three", f => TillScript.Scan(f, "3*1001"))
                .OnDialog("Stock Unavailable", d => TillScript.Press(d, "OK"))
                .PayCash("20");
            till.Run();

            Assert.Equal("1.0000|12.0000", _db.Scalar("SELECT GROUP_CONCAT(CONCAT_WS('|', qty, unit_price)) FROM sale_items"));
        }

        /// <summary>
        /// A loaf scanned, then its price changed to the given one with a manager's approval.
        /// </summary>
        private static TillScript OverriddenLoaf(string price)
        {
            return new TillScript()
                .OnMain("scan", f => TillScript.Scan(f, "1001"))
                .OnMain("price change", f => TillScript.Press(f, "Price Change"))
                .On<FrmManagerApproval>(TillScript.ManagerApproves)
                .OnDialog("Override Price", d => { TillScript.Type(d, b => true, price); TillScript.Press(d, "OK"); });
        }

        /// <summary>
        /// A cashier opens the till's shift; a new run of the till logs in again and runs the Z report.
        /// </summary>
        [Fact]
        public void TheZReportAfterANewLoginClosesTheOpenShift()
        {
            TillScript.Login(_db, TillDatabase.CashierPin);
            new TillScript()
                .OnMain("open shift", f => FrmShift.EnsureShiftStartedForSale(f))
                .OnDialog("Opening Float", d => { TillScript.Type(d, b => true, "200"); TillScript.Press(d, "OK"); })
                .Run();

            TillScript.Login(_db, TillDatabase.CashierPin);
            var till = new TillScript()
                .TillFunction("Z Report")
                .On<FrmManagerApproval>(TillScript.ManagerApproves)
                .OnDialog("Cash Up", d => { TillScript.Type(d, b => true, "200"); TillScript.Press(d, "OK"); })
                .Message("Shift");
            till.Run();

            Assert.Contains(till.Messages, m => m.StartsWith("Shift: Z Report") && m.Contains("Opening Float: 200.00"));
            Assert.Equal("closed|200.0000|0.0000", _db.Scalar("SELECT GROUP_CONCAT(CONCAT_WS('|', status, closing_cash, variance)) FROM shifts"));
        }

        [Fact]
        public void AfterALogoutTheNextCashierDoesNotWorkOnThePreviousCashiersShift()
        {
            TillScript.Login(_db, TillDatabase.CashierPin);
            new TillScript()
                .OnMain("open shift", f => FrmShift.EnsureShiftStartedForSale(f))
                .OnDialog("Opening Float", d => { TillScript.Type(d, b => true, "100"); TillScript.Press(d, "OK"); })
                .OnMain("logout", f => TillScript.Press(f, "Logout"))
                .Confirm("Logout")
                .Run();

            TillScript.LoginAfterLogout(_db, TillDatabase.ManagerPin);
            var till = new TillScript()
                .OnMain("scan", f => TillScript.Scan(f, "1001"))
                .OnMain("pay", f => TillScript.Press(f, "Tender"))
                .Message("Shift");
            till.Run();

            Assert.Contains(till.Messages, m => m.StartsWith("Shift: This till already has an open shift under cashier cashier1."));
            Assert.Equal(0L, Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM sales")));
            Assert.Equal("open|cashier1", _db.Scalar("SELECT GROUP_CONCAT(CONCAT_WS('|', status, cashier_code)) FROM shifts"));
        }

        [Fact]
        public void BackOfficeLaunchFindsTheBackOfficeTheSolutionBuilds()
        {
            TillScript.Login(_db, TillDatabase.CashierPin);
            string path = null, status = null;
            bool launchEnabled = false;
            var till = new TillScript()
                .TillFunction("Back Office")
                .On<FrmManagerApproval>(TillScript.ManagerApproves)
                .On<FrmBackOffice>(d =>
                {
                    path = TillScript.All<TextBox>(d).Single().Text;
                    status = string.Join(" ", TillScript.All<Label>(d).Select(l => l.Text));
                    launchEnabled = TillScript.All<Button>(d).Single(b => b.Text == "Launch Back Office").Enabled;
                    TillScript.Press(d, "Close");
                });
            till.Run();

            Assert.Contains("Back Office executable found.", status);
            Assert.True(launchEnabled);
            // The Back Office the build puts beside the till (here: beside the test's copy of it).
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NORRELIX.BackOffice.exe"), path);
            Assert.Equal("NORRELIX.BackOffice", AssemblyName.GetAssemblyName(path).Name);
        }

        [Fact]
        public void TheReceiptShowsTheStoresVatNumberAsANumber()
        {
            _db.Execute("UPDATE stores SET vat_number = '4111111111';");
            _db.SetTerminalValue("receipt_printer", "PDF");
            DateTime started = DateTime.Now.AddSeconds(-2);
            TillScript.Login(_db, TillDatabase.CashierPin);
            new TillScript()
                .OnMain("scan", f => TillScript.Scan(f, "2*1001"))
                .PayCash("30")
                .Run();

            // Known by the store's VAT number: the receipt number repeats in every test's database.
            string text = TillScript.PrintedPdfText(started, "VAT: 4111111111\n");
            Assert.True(text != null, "No PDF holds receipt " + AppSession.LastReceiptNo);
            Assert.Matches(@"VAT:\s+R 3\.91", text);
        }

        [Fact]
        public void TheSerialReceiptKeepsTheVatNumberWholeAndSplitsTheVatAmount()
        {
            string receipt = SerialReceiptPrinter.FormatReceiptText("NORRELIX Test Store\nVAT: 4111111111\nVAT: 3.91");

            Assert.Contains("\nVAT: 4111111111" + Environment.NewLine, receipt);
            Assert.Contains("VAT:" + new string(' ', 42 - 4 - 6) + "R 3.91", receipt);
        }
    }
}
