using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs.Terminals;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// The POS API as a cash register drives it: the program's host over HTTP and WebSocket, a PrivatJSON
    /// terminal stand-in on 127.0.0.1 behind the registered device.
    /// </summary>
    public class PosApiTests : IDisposable
    {
        private readonly PrivatJsonTerminal terminal = new PrivatJsonTerminal();
        /// <summary>
        /// Not readonly, because Restart swaps in a new host.
        /// </summary>
        private ServerHost server = new ServerHost();

        public void Dispose()
        {
            server.Dispose();
            terminal.Dispose();
        }

        private void Restart()
        {
            // Read before disposing, so the new host loads the devices the old one saved.
            string file = server.DevicesFile;
            server.Dispose();
            server = new ServerHost(file);
        }

        /// <summary>
        /// Connection properties for the terminal; the port defaults to the terminal's own port.
        /// </summary>
        private object Connect(int? port = null) => new { mode = "tcp", host = "127.0.0.1", port = port ?? terminal.Port, merchant_id = "1" };

        /// <summary>
        /// Registration body: the name "Kasa " + id is read back after a restart, and code is the
        /// registration code the listing filters on.
        /// </summary>
        private object Device(string id, string code = null) => new
        {
            id, name = "Kasa " + id, type = "privatbank", model = "none", protocol = "PrivatJSON", codeRegistation = code, properties = Connect()
        };

        private async Task<(HttpStatusCode Status, string Body)> Call(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await server.Http.SendAsync(request);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        private async Task<JToken> Json(HttpMethod method, string path, object body = null, HttpStatusCode status = HttpStatusCode.OK)
        {
            var (code, text) = await Call(method, path, body);
            // A wrong status fails with the method, path, status code and body in the message.
            Assert.True(status == code, $"{method} {path}: {(int)code} {text}");
            return JToken.Parse(text);
        }

        private async Task<string> RegisterDevice(string code = null)
        {
            // A short random id; the register route must answer with the same id.
            string id = "pos-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.Equal(id, (string)(await Json(HttpMethod.Post, "/api/pos/devices/register", Device(id, code)))["id"]);
            return id;
        }

        private async Task<ClientWebSocket> Socket(string path)
        {
            var ws = new ClientWebSocket();
            // Replacing "http" with "ws" turns the base address into a WebSocket address; https
            // would become wss.
            await ws.ConnectAsync(new Uri(server.Url.Replace("http", "ws") + path), CancellationToken.None);
            return ws;
        }

        private static Task Send(ClientWebSocket ws, object message) =>
            ws.SendAsync(Encoding.UTF8.GetBytes(message as string ?? JsonConvert.SerializeObject(message)), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>
        /// The next text message, or null when none comes within the time given.
        /// </summary>
        private static async Task<string> Receive(ClientWebSocket ws, int milliseconds = 10000)
        {
            // Only one ReceiveAsync is made, so the text returned is whatever that call delivers,
            // up to 64 KiB.
            var buffer = new byte[65536];
            // The timeout turns silence into null, which the acknowledgement test relies on to
            // prove nothing more was sent.
            using var cts = new CancellationTokenSource(milliseconds);
            try
            {
                WebSocketReceiveResult result = await ws.ReceiveAsync(buffer, cts.Token);
                return Encoding.UTF8.GetString(buffer, 0, result.Count);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        private static async Task<JToken> Ask(ClientWebSocket ws, object message)
        {
            // Waits for a single reply; none within the default 10 s fails the test.
            await Send(ws, message);
            string reply = await Receive(ws);
            Assert.NotNull(reply);
            return JToken.Parse(reply);
        }

        [Fact]
        public async Task DeviceRegistryOverHttpAndWebSocketSurvivesRestart()
        {
            // Two devices with different registration codes: one registered over HTTP, the other
            // over WebSocket with the id "ws-" + kept.
            string kept = await RegisterDevice("KASA1");
            string other;
            using (var ws = await Socket("/api/pos/devices/register"))
                other = (string)(await Ask(ws, Device("ws-" + kept, "KASA2")))["id"];
            Assert.Equal("ws-" + kept, other);

            var all = await Json(HttpMethod.Get, "/api/pos/devices");
            // Ordering by id length puts kept before "ws-" + kept, so the check does not depend on
            // the order the server lists them in.
            Assert.Equal(new[] { kept, other }, all.Select(d => (string)d["id"]).OrderBy(i => i.Length));
            Assert.Equal("tcp", (string)all.First(d => (string)d["id"] == kept)["properties"]["mode"]);
            // The CodeRegistration query filter returns only the KASA1 device; the WebSocket
            // listing filters by code_registration.
            Assert.Equal(new[] { kept }, (await Json(HttpMethod.Get, "/api/pos/devices?CodeRegistration=KASA1")).Select(d => (string)d["id"]));
            using (var ws = await Socket("/api/pos/devices"))
                Assert.Equal(new[] { other }, (await Ask(ws, new { code_registration = "KASA2" })).Select(d => (string)d["id"]));

            var device = await Json(HttpMethod.Get, "/api/pos/devices/" + kept);
            Assert.Equal(terminal.Port, (int)device["properties"]["port"]);

            // This save answers with the devices file path and still includes other, which is
            // deleted right after.
            Assert.Equal(server.DevicesFile, (string)(await Json(HttpMethod.Post, "/api/pos/saveconfig"))["msg"]);
            Assert.True((bool)(await Json(HttpMethod.Delete, "/api/pos/devices/" + other))["success"]);
            // Saving again after the delete writes the file without other, so only kept comes back
            // after Restart.
            using (var ws = await Socket("/api/pos/saveconfig"))
                Assert.True((bool)(await Ask(ws, "{}"))["success"]);
            Assert.Equal(HttpStatusCode.NotFound, (await Call(HttpMethod.Get, "/api/pos/devices/" + other)).Status);

            // The new host reads the same file: only kept is back, with its name intact.
            Restart();
            Assert.Equal(new[] { kept }, (await Json(HttpMethod.Get, "/api/pos/devices")).Select(d => (string)d["id"]));
            Assert.Equal("Kasa " + kept, (string)(await Json(HttpMethod.Get, "/api/pos/devices/" + kept))["name"]);
        }

        [Fact]
        public async Task SetupMapErrorsProtocolInformationAndInstall()
        {
            var map = await Json(HttpMethod.Get, "/api/pos/setup_map");
            // The setup map lists bank devices by value, including the type value these tests
            // register with.
            Assert.Contains(map["bank_devices"], b => (string)b["value"] == "privatbank");
            var errors = await Json(HttpMethod.Get, "/api/pos/errors");
            // Error 9001 is in the error list; the protocol install below fails with that code.
            Assert.Contains(errors["Data"], e => (int)e["ErrorCode"] == 9001);

            // PrivatJSON uses no driver: nothing installed, nothing to install. IngenicoBPOS registers its COM driver only on Windows.
            Assert.False((bool)(await Json(HttpMethod.Get, "/api/pos/protocol/PrivatJSON"))["Data"]["driver_installed"]);
            Assert.True((bool)(await Json(HttpMethod.Post, "/api/pos/protocol/PrivatJSON"))["success"]);
            // Installing this protocol is answered with 503 and code 9001, the same error listed
            // above.
            var install = await Json(HttpMethod.Post, "/api/pos/protocol/IngenicoBPOS", status: HttpStatusCode.ServiceUnavailable);
            Assert.Equal(9001, (int)install["code"]);
        }

        [Fact]
        public async Task PurchaseLastResultAfterRestartAndCancel()
        {
            string id = await RegisterDevice();
            // Saving puts the device in the file, so it still exists after the Restart below.
            Assert.True((await Json(HttpMethod.Post, "/api/pos/saveconfig"))["success"].Value<bool>());
            var purchase = await Json(HttpMethod.Post, $"/api/pos/{id}/purchase", new { amount = 1250, merchant_id = "1" });
            Assert.True((bool)purchase["success"]);
            Assert.Equal(1250u, (uint)purchase["result"]["amount"]);
            string rrn = (string)purchase["result"]["rrn"];

            // The same rrn before and after Restart shows that last-result is read from storage,
            // not from the old host's memory.
            Assert.Equal(rrn, (string)(await Json(HttpMethod.Get, $"/api/pos/{id}/last-result"))["result"]["rrn"]);
            Restart();
            Assert.Equal(rrn, (string)(await Json(HttpMethod.Get, $"/api/pos/{id}/last-result"))["result"]["rrn"]);

            // A void names the purchase's invoice; the terminal voids its whole amount.
            var cancel = await Json(HttpMethod.Post, $"/api/pos/{id}/cancel", new { invoicenum = (string)purchase["result"]["invoice_num"], merchant_id = "1" });
            Assert.True((bool)cancel["success"], cancel.ToString());
            Assert.Equal(1250u, (uint)cancel["result"]["amount"]);
            Assert.NotEqual(rrn, (string)cancel["result"]["rrn"]);
        }

        [Fact]
        public async Task PurchaseOverWebSocketIsResentUntilDeliveryAck()
        {
            string id = await RegisterDevice();
            using var ws = await Socket($"/api/pos/{id}/purchase");
            // RequireAck makes the server repeat the answer until a delivery acknowledgement comes
            // back.
            var reply = await Ask(ws, new { amount = 700, merchant_id = "1", RequireAck = true });
            Assert.Equal(700u, (uint)reply["result"]["amount"]);
            // Within 8 s the same reply arrives again, compared as compact JSON.
            string again = await Receive(ws, 8000);
            Assert.Equal(reply.ToString(Formatting.None), JToken.Parse(again).ToString(Formatting.None));

            await Send(ws, new { type_ack = "delivery" });
            // After the delivery acknowledgement nothing more arrives for 6 s, so the repeats have
            // stopped.
            Assert.Null(await Receive(ws, 6000));
        }

        [Fact]
        public async Task PingTerminalInformationAcquirersAndMerchants()
        {
            string id = await RegisterDevice();
            Assert.True((bool)(await Json(HttpMethod.Get, $"/api/pos/{id}/ping"))["success"]);
            using (var ws = await Socket($"/api/pos/{id}/ping"))
                Assert.Equal(id, (string)(await Ask(ws, "{}"))["id"]);

            // Information is available both for a registered device by id and for bare connection
            // properties posted under a protocol name; both answers contain the terminal's id.
            var info = await Json(HttpMethod.Get, "/api/pos/device/information?deviceId=" + id);
            Assert.Contains(terminal.TerminalId, info.ToString());
            info = await Json(HttpMethod.Post, "/api/pos/device/PrivatJSON/information", Connect());
            Assert.Contains(terminal.TerminalId, info.ToString());

            var acquirers = await Json(HttpMethod.Get, $"/api/pos/devices/{id}/acquirers");
            // Acquirers map merchant id to name, "2" being Cafe; the merchants route lists Shop
            // before Cafe.
            Assert.Equal("Cafe", (string)acquirers["Data"]["2"]);
            var merchants = await Json(HttpMethod.Post, "/api/pos/devices/privatbank/PrivatJSON/merchants", Connect());
            Assert.Equal(new[] { "Shop", "Cafe" }, merchants["merchants"].Select(m => (string)m["name"]));
        }

        [Fact]
        public async Task BatchTotalsJournalSettlementAndSettleCopy()
        {
            string id = await RegisterDevice();
            Assert.True((bool)(await Json(HttpMethod.Post, $"/api/pos/{id}/purchase", new { amount = 300, merchant_id = "1" }))["success"]);

            // Totals for merchant 1 include the 300 purchase, printed as debit 3.00.
            var totals = await Json(HttpMethod.Post, $"/api/pos/{id}/get_batch_totals/1");
            Assert.True((bool)totals["success"], totals.ToString());
            Assert.Contains("debit 3.00", totals.ToString());
            Assert.Contains("debit 3.00", (await Json(HttpMethod.Post, $"/api/pos/{id}/print_batch_totals")).ToString());
            // The journal shows the single transaction; settlement and the copy of the last
            // settlement report the same debit.
            Assert.Contains("1 txn", (await Json(HttpMethod.Post, $"/api/pos/{id}/print_batch_journal/1")).ToString());
            Assert.Contains("debit 3.00", (await Json(HttpMethod.Post, $"/api/pos/{id}/settlement")).ToString());
            Assert.Contains("debit 3.00", (await Json(HttpMethod.Post, $"/api/pos/{id}/print_last_settle_copy")).ToString());
        }

        [Fact]
        public async Task SearchFindsStandInAndDeleteStopsRunningSearch()
        {
            // Body for a scan of one host and port; ScanId names the search so a DELETE can stop
            // it.
            object Search(string scanId, int port) => new { ScanId = scanId, ConnectType = "tcp", Host = "127.0.0.1", Port = port, ProtocolType = "PrivatJSON" };
            var found = await Json(HttpMethod.Post, "/api/pos/devices/search", Search("api-find", terminal.Port));
            Assert.Equal(new[] { terminal.Port }, found["Data"]["network_devices"].Single()["ports"].Select(p => (int)p));
            // Repeating a finished search with the same ScanId is still answered with 200.
            Assert.Equal(HttpStatusCode.OK, (await Call(HttpMethod.Post, "/api/pos/devices/search", Search("api-find", terminal.Port))).Status);

            // A listener with a full accept queue leaves the probe waiting its whole timeout.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Backlog 0 and no Accept calls: connections pile up in the queue until a connect no
            // longer completes within 200 ms.
            listener.Start(0);
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var queued = new System.Collections.Generic.List<TcpClient>();
            try
            {
                while (true)
                {
                    var client = new TcpClient();
                    queued.Add(client);
                    Task connect = client.ConnectAsync(IPAddress.Loopback, port);
                    // The first connect that stalls for 200 ms shows the queue is full; that
                    // client stays pending in queued.
                    if (await Task.WhenAny(connect, Task.Delay(200)) != connect)
                        break;
                }
                // The search lasts one probe timeout; the DELETE must come within it.
                HttpStatusCode deleted = HttpStatusCode.NotFound;
                string answer = null;
                // Up to five tries, each waiting longer before the DELETE (30, 60, up to 150 ms),
                // so the DELETE lands while the probe of the full port is still waiting.
                for (int attempt = 1; attempt <= 5 && deleted != HttpStatusCode.OK; attempt++)
                {
                    Task<(HttpStatusCode Status, string Body)> search = Call(HttpMethod.Post, "/api/pos/devices/search", Search("api-stop", port));
                    await Task.Delay(30 * attempt);
                    // Answers 200 only while api-stop is running; a 404 means the search had
                    // already ended, and the loop tries again.
                    deleted = (await Call(HttpMethod.Delete, "/api/pos/devices/search/api-stop")).Status;
                    answer = (await search).Body;
                }
                Assert.Equal(HttpStatusCode.OK, deleted);
                // A search cut short by the DELETE answers code 101.
                Assert.Equal(101, (int)JToken.Parse(answer)["code"]);
            }
            finally
            {
                queued.ForEach(c => c.Dispose());
                listener.Stop();
            }
            // Once the search has ended, its id is gone, and another DELETE answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await Call(HttpMethod.Delete, "/api/pos/devices/search/api-stop")).Status);
        }

        [Fact]
        public async Task UpdateDeviceIpAnswersNotFoundForUnknownMac()
        {
            string id = "mac-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await Json(HttpMethod.Post, "/api/pos/devices/register", new
            {
                id, name = "Kasa", type = "privatbank", model = "none", protocol = "PrivatJSON",
                properties = new { mode = "tcp", host = "127.0.0.3", port = terminal.Port, merchant_id = "1", mac = "02:fc:00:00:00:99" }
            });
            // The device carries a MAC the IP update cannot resolve; the 503 answer names that
            // MAC.
            var answer = await Json(HttpMethod.Patch, "/api/pos/device/ip?deviceId=" + id, status: HttpStatusCode.ServiceUnavailable);
            Assert.Contains("02:fc:00:00:00:99", (string)answer["description"]);
            // An unknown device id gives 404, unlike the 503 for a known device whose MAC is not
            // found.
            Assert.Equal(HttpStatusCode.NotFound, (await Call(HttpMethod.Patch, "/api/pos/device/ip?deviceId=nobody")).Status);
        }

        [Fact]
        public async Task TestAndServiceRoutes()
        {
            Assert.Contains("This is an HTTP GET request", (await Call(HttpMethod.Get, "/api/test")).Body);
            Assert.Equal("The test is completed", (string)(await Json(HttpMethod.Get, "/api/get"))["msg"]);
            Assert.Equal("Test 7", (string)await Json(HttpMethod.Get, "/api/GetInfo/7"));
            // Runs step 0 of the protocol's Purchase with the given parameters; the rrn 42 shows
            // up in the answer.
            var verified = await Json(HttpMethod.Post, "/api/testprotocol/PrivatJSON",
                new { method = "Purchase", step = 0, @params = new { responseCode = "0000", amount = "5.00", rrn = "42" }, error = false, errorDescription = "" });
            Assert.Contains("42", verified.ToString());
            await RegisterDevice();
            // The exit route answers with this string as a bare JSON value.
            Assert.Equal("Abnormal close POS server.", (string)await Json(HttpMethod.Get, "/api/exit"));
        }

        [Fact]
        public async Task MistakesAnswerAsTheCodeChecks()
        {
            // An unknown device id in the route gives 404, with success false and a description
            // that names the id.
            var unknown = await Json(HttpMethod.Get, "/api/pos/nobody/ping", status: HttpStatusCode.NotFound);
            Assert.Contains("nobody", (string)unknown["description"]);
            Assert.False((bool)unknown["success"]);
            Assert.Equal(HttpStatusCode.NotFound, (await Call(HttpMethod.Get, "/api/pos/nobody/last-result")).Status);

            string id = await RegisterDevice();
            // A string where a number is expected fails validation with 400 and an errorMessage
            // that starts with 9301:.
            var invalid = await Json(HttpMethod.Post, $"/api/pos/{id}/purchase", "{\"amount\": \"much\"}", HttpStatusCode.BadRequest);
            Assert.StartsWith("9301:", (string)invalid["errorMessage"]);
            // A JSON null and an empty body are both rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(HttpMethod.Post, $"/api/pos/{id}/purchase", "null")).Status);
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(HttpMethod.Post, $"/api/pos/{id}/purchase", "")).Status);
            // A purchase on an unknown device reaches the command layer, which answers DeviceIdNotFound.
            Assert.Equal(100, (int)(await Json(HttpMethod.Post, "/api/pos/nobody/purchase", new { amount = 5 }, HttpStatusCode.ServiceUnavailable))["code"]);
        }
    }
}
