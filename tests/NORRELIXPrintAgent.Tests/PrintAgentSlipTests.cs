/*
 * Prints a web-order slip at 58 mm paper width through the PDF printer queue. It then reads the
 * resulting PDF back with pdftotext and pdfinfo to check the page width and the printed amounts.
 * The slip is found by a unique store name, because the cups-pdf output folders may hold files
 * from other jobs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NORRELIX.PrintAgent.Tests
{
    public class PrintAgentSlipTests
    {
        /// <summary>
        /// Starts a command-line tool without a shell and returns everything it wrote to standard
        /// output. The output is read to the end before waiting, so a large output cannot leave the
        /// child blocked on a full pipe.
        /// </summary>
        private static string Run(string tool, string file)
        {
            var process = Process.Start(new ProcessStartInfo(tool, file) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void Slip_At58mm_HoldsTheOrderNumberTheLineTotalsAndTheOrderTotalOnThePage()
        {
            // Other jobs land in the same queue; this slip is known by its store name.
            string marker = "NX001-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The two-second margin lets a file stamped slightly before this moment still count as
            // new.
            DateTime started = DateTime.UtcNow.AddSeconds(-2);
            PrintAgentPrinter.Print(new PrintAgentSettings { WebOrdersPrinterName = "PDF", PaperWidthMm = 58 }, new PrintJob
            {
                destination = "web", formatted_order_number = "000003101", store_name = marker, created_at = "2026-01-02 10:30", total = 55.49m,
                lines = new List<PrintLine>
                {
                    new PrintLine { description = "Bread", quantity = 2, unit_price = 15.25m, line_total = 30.50m },
                    new PrintLine { description = "Apples 1kg", quantity = 1.25m, unit_price = 19.99m, line_total = 24.99m },
                },
            });

            string file = null, text = null;
            // Polls up to 60 times, 500 ms apart, for about 30 s in all. Each time it checks every
            // recent PDF in the two cups-pdf folders for the marker. When a file matches, text
            // keeps that file's layout extraction for the asserts below.
            for (int i = 0; i < 60 && file == null; i++, Thread.Sleep(500))
                foreach (string f in new[] { Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF"), "/var/spool/cups-pdf/ANONYMOUS" }
                    .Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, "*.pdf")).Where(f => File.GetLastWriteTimeUtc(f) >= started))
                    if ((text = Run("pdftotext", "-layout \"" + f + "\" -")).Contains(marker)) { file = f; break; }
            Assert.True(file != null, "No PDF holds the slip of " + marker);

            // 58 mm is 58 / 25.4 × 72 ≈ 164.4 points, so pdfinfo's width must start with 164.
            Assert.Matches(@"Page size:\s+164(\.\d+)? x", Run("pdfinfo", "\"" + file + "\"")); // 58 mm wide
            Assert.Contains("2 x R 15.25", text);
            Assert.Contains("R 30.50", text);
            Assert.Contains("000003101", text); // the whole 9-digit order number
            Assert.Matches(@"1\.25 x R 19\.99\s+R 24\.99", text); // the line total apart from the quantity
            // The order total 55.49 is the sum of the two line totals, 30.50 + 24.99.
            Assert.Matches(@"ORDER TOTAL\s+R 55\.49", text);
        }
    }
}
