/*
 * Exercises the print agent end to end in three tests: the settings file round trip, a test page
 * sent to the PDF queue, and poll cycles of the main form against a local HTTP stub. PDF output is
 * detected by taking a snapshot of the cups-pdf folders before an action. The test then polls for
 * a file that is new or has a later write time. Private fields and the PollAsync method are
 * reached by reflection. The tests need a print queue named PDF that writes into one of those
 * folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

// Mono's type loader can fail when classes first load on two threads at once (MySql.Data's
// "Method has zero rva"), so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NORRELIX.PrintAgent.Tests
{
    public class PrintAgentTests
    {
        /// <summary>
        /// Covers both instance and static non-public members, so one constant serves the static
        /// FilePath field and instance fields such as _settings.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static readonly string[] PdfFolders = { Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF"), "/var/spool/cups-pdf/ANONYMOUS" };

        /// <summary>
        /// Maps each PDF path to its last write time in UTC. A folder that does not exist is
        /// skipped, so the result is empty if neither folder exists.
        /// </summary>
        private static Dictionary<string, DateTime> PdfFiles() =>
            PdfFolders.Where(Directory.Exists).SelectMany(f => Directory.GetFiles(f, "*.pdf")).ToDictionary(f => f, File.GetLastWriteTimeUtc);

        /// <summary>Waits for cups-pdf to write a PDF that is new or changed since the snapshot.</summary>
        private static bool PdfLandedSince(Dictionary<string, DateTime> before)
        {
            // A file counts if its path was missing from the snapshot or its write time moved
            // later. Up to 60 checks, 500 ms apart, give about 30 s before giving up.
            for (int i = 0; i < 60; i++)
            {
                if (PdfFiles().Any(f => !before.TryGetValue(f.Key, out DateTime t) || f.Value > t))
                    return true;
                Thread.Sleep(500);
            }
            return false;
        }

        [Fact]
        public void Settings_RoundTrip_KeepsTokenOutOfTheFile()
        {
            // Save and Load use the machine-wide file; a user's real settings are put back afterwards.
            string path = (string)typeof(PrintAgentSettings).GetField("FilePath", Private).GetValue(null);
            // The existing file is kept as raw bytes so it can be put back exactly. Null means
            // there was no file, and the file this test creates is then deleted.
            byte[] original = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try
            {
                new PrintAgentSettings { ApiUrl = "http://127.0.0.1:1/print_agent_api.php", StoreCode = "S09", DeviceId = "PRINT-01", DeviceToken = "plain-secret-token", WebOrdersPrinterName = "PDF", PollSeconds = 7, AutoPrint = false }.Save();

                string json = File.ReadAllText(path);
                // Neither the token value nor the property name may appear in the saved JSON, yet
                // Load must still give the token back.
                Assert.DoesNotContain("plain-secret-token", json);
                Assert.DoesNotContain("DeviceToken", json);
                var loaded = PrintAgentSettings.Load();
                // Comparing tuples checks five settings in one assertion and shows all of them if
                // it fails.
                Assert.Equal(("S09", "PRINT-01", "PDF", 7, false), (loaded.StoreCode, loaded.DeviceId, loaded.WebOrdersPrinterName, loaded.PollSeconds, loaded.AutoPrint));
                Assert.Equal("plain-secret-token", loaded.DeviceToken);
                Assert.True(loaded.IsConfigured);
            }
            finally
            {
                if (original != null) File.WriteAllBytes(path, original); else File.Delete(path);
            }
        }

        [Fact]
        public void TestPrinter_PrintsIntoThePdfQueue()
        {
            // The snapshot is taken first, so only a file written after PrintTest counts.
            var start = PdfFiles();
            PrintAgentPrinter.PrintTest(new PrintAgentSettings { StoreCode = "S01", PrinterName = "PDF" });
            Assert.True(PdfLandedSince(start), "no PDF landed from the PDF queue");
        }

        [Fact]
        public void PollStep_PrintsAndAcknowledgesAJob_AndLogsAnOkFalseAnswer()
        {
            int port;
            // Binding to port 0 makes the system choose a free port. The probe is stopped so that
            // HttpListener can take that port number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var json = new JavaScriptSerializer();
            var requests = new List<Dictionary<string, object>>();
            // Three canned replies, in request order: a job for the first poll, an acknowledgement
            // for its printed report, and an ok:false reply for the second poll.
            var answers = new Queue<string>(new[]
            {
                "{\"ok\":true,\"job\":{\"job_id\":41,\"destination\":\"packing\",\"formatted_order_number\":\"0000007\",\"store_name\":\"Main Store\",\"created_at\":\"2026-01-02 10:30\",\"total\":30.5,\"lines\":[{\"description\":\"Bread\",\"quantity\":2,\"unit_price\":15.25,\"line_total\":30.5}]}}",
                "{\"ok\":true}",
                "{\"ok\":false,\"error\":\"Print Agent device or token is not valid.\"}"
            });
            // The stub serves one request per queued answer and records each JSON request body
            // before it replies. GetContext blocks, so the loop waits on the form's requests and
            // ends once the queue is empty.
            var server = Task.Run(() =>
            {
                while (answers.Count > 0)
                {
                    var ctx = listener.GetContext();
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        requests.Add(json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()));
                    byte[] body = Encoding.UTF8.GetBytes(answers.Dequeue());
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            try
            {
                using (var form = new MainForm())
                {
                    // The settings are put straight into the private field, pointing the API at
                    // the local stub without touching the machine's settings file.
                    typeof(MainForm).GetField("_settings", Private).SetValue(form, new PrintAgentSettings { ApiUrl = "http://127.0.0.1:" + port + "/print_agent_api.php", StoreCode = "S01", DeviceId = "PRINT-01", DeviceToken = "tok-1", WebOrdersPrinterName = "PDF" });
                    var poll = typeof(MainForm).GetMethod("PollAsync", Private);
                    var recent = (List<string>)typeof(MainForm).GetField("_recent", Private).GetValue(form);
                    // Run off the UI thread: no message loop runs here to resume the awaits.
                    Action step = () => { typeof(MainForm).GetField("_nextPoll", Private).SetValue(form, DateTime.MinValue); Task.Run(() => (Task)poll.Invoke(form, null)).Wait(TimeSpan.FromSeconds(60)); };

                    var start = PdfFiles();
                    // First cycle: the poll receives job 41, the slip is printed to the PDF queue,
                    // and a printed report follows as the second request.
                    step();
                    // recent[0] is checked as the newest log entry, so the success line for job 41
                    // must be the latest one.
                    Assert.EndsWith("Printed 0000007 (job 41)", recent[0]);
                    Assert.True(PdfLandedSince(start), "the job's slip did not land in the PDF queue");
                    // The poll body must carry exactly these four keys and values.
                    Assert.Equal(new Dictionary<string, object> { { "action", "poll" }, { "store_code", "S01" }, { "device_id", "PRINT-01" }, { "device_token", "tok-1" } }, requests[0]);
                    Assert.Equal("printed", requests[1]["action"]);
                    // The deserializer's numeric type for job_id is not fixed here, so the value
                    // is converted before comparing.
                    Assert.Equal(41, Convert.ToInt32(requests[1]["job_id"]));

                    // The second cycle gets the ok:false answer. Its error text is logged and
                    // nothing is acknowledged, so the request count stops at three.
                    step();
                    Assert.EndsWith("Error: Print Agent device or token is not valid.", recent[0]);
                    Assert.Equal(3, requests.Count);
                }
            }
            finally
            {
                // Stopping the listener in finally releases the port even when an assertion fails.
                listener.Stop();
            }
        }
    }
}
