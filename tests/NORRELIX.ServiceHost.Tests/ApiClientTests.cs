/*
 * ApiClient against a small HTTP listener in the test that checks the request's signature the way
 * the cloud does and answers what each case needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PrinoRia.SyncService;
using Xunit;

namespace NORRELIX.ServiceHost.Tests
{
    public class ApiClientTests
    {
        /// <summary>
        /// The listener's Hmac signs with this same constant that Config hands to the client, so a
        /// valid signature means both sides used the same key.
        /// </summary>
        private const string Secret = "0123456789abcdef0123456789abcdef-secret";
        private const string StoreId = "28b5d1ca-e3ed-48a7-b889-fd14000d1ac4";

        /// <summary>
        /// The base URL ends in "/shop/", and the recorded paths begin with "/shop/api/", so the
        /// client joins the base path and the relative path with a single slash.
        /// </summary>
        private static ConnectorConfig Config(int port)
        {
            return ConnectorConfig.Create("Server=127.0.0.1;Database=none;Uid=root;Pwd=;", "S01", StoreId,
                "http://127.0.0.1:" + port + "/shop/", "https", "key-1", Secret, 0.5m, "floor", true, "", 60, "test");
        }

        [Fact]
        public void PostAndGet_SendSignedRequests_AndReturnTheParsedAnswer()
        {
            var seen = new List<string>();
            using (var server = new Listener(context =>
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                // The listener rebuilds the signed text from the method, the raw URL with its
                // query, the timestamp header and the SHA-256 of the body, joined by newlines. A
                // wrong key id, store id or signature, or a timestamp 300 seconds or more from
                // now, returns 401, which would make Post throw.
                string signed = context.Request.HttpMethod + "\n" + context.Request.RawUrl + "\n"
                    + context.Request.Headers["X-PrinoRia-Timestamp"] + "\n" + CanonicalJson.Sha256(body);
                bool valid = context.Request.Headers["X-PrinoRia-Key-Id"] == "key-1"
                    && context.Request.Headers["X-PrinoRia-Store-Id"] == StoreId
                    && Math.Abs(long.Parse(context.Request.Headers["X-PrinoRia-Timestamp"]) - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) < 300
                    && context.Request.Headers["X-PrinoRia-Signature"] == Hmac(signed);
                // Each request is recorded before the answer is chosen, so the final assertion
                // sees exactly what was sent, even when the signature is rejected.
                seen.Add(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + body);
                return valid ? (200, "{\"events\":[{\"event_id\":\"e1\",\"result\":\"applied\"}],\"next\":null}") : (401, "{}");
            }))
            using (var client = new ApiClient(Config(server.Port)))
            {
                // The keys are given in the order "z" then "a", with a non-ASCII value, yet the
                // expected body lists "a" first and keeps é as-is. The client therefore sends, and
                // hashes, canonical JSON with sorted keys.
                var posted = client.Post("/api/v1/store-sync/catalog/events", CatalogProjector.Dict("events", new List<object> { CatalogProjector.Dict("z", 1, "a", "é") }));
                var result = ApiClient.AsDictionary(ApiClient.AsArray(posted["events"])[0]);
                Assert.Equal("applied", ApiClient.GetString(result, "result"));
                // The JSON null in "next" comes back from GetString as an empty string.
                Assert.Equal(string.Empty, ApiClient.GetString(posted, "next"));

                var got = client.Get("/api/v1/store-sync/orders/pending?cursor=7&limit=50");
                Assert.Single(ApiClient.AsArray(got["events"]));
                // The GET entry ends in a space because its body is empty, and its query string is
                // part of the signed raw URL.
                Assert.Equal(new[]
                {
                    "POST /shop/api/v1/store-sync/catalog/events {\"events\":[{\"a\":\"é\",\"z\":1}]}",
                    "GET /shop/api/v1/store-sync/orders/pending?cursor=7&limit=50 "
                }, seen);
            }
        }

        [Fact]
        public void Failures_ThrowCloudApiException_WithTheCloudsMessage()
        {
            int port;
            // The heartbeat path gets a 401 with an error message; every other path gets a JSON
            // array, which is valid JSON but not an object.
            using (var server = new Listener(context => context.Request.RawUrl.EndsWith("/heartbeat")
                ? (401, "{\"error\":{\"message\":\"Unknown connection key.\"}}")
                : (200, "[1,2]")))
            using (var client = new ApiClient(Config(server.Port)))
            {
                // The port is kept so the third client can target it after this listener is
                // disposed and nothing answers there.
                port = server.Port;
                var refused = Assert.Throws<CloudApiException>(() => client.Post("/api/v1/store-sync/heartbeat", CatalogProjector.Dict()));
                // The message combines the status code, its reason phrase and the error.message
                // field of the answer.
                Assert.Equal("Online Ordering API answered HTTP 401 Unauthorized: Unknown connection key.", refused.Message);
                var notObject = Assert.Throws<CloudApiException>(() => client.Get("/api/v1/store-sync/orders/pending?cursor=0"));
                Assert.Contains("other than a JSON object", notObject.Message);
            }
            using (var client = new ApiClient(Config(port)))
            {
                var down = Assert.Throws<CloudApiException>(() => client.Get("/api/v1/store-sync/orders/pending?cursor=0"));
                Assert.Contains("could not be reached", down.Message);
            }
        }

        private static string Hmac(string text)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Answers each request on 127.0.0.1 with the status and JSON the handler returns.
        /// </summary>
        private sealed class Listener : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly Thread _thread;
            public int Port { get; }

            public Listener(Func<HttpListenerContext, (int, string)> handler)
            {
                // Binding to port 0 makes the OS choose a free loopback port, which is then
                // released so HttpListener can take it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
                _listener.Start();
                // Requests are handled one at a time, in order. As a background thread, a
                // GetContext left blocked does not keep the test process alive.
                _thread = new Thread(() =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context;
                        // GetContext throws once Dispose closes the listener, which ends the loop.
                        try { context = _listener.GetContext(); }
                        catch (Exception) { return; }
                        var (status, json) = handler(context);
                        byte[] bytes = Encoding.UTF8.GetBytes(json);
                        context.Response.StatusCode = status;
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                }) { IsBackground = true };
                _thread.Start();
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }
    }
}
