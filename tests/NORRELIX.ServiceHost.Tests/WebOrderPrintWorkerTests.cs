/*
 * The web-order print worker as ServiceMain runs it (Start runs its first cycle at once, Stop ends
 * the timer): a queued job of a store with web-order printing on is printed into the PDF queue
 * and marked printed. The PDF is read back with pdftotext; it is told from other jobs in the
 * shared queue by its order number, unique to the test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NORRELIX.BackOffice.ServiceHost;
using Xunit;

namespace NORRELIX.ServiceHost.Tests
{
    [Collection("Service host workers")]
    public class WebOrderPrintWorkerTests
    {
        [Fact]
        public void ACycle_PrintsTheQueuedSlipWithCustomerLinesAndTotal()
        {
            long orderNo = 100000000 + new Random().Next(899999999);
            using (var db = new WorkerDatabase("Main Store"))
            {
                db.SetConfig("web_order_print_enabled", "1");
                db.SetConfig("web_order_printer_name", "PDF");
                db.SetConfig("web_order_print_paper_width", "58");
                long orderId = Convert.ToInt64(db.Sql(@"
INSERT INTO web_orders (store_id, order_no, simple_order_no, customer_name, status, total, created_at) VALUES (1, @p0, @p1, 'Ann Smith', 'new', 166.47, '2026-12-18 06:33:00');
SELECT LAST_INSERT_ID();", "WEB-" + orderNo, orderNo));
                db.Sql(@"
INSERT INTO web_order_items (web_order_id, description, qty, unit_price, line_total)
VALUES (@p0, 'White Bread 700g', 2, 15.00, 30.00), (@p0, 'Biltong sliced', 0.35, 389.90, 136.47);
INSERT INTO web_order_print_jobs (store_id, web_order_id, status) VALUES (1, @p0, 'pending');", orderId);
                DateTime started = DateTime.UtcNow.AddSeconds(-2);

                var worker = new WebOrderPrintWorker();
                worker.Start();
                worker.Stop();

                Assert.Equal("printed", db.Sql("SELECT CONCAT(status, IFNULL(CONCAT(': ', error_text), '')) FROM web_order_print_jobs;"));
                string text = PrintedText(orderNo.ToString(), started);
                Assert.True(text != null, "no PDF with order number " + orderNo + " landed from the PDF queue");
                Assert.Contains("Ann Smith", text);
                Assert.Contains("White Bread 700g", text);
                Assert.Contains("2 x R15.00", text);
                Assert.Contains("R30.00", text);
                Assert.Contains("Biltong sliced", text);
                // At 58 mm the unit price of a decimal quantity and the whole created time fit.
                Assert.Contains("0.35 x R389.90", text);
                Assert.Contains("R136.47", text);
                Assert.Matches(@"Created\s+2026-12-18 06:33", text);
                Assert.Matches(@"TOTAL\s+R166\.47", text);
            }
        }

        /// <summary>
        /// The text of the PDF written since the given time that holds the marker, waiting up to
        /// 30 s for cups-pdf; null when none comes.
        /// </summary>
        private static string PrintedText(string marker, DateTime sinceUtc)
        {
            string folder = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");
            for (int i = 0; i < 60; i++)
            {
                if (Directory.Exists(folder))
                {
                    foreach (string file in Directory.GetFiles(folder, "*.pdf").Where(f => File.GetLastWriteTimeUtc(f) >= sinceUtc))
                    {
                        var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", "-layout \"" + file + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
                        string text = pdftotext.StandardOutput.ReadToEnd();
                        pdftotext.WaitForExit();
                        if (text.Contains(marker)) return text;
                    }
                }
                Thread.Sleep(500);
            }
            return null;
        }
    }
}
