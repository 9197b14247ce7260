/*
 * The till's jobs, worked through FrmMainPos as a cashier would after logging in (each test
 * starts where Program.cs has passed the licence check): a cash sale, a part return of it, cash
 * in and out, manager approval, and receipt printing to the PDF queue and to a serial printer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NORRELIX.Pos.Tests
{
    [CollectionDefinition("till", DisableParallelization = true)]
    public sealed class TillCollection
    {
    }

    [Collection("till")]
    public sealed class TillTests : IDisposable
    {
        private readonly TillDatabase _db = new TillDatabase();

        public void Dispose()
        {
            _db.Dispose();
        }

        /// <summary>
        /// Two loaves scanned, Pay, the shift's opening float, 50.00 cash: the sale is saved.
        /// </summary>
        private static TillScript CashSale(TillScript till, string tendered)
        {
            return till
                .OnMain("scan", f => TillScript.Scan(f, "2*1001"))
                .OnMain("pay", f => TillScript.Press(f, "Tender"))
                .OnDialog("Opening Float", d => { TillScript.Type(d, b => true, "500"); TillScript.Press(d, "OK"); })
                .On<FrmTender>(d => { TillScript.Type(d, b => b.Name == "txtTendered", tendered); TillScript.Press(d, "Complete Tender"); })
                .Message("Sale");
        }

        [Fact]
        public void CashSaleWritesTheSaleItsTenderAndStock()
        {
            _db.SetTerminalValue("receipt_print_enabled", "0");
            TillScript.Login(_db, TillDatabase.CashierPin);
            var till = CashSale(new TillScript(), "50");
            till.Run();

            Assert.Contains(till.Messages, m => m.StartsWith("Sale: Sale saved. Receipt:"));
            Assert.Equal("completed|30.0000|cashier1", _db.Scalar("SELECT CONCAT_WS('|', s.status, s.total, u.username) FROM sales s JOIN users u ON u.id = s.cashier_id"));
            Assert.Equal("White Bread|2.0000", _db.Scalar("SELECT CONCAT_WS('|', description, qty) FROM sale_items"));
            Assert.Equal("CASH|50.0000|20.0000", _db.Scalar("SELECT CONCAT_WS('|', t.code, st.tendered_amount, st.change_amount) FROM sale_tenders st JOIN tenders t ON t.id = st.tender_id"));
            Assert.Equal(48m, Convert.ToDecimal(_db.Scalar("SELECT qty_on_hand FROM stock_balances WHERE stock_item_id = 1")));
            Assert.Equal(30m, AppSession.CashSales);
        }
    }
}
