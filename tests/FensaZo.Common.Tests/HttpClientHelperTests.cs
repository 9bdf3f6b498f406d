/*
 * Tests HttpClientHelper's GET and POST calls end to end against a real local HTTP server.
 * LocalServer is shared by the whole class as a fixture. It answers by path and records the
 * method, path, content type, X-Caller header and body of the last request. Each test makes a
 * call, then checks both what the helper returned and what the server saw. Because the server
 * keeps only the last request and the helper's switches are static, the tests rely on running one
 * at a time. A test that turns on ThrowException or AutoZipByHeader restores it in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Go.Common.Tools;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace FensaZo.Common.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 with a free port. It records the last request and answers by
    /// path: /json a small JSON body with a CorrelationID header, /br the same body
    /// Brotli-encoded, /big 20000 bytes with their Content-Length, anything else a 404.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        /// <summary>
        /// The JSON body has Name Tea and Count 2, which the tests read back through Item.
        /// </summary>
        public const string Json = "{\"Name\":\"Tea\",\"Count\":2}";
        /// <summary>
        /// Byte values cycle from 0 to 255 by truncation, so any misplaced chunk in the download
        /// changes the content.
        /// </summary>
        public static readonly byte[] Big = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
        private readonly HttpListener listener = new HttpListener();

        public string Url { get; }
        public string Method { get; private set; }
        public string Path { get; private set; }
        public string ContentType { get; private set; }
        public string CallerHeader { get; private set; }
        public byte[] Body { get; private set; }

        public LocalServer()
        {
            // A TcpListener on port 0 lets the system pick a free port, which is read back and
            // released so HttpListener can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener only accepts a prefix that ends with a slash.
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // The serve loop runs in the background, and requests wait until GetContextAsync picks
            // them up.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            // Requests are handled one after another, so the recorded properties always describe
            // one complete request.
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Closing the listener in Dispose makes GetContextAsync throw, which ends the
                    // loop quietly.
                    return;
                }
                var request = context.Request;
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                // All recorded values are set before the response is written, so by the time the
                // client has its answer they describe this request.
                Method = request.HttpMethod;
                Path = request.Url.AbsolutePath;
                ContentType = request.ContentType;
                CallerHeader = request.Headers["X-Caller"];
                Body = body.ToArray();

                var response = context.Response;
                byte[] answer = Encoding.UTF8.GetBytes(Json);
                // Every response, a 404 included, carries the CorrelationID header that the
                // response-header and logging tests look for.
                response.AddHeader("CorrelationID", "c-1");
                if (Path == "/br")
                {
                    var compressed = new MemoryStream();
                    // The BrotliStream must be disposed before ToArray, because disposing writes
                    // the last compressed block.
                    using (var brotli = new BrotliStream(compressed, CompressionMode.Compress))
                    {
                        brotli.Write(answer);
                    }
                    answer = compressed.ToArray();
                    // Content-Encoding br marks the body as Brotli; the tests expect the helper to
                    // hand back the plain JSON.
                    response.AddHeader("Content-Encoding", "br");
                }
                else if (Path == "/big")
                {
                    answer = Big;
                }
                else if (Path != "/json")
                {
                    // Any other path gives a 404 with a plain-text body, used by the not-found and
                    // error tests.
                    response.StatusCode = 404;
                    answer = Encoding.UTF8.GetBytes("not here");
                }
                // Content-Length is set on every answer, which gives the stream test a total to
                // report progress against.
                response.ContentLength64 = answer.Length;
                response.OutputStream.Write(answer);
                // Closing the response sends it and frees the listener for the next request.
                response.Close();
            }
        }

        /// <summary>
        /// Decodes the last request body as UTF-8 for text comparisons.
        /// </summary>
        public string BodyText => Encoding.UTF8.GetString(Body);

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// The helper's settings are static, so these tests run one at a time in one class, and a test
    /// that changes one puts it back.
    /// </summary>
    public class HttpClientHelperTests : IClassFixture<LocalServer>
    {
        public class Item
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        private readonly LocalServer server;
        /// <summary>
        /// The X-Caller header lets tests check that custom headers reach the server.
        /// </summary>
        private readonly Dictionary<string, string> headers = new Dictionary<string, string> { { "X-Caller", "shop" } };

        public HttpClientHelperTests(LocalServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Checks the method and path the server recorded last, which belong to the request just
        /// made because the tests run one at a time.
        /// </summary>
        private void AssertReceived(string method, string path)
        {
            Assert.Equal(method, server.Method);
            Assert.Equal(path, server.Path);
        }

        [Fact]
        public async Task GetBytesReturnsBodyOrThrows()
        {
            // A successful GET returns the raw bytes of the body.
            Assert.Equal(LocalServer.Json, Encoding.UTF8.GetString(await HttpClientHelper.AsyncGetBytes(server.Url + "json")));
            AssertReceived("GET", "/json");
            // A 404 makes AsyncGetBytes throw a plain Exception instead of returning bytes.
            await Assert.ThrowsAsync<Exception>(() => HttpClientHelper.AsyncGetBytes(server.Url + "missing"));
        }

        [Fact]
        public async Task GetStreamReturnsWholeBodyRewoundWithProgress()
        {
            var progress = new List<(long Read, long Total)>();
            // The callback gets bytes read and total length, and the list keeps every report in
            // order.
            var stream = await HttpClientHelper.AsyncGetStream(server.Url + "big", (read, total) => progress.Add((read, total)));
            // The stream comes back at position 0, ready to read, even though it was filled by
            // writing.
            Assert.Equal(0, stream.Position);
            Assert.Equal(LocalServer.Big, stream.ToArray());
            // The last report must show all 20000 of 20000 bytes, and that total comes from the
            // Content-Length the server sends.
            Assert.Equal((20000L, 20000L), progress.Last());

            // A null callback is accepted, and the Brotli body still comes back decoded.
            var decoded = await HttpClientHelper.AsyncGetStream(server.Url + "br", null);
            Assert.Equal(LocalServer.Json, Encoding.UTF8.GetString(decoded.ToArray()));
        }

        [Fact]
        public async Task PostWithHeaderSendsJsonOrXmlAndReadsAnswer()
        {
            // A body that looks like JSON goes out as application/json, while the XML body below
            // goes out as application/xml;charset=utf-8, so the content type follows the body
            // text.
            var item = await HttpClientHelper.AsyncPostWithHeader<Item>(server.Url + "json", "{\"a\":1}", headers, CancellationToken.None);
            Assert.Equal("Tea", item.Name);
            AssertReceived("POST", "/json");
            Assert.Equal("application/json", server.ContentType);
            Assert.Equal("shop", server.CallerHeader);
            Assert.Equal("{\"a\":1}", server.BodyText);

            // With string as the type, the body is returned as text instead of being parsed.
            string text = await HttpClientHelper.AsyncPostWithHeader<string>(server.Url + "json", "<a>1</a>", null, CancellationToken.None);
            Assert.Equal(LocalServer.Json, text);
            Assert.Equal("application/xml;charset=utf-8", server.ContentType);
            Assert.Equal("<a>1</a>", server.BodyText);
        }

        [Fact]
        public void PostWithHeaderBlocksForAnswer()
        {
            // The blocking form sends the same request and waits for the parsed answer.
            var item = HttpClientHelper.PostWithHeader<Item>(server.Url + "json", "{\"a\":2}", headers);
            Assert.Equal(2, item.Count);
            AssertReceived("POST", "/json");
            Assert.Equal("shop", server.CallerHeader);
            Assert.Equal("{\"a\":2}", server.BodyText);
        }

        [Fact]
        public async Task NotFoundGivesDefaultOrThrowsWithStatus()
        {
            // By default a 404 gives the type's default value, here null, rather than an
            // exception.
            Assert.Null(await HttpClientHelper.AsyncPostWithHeader<Item>(server.Url + "missing", "{}", null, CancellationToken.None));
            // ThrowException is static and shared by every call, so it is reset in finally even
            // when an assertion fails.
            HttpClientHelper.ThrowException = true;
            try
            {
                var ex = await Assert.ThrowsAsync<HttpRequestException>(() => HttpClientHelper.AsyncGetWithHeader<Item>(server.Url + "missing", null, CancellationToken.None));
                // The HttpRequestException carries the status code of the failed answer.
                Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
            }
            finally
            {
                HttpClientHelper.ThrowException = false;
            }
        }

        [Fact]
        public async Task AutoZipByHeaderSendsGzippedBody()
        {
            // With AutoZipByHeader on, a Content-Encoding gzip request header makes the helper
            // compress the body it sends.
            HttpClientHelper.AutoZipByHeader = true;
            try
            {
                var zipHeaders = new Dictionary<string, string> { { "Content-Encoding", "gzip" } };
                await HttpClientHelper.AsyncPostWithHeader<string>(server.Url + "json", "{\"zip\":true}", zipHeaders, CancellationToken.None);
            }
            finally
            {
                HttpClientHelper.AutoZipByHeader = false;
            }
            // The server keeps the raw bytes it received, so decompressing them with GZip must
            // give back the original JSON.
            using var gzip = new GZipStream(new MemoryStream(server.Body), CompressionMode.Decompress);
            Assert.Equal("{\"zip\":true}", new StreamReader(gzip).ReadToEnd());
        }

        [Fact]
        public async Task PostWithResponseHeaderGivesDataHeadersOrException()
        {
            // The wrapper holds the parsed data and the response headers as name and value pairs.
            var response = await HttpClientHelper.AsyncPostWithResponseHeader<Item>(server.Url + "json", "{\"b\":1}", headers, CancellationToken.None);
            Assert.Equal("Tea", response.Data.Name);
            Assert.Equal("c-1", response.Headers.First(it => it.Name == "CorrelationID").Value);
            AssertReceived("POST", "/json");
            Assert.Equal("shop", server.CallerHeader);
            Assert.Equal("{\"b\":1}", server.BodyText);

            // A failed call returns a wrapper instead of throwing: Data is null and Exception
            // holds the 404 status.
            var failed = await HttpClientHelper.AsyncPostWithResponseHeader<Item>(server.Url + "missing", "{}", null, CancellationToken.None);
            Assert.Null(failed.Data);
            Assert.Equal(HttpStatusCode.NotFound, failed.Exception.StatusCode);
        }

        [Fact]
        public async Task PostJsonWithHeaderReadsAnswer()
        {
            var item = await HttpClientHelper.AsyncPostJsonWithHeader<Item>(server.Url + "json", "{\"c\":1}", headers, CancellationToken.None);
            Assert.Equal(2, item.Count);
            AssertReceived("POST", "/json");
            // StartsWith allows a charset or other parameter after application/json.
            Assert.StartsWith("application/json", server.ContentType);
            Assert.Equal("shop", server.CallerHeader);
            Assert.Equal("{\"c\":1}", server.BodyText);
        }

        [Fact]
        public async Task GetWithHeaderSendsHeadersAndReadsAnswer()
        {
            var item = await HttpClientHelper.AsyncGetWithHeader<Item>(server.Url + "json", headers, CancellationToken.None);
            Assert.Equal("Tea", item.Name);
            AssertReceived("GET", "/json");
            Assert.Equal("shop", server.CallerHeader);

            // The blocking GET is checked the same way, since it must send the headers and parse
            // the answer as the async form does.
            Assert.Equal(2, HttpClientHelper.GetWithHeader<Item>(server.Url + "json", headers).Count);
            AssertReceived("GET", "/json");
            Assert.Equal("shop", server.CallerHeader);

            // Each call releases its client, so no connection to the server stays open.
            int port = new Uri(server.Url).Port;
            // Only established connections to the server's port count, so sockets that are already
            // closing do not fail the check.
            Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(), it => it.RemoteEndPoint.Port == port && it.State == TcpState.Established);
        }

        [Fact]
        public async Task BrotliAnswerIsDecoded()
        {
            // The answer is Brotli-encoded, so reading Tea from it shows the body was decoded
            // before being parsed as JSON.
            var item = await HttpClientHelper.AsyncGetWithHeader<Item>(server.Url + "br", null, CancellationToken.None);
            Assert.Equal("Tea", item.Name);
        }

        [Fact]
        public async Task RequestWritesTraceEntry()
        {
            // A memory target with a message-only layout keeps the entry text for the asserts.
            var memory = new MemoryTarget { Layout = "${message}" };
            var config = new LoggingConfiguration();
            // Only the Trace level is routed, so finding the entry shows the request is logged at
            // Trace.
            config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Trace, memory);
            LogManager.Configuration = config;
            try
            {
                await HttpClientHelper.AsyncPostWithHeader<string>(server.Url + "json", "{\"log\":1}", null, CancellationToken.None);
            }
            finally
            {
                // Setting the configuration back to null stops later tests from writing to this
                // target.
                LogManager.Configuration = null;
            }
            // Exactly one entry may contain RequestUri, so one request writes one such entry.
            string entry = memory.Logs.Single(it => it.Contains("RequestUri:"));
            Assert.Contains("RequestUri:" + server.Url + "json", entry);
            // Labels are matched exactly as written; the entry holds the request body, the
            // response body and each response header as a tab-led name:value pair.
            Assert.Contains("Paramaters:{\"log\":1}", entry);
            Assert.Contains("Result:" + LocalServer.Json, entry);
            Assert.Contains("\tCorrelationID:c-1", entry);
        }
    }
}
