/*
 * The online-ordering worker as ServiceMain runs it (Start dispatches the due stores, Stop waits
 * for their runs), against the cloud API played in the test over https: a TcpListener with an
 * SslStream and a self-signed certificate made by openssl, trusted while the test runs the way the
 * FTPS stand-in's is (Mono's certificate store, here the user's). It checks each request's HMAC signature the way the cloud does, takes the catalogue
 * events, serves one pending order with two lines and records the acknowledgement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NORRELIX.BackOffice.ServiceHost;
using NORRELIX.Shared;
using PrinoRia.SyncService;
using Xunit;

namespace NORRELIX.ServiceHost.Tests
{
    /// <summary>
    /// Classes that share this xUnit collection name run one after another, not in parallel, so
    /// this test never overlaps the other worker tests in the same collection.
    /// </summary>
    [Collection("Service host workers")]
    public class OnlineOrderingSyncWorkerTests
    {
        /// <summary>
        /// Used both to sign, through the protected config value set below, and to verify in
        /// Cloud.Signed; a request passes only while the worker's secret and this one are the same.
        /// </summary>
        private const string Secret = "0123456789abcdef0123456789abcdef-cloud";
        /// <summary>
        /// Parses request bodies into dictionaries in Serve and writes every reply, including the
        /// 401 error object.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// The first cycle must push the products, import the pending order and acknowledge it. The
        /// second is started by a sync_now command row and must record the cloud's 401 on that
        /// command.
        /// </summary>
        [Fact]
        public void ACycle_SendsTheCatalogue_ImportsAndAcknowledgesAnOrder_AWrongSecretFailsTheCommand()
        {
            // Fresh ids for each run; the store id goes into config and into the order's store_id.
            string storeExternalId = Guid.NewGuid().ToString();
            string orderId = Guid.NewGuid().ToString();
            // The usings dispose the database first and the Cloud last, so the listener and the
            // trusted certificate file outlive the worker's runs.
            using (var cloud = new Cloud(Secret, PendingOrder(orderId, storeExternalId)))
            using (var db = new WorkerDatabase("Online Store"))
            {
                // Bread tracks stock with 50 on hand; milk has no stock item. The prices 15.00 and
                // 12.50 match the order's unit_price_minor of 1500 and 1250.
                db.Sql(@"
INSERT INTO stock_items (store_id, sku, name, track_stock) VALUES (1, 'BRD', 'White Bread 700g', 1);
INSERT INTO stock_movements (store_id, stock_item_id, qty_delta, reason) VALUES (1, 1, 50, 'adjustment');
INSERT INTO plu_items (store_id, plu_code, name, stock_item_id, selling_price, active) VALUES
  (1, '1001', 'White Bread 700g', 1, 15.00, 1), (1, '1002', 'Milk 1L', NULL, 12.50, 1);");
                db.SetConfig(OnlineOrderingConfigKeys.Enabled, "1");
                db.SetConfig(OnlineOrderingConfigKeys.Transport, "https");
                db.SetConfig(OnlineOrderingConfigKeys.BaseUrl, "https://127.0.0.1:" + cloud.Port);
                db.SetConfig(OnlineOrderingConfigKeys.StoreExternalId, storeExternalId);
                db.SetConfig(OnlineOrderingConfigKeys.KeyId, "key-1");
                // Only the protected form of the secret is stored; the worker must unprotect it to
                // sign.
                db.SetConfig(OnlineOrderingConfigKeys.SecretProtected, OnlineOrderingSecretProtector.Protect(Secret));
                db.SetConfig(OnlineOrderingConfigKeys.AvailabilityRatio, "1");

                // Stop returns only after the dispatched runs end, so the asserts below read
                // finished results.
                var worker = new OnlineOrderingSyncWorker();
                worker.Start();
                worker.Stop();

                // IFNULL turns a NULL last_error into fixed text, so a real error message shows up
                // in the assert output.
                Assert.Equal("no error", db.Sql("SELECT IFNULL(last_error, 'no error') FROM online_ordering_connector_status;"));
                // Only requests whose signature checked out are recorded, so products come only
                // from accepted catalogue posts. A product may arrive in any of several posts, so
                // all of them are searched.
                var products = cloud.Requests.Where(r => r.Path == "/api/v1/store-sync/catalog/events")
                    .SelectMany(r => ApiClient.AsArray(r.Body["events"])).Select(ApiClient.AsDictionary)
                    .Where(e => (string)e["entity_type"] == "product").Select(e => ApiClient.AsDictionary(e["payload"]));
                // price_minor is the price in cents: 15.00 gives 1500 and 12.50 gives 1250.
                // OrderBy makes the check independent of the order in which they were sent.
                Assert.Equal(new[] { "Milk 1L:1250", "White Bread 700g:1500" }, products.Select(p => p["name"] + ":" + p["price_minor"]).OrderBy(p => p));
                // The Cloud answered "applied" for each event, and no outbox row may be left in
                // any state but delivered.
                Assert.Equal(0L, Convert.ToInt64(db.Sql("SELECT COUNT(*) FROM sync_outbox WHERE status <> 'delivered';")));

                // The total is 2 × 15.00 + 12.50 = 42.50, and order_no is the public_reference
                // WEB00001 with a PUB- prefix.
                Assert.Equal("Thandi Mokoena|082 123 4567|42.5000|PUB-WEB00001", db.Sql("SELECT CONCAT_WS('|', customer_name, customer_phone, total, order_no) FROM web_orders;"));
                // Lines are read back in id order, the order of the payload's items.
                Assert.Equal("White Bread 700g x 2.0000 = 30.0000; Milk 1L x 1.0000 = 12.5000",
                    db.Sql("SELECT GROUP_CONCAT(CONCAT(description, ' x ', qty, ' = ', line_total) ORDER BY id SEPARATOR '; ') FROM web_order_items;"));
                // Single also proves the order was acknowledged exactly once.
                var ack = cloud.Requests.Single(r => r.Path == "/api/v1/store-sync/orders/" + orderId + "/acknowledge").Body;
                Assert.Equal("imported", ack["result"]);
                // The acknowledgement carries the id of the local web_orders row that the import
                // created.
                Assert.Equal(Convert.ToInt64(db.Sql("SELECT id FROM web_orders;")), Convert.ToInt64(ack["local_web_order_id"]));

                // The Back Office's "Sync now" with a secret the cloud does not know.
                db.SetConfig(OnlineOrderingConfigKeys.SecretProtected, OnlineOrderingSecretProtector.Protect("a-wrong-secret-of-thirty-two-chars!"));
                // The command row is what makes the next Start run a cycle; its status and
                // error_message are checked after Stop.
                db.Sql("INSERT INTO online_ordering_connector_commands (store_id, command_type) VALUES (1, 'sync_now');");
                worker.Start();
                worker.Stop();
                // The message quotes the status line and the error body that Serve returns when
                // the signature does not match.
                Assert.Equal("failed|Online Ordering API answered HTTP 401 Unauthorized: Request signature is invalid.",
                    db.Sql("SELECT CONCAT_WS('|', status, error_message) FROM online_ordering_connector_commands;"));
            }
        }

        /// <summary>
        /// Calls OrderImporter directly on an open connection, with no worker and no Cloud.
        /// </summary>
        [Fact]
        public void AnOrderWhoseLinesOfOneProductTogetherExceedTheStock_IsRejected()
        {
            string orderId = Guid.NewGuid().ToString();
            using (var db = new WorkerDatabase("Online Store"))
            using (var conn = db.Open())
            {
                // Only 3 loaves on hand.
                db.Sql(@"
INSERT INTO stock_items (store_id, sku, name, track_stock) VALUES (1, 'BRD', 'White Bread 700g', 1);
INSERT INTO stock_movements (store_id, stock_item_id, qty_delta, reason) VALUES (1, 1, 3, 'adjustment');
INSERT INTO plu_items (store_id, plu_code, name, stock_item_id, selling_price, active) VALUES (1, '1001', 'White Bread 700g', 1, 15.00, 1);");
                // Two lines of two loaves each, 4 against 3 on hand, while either line alone fits.
                var order = PendingOrder(orderId, Guid.NewGuid().ToString());
                // The payload is changed in place; both lines are the same dictionary object.
                var payload = (Dictionary<string, object>)order["payload"];
                var twoLoaves = new Dictionary<string, object> { ["local_plu_id"] = 1, ["qty"] = 2, ["unit_price_minor"] = 1500, ["line_total_minor"] = 3000 };
                payload["items"] = new object[] { twoLoaves, twoLoaves };
                ((Dictionary<string, object>)payload["payment"])["amount_minor"] = 6000;
                // Recomputed after the edits so that payload_sha256 covers the changed items and
                // the amount of 6000 = 2 × 3000.
                order["payload_sha256"] = CanonicalJson.Sha256(CanonicalJson.Serialize(payload));

                // The ConnectorConfig has only StoreCode set.
                ImportResult result = new OrderImporter(new ConnectorConfig { StoreCode = "S01" }).Import(conn, order);

                Assert.Equal("rejected|Product 1 has insufficient local stock.", result.Result + "|" + result.Reason);
                // A rejected order must leave no stock reservation behind.
                Assert.Equal(0L, Convert.ToInt64(db.Sql("SELECT COUNT(*) FROM web_order_stock_reservations;")));
            }
        }

        /// <summary>
        /// A pending-order event as the web shop makes it: collection, pay on collection, two lines
        /// priced at the local products' prices.
        /// </summary>
        private static Dictionary<string, object> PendingOrder(string orderId, string storeExternalId)
        {
            // The line totals 3000 + 1250 give the payment's 4250. Times are UTC with a Z suffix,
            // and the collection expiry is 24 hours ahead, so it is still open when imported.
            var payload = new Dictionary<string, object>
            {
                ["external_order_id"] = orderId,
                ["public_reference"] = "WEB00001",
                ["fulfilment_mode"] = "collection",
                ["collection_expires_at"] = DateTime.UtcNow.AddHours(24).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["customer"] = new Dictionary<string, object> { ["name"] = "Thandi Mokoena", ["phone"] = "082 123 4567" },
                ["notes"] = "Please pack in a box.",
                ["items"] = new object[]
                {
                    new Dictionary<string, object> { ["local_plu_id"] = 1, ["qty"] = 2, ["unit_price_minor"] = 1500, ["line_total_minor"] = 3000 },
                    new Dictionary<string, object> { ["local_plu_id"] = 2, ["qty"] = 1, ["unit_price_minor"] = 1250, ["line_total_minor"] = 1250 }
                },
                ["payment"] = new Dictionary<string, object> { ["mode"] = "pay_on_collection", ["status"] = "payment_due", ["currency"] = "ZAR", ["amount_minor"] = 4250 }
            };
            // payload_sha256 is taken over the canonical serialization, so the hash does not
            // depend on key order. The cursor "1" matches the next_cursor the Cloud returns.
            return new Dictionary<string, object>
            {
                ["cursor"] = "1",
                ["entity_id"] = orderId,
                ["entity_type"] = "public_order",
                ["entity_version"] = 1,
                ["event_id"] = Guid.NewGuid().ToString(),
                ["occurred_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["payload"] = payload,
                ["payload_sha256"] = CanonicalJson.Sha256(CanonicalJson.Serialize(payload)),
                ["store_id"] = storeExternalId
            };
        }

        /// <summary>
        /// One signed request as Serve recorded it: Path has the query string cut off, and Body is
        /// the parsed JSON, or empty if there was no body.
        /// </summary>
        private sealed class Request
        {
            public string Method;
            public string Path;
            public Dictionary<string, object> Body;
        }

        /// <summary>
        /// The cloud's store-sync API over https on a free loopback port, one request per
        /// connection.
        /// </summary>
        private sealed class Cloud : IDisposable
        {
            private readonly string _secret;
            private readonly Dictionary<string, object> _order;
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Made and trusted before the listener starts, so the first handshake can succeed.
            /// </summary>
            private readonly X509Certificate2 _certificate;
            /// <summary>
            /// The copy of the certificate in the trust folder; Dispose deletes it.
            /// </summary>
            private readonly string _trusted;
            private readonly Task _server;
            /// <summary>
            /// Serve runs on a separate task for each connection, so every access takes this lock.
            /// </summary>
            private readonly List<Request> _requests = new List<Request>();

            /// <summary>
            /// Chosen by the OS, because the listener binds port 0.
            /// </summary>
            public int Port { get; }
            /// <summary>
            /// Returns a copy taken under the lock, so callers can enumerate it while requests
            /// still arrive.
            /// </summary>
            public List<Request> Requests { get { lock (_requests) return _requests.ToList(); } }

            public Cloud(string secret, Dictionary<string, object> order)
            {
                _secret = secret;
                _order = order;
                _certificate = MakeCertificate(out _trusted);
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                // The accept loop runs in the background; each connection gets its own task.
                _server = Task.Run(() =>
                {
                    while (true)
                    {
                        TcpClient client;
                        // Once stopped, the listener throws an ObjectDisposedException, or under Mono an
                        // InvalidOperationException ("Not listening"): either ends the loop.
                        try { client = _listener.AcceptTcpClient(); } catch (SocketException) { return; } catch (InvalidOperationException) { return; }
                        // Client stays in scope only for one loop pass, so each task owns its
                        // connection. A client that drops the connection or fails the TLS
                        // handshake is ignored, so it cannot fault the task.
                        Task.Run(() => { using (client) try { Serve(client.GetStream()); } catch (IOException) { } catch (AuthenticationException) { } });
                    }
                });
            }

            /// <summary>
            /// A certificate for 127.0.0.1 (Mono's TLS checks the host against DNS names only),
            /// put into Mono's store of trusted roots under its subject hash, as cert-sync does.
            /// </summary>
            private static X509Certificate2 MakeCertificate(out string trusted)
            {
                // A unique folder for each call. The finally deletes it even when openssl fails;
                // the cert.pem copy and the loaded pfx do not depend on it.
                string dir = Path.Combine(Path.GetTempPath(), "nx002-cloud-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                try
                {
                    // The random CN gives each run its own subject hash, so the File.Copy below
                    // never meets a file from another run. CA:TRUE lets the self-signed
                    // certificate stand as a trusted root, and -nodes leaves key.pem unencrypted
                    // for the pkcs12 step.
                    Run("req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=nx002-cloud-" + Guid.NewGuid().ToString("N") + " -addext subjectAltName=IP:127.0.0.1,DNS:127.0.0.1"
                        + " -addext basicConstraints=critical,CA:TRUE -keyout key.pem -out cert.pem", dir);
                    // openssl prints the subject hash; with ".0" added it becomes the file name
                    // under which the store looks the certificate up.
                    string hash = Run("x509 -noout -hash -in cert.pem", dir).Trim();
                    string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
                    Directory.CreateDirectory(store);
                    trusted = Path.Combine(store, hash + ".0");
                    // File.Copy throws if the target exists, rather than overwriting another
                    // certificate.
                    File.Copy(Path.Combine(dir, "cert.pem"), trusted);
                    Run("pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -inkey key.pem -in cert.pem -out cert.pfx -passout pass:nx", dir);
                    // The password must be the same as the -passout given to pkcs12 above.
                    return new X509Certificate2(File.ReadAllBytes(Path.Combine(dir, "cert.pfx")), "nx", X509KeyStorageFlags.Exportable);
                }
                finally
                {
                    Directory.Delete(dir, true);
                }
            }

            /// <summary>
            /// Standard error is read asynchronously while standard output is read to the end, so
            /// neither full pipe can block openssl. A non-zero exit fails the test with openssl's
            /// error text.
            /// </summary>
            private static string Run(string arguments, string dir)
            {
                using (var openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    var error = openssl.StandardError.ReadToEndAsync();
                    string output = openssl.StandardOutput.ReadToEnd();
                    openssl.WaitForExit();
                    Assert.True(openssl.ExitCode == 0, "openssl " + arguments + ": " + error.Result);
                    return output;
                }
            }

            private void Serve(Stream network)
            {
                using (var tls = new SslStream(network))
                {
                    // Needs no client certificate, accepts TLS 1.2 only and does no revocation
                    // check.
                    tls.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                    var head = new StringBuilder();
                    // Reads the head one byte at a time, up to the blank line, so no body bytes
                    // are taken into it. Each byte becomes one char, which holds for ASCII
                    // headers.
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        int b = tls.ReadByte();
                        if (b < 0) return;
                        head.Append((char)b);
                    }
                    string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    string[] requestLine = lines[0].Split(' ');
                    // Splits at the first colon only, so header values that contain colons stay
                    // whole; names match case-insensitively.
                    var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
                    // A client that sends Expect: 100-continue waits for this line before it sends
                    // the body.
                    if (headers.TryGetValue("Expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        Write(tls, "HTTP/1.1 100 Continue\r\n\r\n");
                    // The body size comes from Content-Length, or is 0 when that header is absent.
                    byte[] body = new byte[headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0];
                    // Read may return fewer bytes than asked for, so it loops until the body is
                    // full. A closed stream drops the request.
                    for (int read = 0; read < body.Length;)
                    {
                        int n = tls.Read(body, read, body.Length - read);
                        if (n <= 0) return;
                        read += n;
                    }
                    string text = Encoding.UTF8.GetString(body);
                    var request = new Request
                    {
                        Method = requestLine[0],
                        Path = requestLine[1].Split('?')[0],
                        Body = text.Length == 0 ? new Dictionary<string, object>() : Json.Deserialize<Dictionary<string, object>>(text)
                    };

                    object answer;
                    string status = "200 OK";
                    // The signed text is the method, the path with its query, the timestamp header
                    // and the hex SHA-256 of the body, joined by newlines. An empty body hashes
                    // the empty string.
                    if (!Signed(requestLine[0] + "\n" + requestLine[1] + "\n" + headers["X-PrinoRia-Timestamp"] + "\n" + CanonicalJson.Sha256(text), headers["X-PrinoRia-Signature"]))
                    {
                        status = "401 Unauthorized";
                        answer = new { error = new { message = "Request signature is invalid." } };
                    }
                    else
                    {
                        lock (_requests) _requests.Add(request);
                        answer = Answer(request, requestLine[1]);
                    }
                    // Connection: close and an exact Content-Length let the client read the single
                    // reply and end the connection.
                    byte[] reply = Encoding.UTF8.GetBytes(Json.Serialize(answer));
                    Write(tls, "HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n");
                    tls.Write(reply, 0, reply.Length);
                    tls.Flush();
                }
            }

            /// <summary>
            /// Catalogue posts get "applied" for each event id. A pending-orders poll whose query
            /// holds "cursor=0&amp;" gets the order, and any other poll gets none; both return
            /// next_cursor "1". So a first poll from cursor 0 imports the order, and a poll from
            /// cursor 1 finds nothing. Every other path, such as acknowledge, gets result ok.
            /// </summary>
            private object Answer(Request request, string pathAndQuery)
            {
                if (request.Path.EndsWith("/catalog/events"))
                    return new { events = ApiClient.AsArray(request.Body["events"]).Select(e => new { event_id = ApiClient.GetString(ApiClient.AsDictionary(e), "event_id"), result = "applied" }).ToArray() };
                if (request.Path.EndsWith("/orders/pending"))
                    return pathAndQuery.Contains("cursor=0&")
                        ? new { events = new object[] { _order }, next_cursor = "1" }
                        : new { events = new object[0], next_cursor = "1" };
                return new { result = "ok" };
            }

            /// <summary>
            /// BitConverter gives upper-case hex with dashes; once the dashes are removed, the
            /// comparison ignores case, so lower-case signatures match too.
            /// </summary>
            private bool Signed(string text, string signature)
            {
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_secret)))
                    return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").Equals(signature, StringComparison.OrdinalIgnoreCase);
            }

            private static void Write(Stream stream, string text)
            {
                // Only status lines and headers are written this way; the JSON reply is UTF-8.
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }

            /// <summary>
            /// Stopping the listener ends the accept loop, which gets up to 5 seconds to finish.
            /// The finally deletes the trusted certificate even if that wait throws.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    _listener.Stop();
                    _server.Wait(5000);
                }
                finally
                {
                    File.Delete(_trusted);
                }
            }
        }
    }
}
