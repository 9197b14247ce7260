/*
 * Receipt Copy → Print: the reprint from the receipt preview reaches the PDF queue whole.
 */
using System;
using Xunit;

namespace NORRELIX.Pos.Tests
{
    /// <summary>
    /// The "till" collection is shared with TillJobTests, so xUnit runs the tests of both classes
    /// one at a time; they share static state such as AppSession and the till's cached database
    /// settings.
    /// </summary>
    [Collection("till")]
    public sealed class ReceiptPreviewPrintTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own freshly seeded
        /// scratch database.
        /// </summary>
        private readonly TillDatabase _db = new TillDatabase();

        public void Dispose()
        {
            _db.Dispose();
        }

        [Fact]
        public void TheReceiptCopyPrintsWholeFromThePreview()
        {
            // Other tills print to the same queue: this receipt is known by its store's name.
            string store = "Shop" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The seeded database holds a single store, so this unfiltered update renames it. The
            // random suffix lets PrintedPdfText pick this receipt out of whatever else is in the
            // shared queue.
            _db.Execute("UPDATE stores SET name = '" + store + "'");
            // Stored as terminal:POS1:receipt_print_enabled. With it at 0, the PDF the test looks
            // for is expected to come from the preview's Print button.
            _db.SetTerminalValue("receipt_print_enabled", "0");
            // The lower time bound handed to PrintedPdfText below. It is taken two seconds early,
            // so a file written right at the start still counts.
            DateTime started = DateTime.Now.AddSeconds(-2);
            TillScript.Login(_db, TillDatabase.CashierPin);
            // The steps run in this order. Two loaves of PLU 1001 (2 × 15.00 = 30.00) are paid
            // with exactly 30 cash. Receipt Copy then opens the preview, Print is confirmed with
            // OK in the print dialog, and the preview is closed.
            var till = new TillScript()
                .OnMain("scan", f => TillScript.Scan(f, "2*1001"))
                .PayCash("30")
                .TillFunction("Receipt Copy")
                .On<FrmReceiptPreview>(d => TillScript.Press(d, "Print"))
                .OnDialog("Print", d => TillScript.Press(d, "OK"))
                .On<FrmReceiptPreview>(d => TillScript.Press(d, "Close"));
            till.Run();

            // This is null when no PDF written since started holds the store's name.
            string text = TillScript.PrintedPdfText(started, store);
            Assert.True(text != null, "No PDF holds " + store);
            // After the run, AppSession.LastReceiptNo is the number of the sale just made, so the
            // copy must carry that same reference.
            Assert.Contains("Receipt Ref: " + AppSession.LastReceiptNo, text);
            Assert.Contains("Cashier: Cara Cashier", text);
            Assert.Contains("White Bread", text);
            // The total is 2 × 15.00. \s+ allows any spacing the receipt layout puts between the
            // label and the amount.
            Assert.Matches(@"Total:\s+R 30\.00", text);
        }
    }
}
