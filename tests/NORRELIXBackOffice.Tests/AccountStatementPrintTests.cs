/*
 * Debtors' Account Statement → Print Statement → Print: the statement reaches the PDF queue with
 * its lines and closing balance, as its preview shows them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static NORRELIX.BackOffice.Tests.ScreenScript;

namespace NORRELIX.BackOffice.Tests
{
    /// <summary>
    /// Shares the machine-db-config collection with the other tests that move RuntimePaths' root,
    /// so none of them runs at the same time as this one.
    /// </summary>
    [Collection("machine-db-config")]
    public class AccountStatementPrintTests
    {
        [Fact]
        public void PrintStatement_SendsTheStatementsLinesAndTotalsToThePrinter()
        {
            // Other programs print to the same queue: this statement is known by its account's name.
            string name = "Debtor" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Local time, since the PDFs are later filtered with File.GetLastWriteTime, which
            // returns local time; the two seconds of slack keep a PDF written in the same second
            // as the start from being skipped.
            DateTime started = DateTime.Now.AddSeconds(-2);
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                long accountId;
                using (var conn = DbHelper.Open())
                {
                    DbHelper.GetOrCreateDefaultStoreId(conn);
                    // The account's credit limit is 1000, well above the 150 charged below.
                    DbHelper.InsertAccount(conn, "AC100", name, 1000m, true);
                    accountId = DbHelper.GetAccounts(conn).Single().Id;
                    // A charge of 150 and then a payment of -40 give running balances of 150 and
                    // 150 - 40 = 110, the figures the statement lines and closing balance are
                    // checked against below.
                    DbHelper.InsertAccountTransaction(conn, accountId, "charge", 150m);
                    DbHelper.InsertAccountTransaction(conn, accountId, "payment", -40m);
                }

                using (var statement = new FrmAccountStatement(accountId))
                using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
                {
                    statement.Show();
                    // The preview and the print dialog are modal: the timer works them in turn.
                    int step = 0;
                    timer.Tick += delegate
                    {
                        // The form that currently holds the modal loop is the last visible modal
                        // form in Application.OpenForms.
                        Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
                        // BeginInvoke queues the press so this tick returns before the print
                        // dialog's own modal loop starts; step moves on first, so a later tick
                        // can't press Print a second time.
                        if (step == 0 && top is FrmAccountDocumentPreview) { step++; top.BeginInvoke((Action)(() => Press(top, "Print"))); }
                        else if (step == 1 && top != null && top.Text == "Print") { step++; Press(top, "OK"); }
                        else if (step == 2 && top is FrmAccountDocumentPreview) { step++; top.Close(); }
                    };
                    timer.Start();
                    Press(statement, "Print Statement");
                    // Press on Print Statement returns only after the preview closes, so step 3
                    // proves that Print, OK and the closing of the preview all happened in that
                    // order.
                    Assert.Equal(3, step);
                }
            }

            string text = null;
            // The print job is polled up to 100 times, 200 ms apart, so the test gives the PDF
            // about 20 seconds to appear.
            for (int i = 0; i < 100 && text == null; i++, Thread.Sleep(200))
            {
                // cups-pdf may write into the user's PDF folder or into its anonymous spool
                // folder; only folders that exist are searched, and only PDFs written since the
                // start are read.
                text = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PDF"), "/var/spool/cups-pdf/ANONYMOUS" }
                    .Where(Directory.Exists)
                    .SelectMany(dir => Directory.GetFiles(dir, "*.pdf"))
                    .Where(file => File.GetLastWriteTime(file) >= started)
                    .Select(PdfText)
                    .FirstOrDefault(t => t.Contains(name));
            }

            Assert.True(text != null, "No PDF holds the statement of " + name);
            Assert.Contains("ACCOUNT STATEMENT", text);
            Assert.Matches(@"Account charge\s+R 150\.00\s+R 150\.00", text);
            Assert.Matches(@"Payment received\s+-R 40\.00\s+R 110\.00", text);
            Assert.Matches(@"Closing Balance\s+R 110\.00", text);
        }

        /// <summary>
        /// pdftotext with -layout keeps each line's columns on one text line, which is what lets
        /// the \s+ patterns above match an amount and its running balance; "-" sends the text to
        /// standard output.
        /// </summary>
        private static string PdfText(string file)
        {
            var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", "-layout \"" + file + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
            string text = pdftotext.StandardOutput.ReadToEnd();
            pdftotext.WaitForExit();
            return text;
        }
    }
}
