/*
 * Receipt Copy → Print: the reprint from the receipt preview reaches the PDF queue whole.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NORRELIX.Pos.Tests
{
    [Collection("till")]
    public sealed class ReceiptPreviewPrintTests : IDisposable
    {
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
            _db.Execute("UPDATE stores SET name = '" + store + "'");
            _db.SetTerminalValue("receipt_print_enabled", "0");
            DateTime started = DateTime.Now.AddSeconds(-2);
            TillScript.Login(_db, TillDatabase.CashierPin);
            var till = new TillScript()
                .OnMain("scan", f => TillScript.Scan(f, "2*1001"))
                .OnMain("pay", f => TillScript.Press(f, "Tender"))
                .OnDialog("Opening Float", d => { TillScript.Type(d, b => true, "500"); TillScript.Press(d, "OK"); })
                .On<FrmTender>(d => { TillScript.Type(d, b => b.Name == "txtTendered", "30"); TillScript.Press(d, "Complete Tender"); })
                .Message("Sale")
                .TillFunction("Receipt Copy")
                .On<FrmReceiptPreview>(d => TillScript.Press(d, "Print"))
                .OnDialog("Print", d => TillScript.Press(d, "OK"))
                .On<FrmReceiptPreview>(d => TillScript.Press(d, "Close"));
            till.Run();

            string text = null;
            for (int i = 0; i < 100 && text == null; i++, Thread.Sleep(200))
            {
                text = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PDF"), "/var/spool/cups-pdf/ANONYMOUS" }
                    .Where(Directory.Exists)
                    .SelectMany(dir => Directory.GetFiles(dir, "*.pdf"))
                    .Where(file => File.GetLastWriteTime(file) >= started)
                    .Select(PdfText)
                    .FirstOrDefault(t => t.Contains(store));
            }

            Assert.True(text != null, "No PDF holds " + store);
            Assert.Contains("Receipt Ref: " + AppSession.LastReceiptNo, text);
            Assert.Contains("Cashier: Cara Cashier", text);
            Assert.Contains("White Bread", text);
            Assert.Matches(@"Total:\s+R 30\.00", text);
        }

        private static string PdfText(string file)
        {
            var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", "\"" + file + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
            string text = pdftotext.StandardOutput.ReadToEnd();
            pdftotext.WaitForExit();
            return text;
        }
    }
}
