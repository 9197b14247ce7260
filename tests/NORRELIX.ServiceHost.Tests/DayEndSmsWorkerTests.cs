/*
 * The day-end SMS worker as ServiceMain runs it (Start runs its first cycle at once, Stop ends the
 * timer), with the SMS gateway played by an HttpListener in the test: past the store's day-end
 * time one cycle texts today's totals from the sales to each summary number, and a second cycle
 * the same day sends nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using NORRELIX.BackOffice.ServiceHost;
using Xunit;

namespace NORRELIX.ServiceHost.Tests
{
    [Collection("Service host workers")]
    public class DayEndSmsWorkerTests
    {
        [Fact]
        public void PastTheDayEndTime_OneCycleTextsTodaysTotals_ASecondSendsNothing()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var gateway = new HttpListener();
            gateway.Prefixes.Add("http://127.0.0.1:" + port + "/");
            gateway.Start();
            var requests = new List<Dictionary<string, string>>();
            var server = Task.Run(() =>
            {
                while (gateway.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = gateway.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    var query = ctx.Request.QueryString;
                    lock (requests) requests.Add(query.AllKeys.ToDictionary(k => k, k => query[k]));
                    byte[] answer = Encoding.UTF8.GetBytes(query["Numbers"].TrimEnd(';') + "=4711");
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                }
            });

            try
            {
                using (var db = new WorkerDatabase("Day End Store"))
                {
                    db.SetConfig("sms_winsms_enabled", "1");
                    db.SetConfig("sms_day_end_enabled", "1");
                    db.SetConfig("sms_day_end_time", "00:00");
                    db.SetConfig("sms_winsms_apikey", "key-123");
                    db.SetConfig("sms_winsms_url", "http://127.0.0.1:" + port + "/api/batchmessage.asp");
                    db.SetConfig("sms_summary_numbers", "082 123 4567; 0027 83 765 4321");
                    // Two sales and a return today, in cash and by card; a sale of yesterday is left out.
                    db.Sql(@"
INSERT INTO terminals (store_id, terminal_code) VALUES (1, 'POS1');
INSERT INTO tenders (code, name) VALUES ('cash', 'Cash'), ('card', 'Card');
INSERT INTO sales (store_id, terminal_id, sale_no, status, total, created_at) VALUES
  (1, 1, 'S1', 'completed', 100.00, NOW()), (1, 1, 'S2', 'completed', 50.00, NOW()),
  (1, 1, 'S3', 'return', -20.00, NOW()), (1, 1, 'S0', 'completed', 999.00, NOW() - INTERVAL 1 DAY);
INSERT INTO sale_tenders (sale_id, tender_id, amount) VALUES (1, 1, 100.00), (2, 2, 50.00), (3, 1, -20.00), (4, 1, 999.00);");

                    var worker = new DayEndSmsWorker();
                    worker.Start();
                    worker.Stop();

                    Assert.Equal(new[] { "27821234567;", "27837654321;" }, requests.Select(r => r["Numbers"]).OrderBy(n => n));
                    string today = DateTime.Today.ToString("yyyy-MM-dd");
                    foreach (var request in requests)
                    {
                        Assert.Equal("key-123", request["apikey"]);
                        Assert.Equal("Day End Store day end " + today + ": Gross Sales R150.00; Returns R20.00; Net Sales R130.00; Txns 2; Cash R80.00; Card R50.00; Account R0.00; Lay-By R0.00; Other R0.00; Expenses R0.00; Net Cash R80.00.", request["Message"]);
                    }
                    Assert.Equal(today, db.Sql("SELECT value_text FROM config WHERE key_name='sms_day_end_last_sent_date';"));

                    // As half an hour later: only the day's sent date holds the second cycle back.
                    db.Sql("DELETE FROM config WHERE key_name='sms_day_end_last_attempt_at';");
                    worker.Start();
                    worker.Stop();
                    Assert.Equal(2, requests.Count);
                }
            }
            finally
            {
                gateway.Close();
                server.Wait(5000);
            }
        }
    }
}
