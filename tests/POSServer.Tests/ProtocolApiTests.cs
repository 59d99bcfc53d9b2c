/*
 * Drives each supported terminal protocol end to end through the server's HTTP routes, with a new
 * ServerHost for each test instance that xUnit disposes after the test. Every test first registers
 * a device through Register, which fixes the protocol and its connection properties, and then
 * calls the purchase, cancel, ping, device information and batch routes by the returned id. Send
 * does the raw request and turns any reply into a JObject, Ok adds the approval check, and
 * Purchase, Cancel and Batch take the "result" object from its answer. Assertions tie later
 * answers to earlier ones, such as an rrn or invoice number that grows by one, or batch totals
 * that add up the operations made before.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal.Statuses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs.Terminals;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// Each terminal protocol through the program's HTTP API against its stand-in: register a device,
    /// purchase, cancel, ping or terminal info and a batch operation.
    /// </summary>
    public class ProtocolApiTests : IDisposable
    {
        private readonly ServerHost host = new ServerHost();

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Connection properties for a TCP terminal on loopback. The anonymous object is serialized
        /// as it is, so its member names are the JSON keys the server reads, and the merchant
        /// defaults to "1".
        /// </summary>
        private static object Tcp(int port, string merchant = "1") => new { mode = "tcp", host = "127.0.0.1", port, merchant_id = merchant };

        private (HttpStatusCode status, JObject body) Send(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response = host.Http.Send(request);
            string text = response.Content.ReadAsStringAsync().Result;
            // A reply that does not start with "{", such as plain text or an error page, is
            // wrapped under "text" so callers can still index the body and print it in assertion
            // messages.
            return (response.StatusCode, text.TrimStart().StartsWith("{") ? JObject.Parse(text) : new JObject { ["text"] = text });
        }

        /// <summary>
        /// Registers a device of the protocol (its EnumMember text) and returns its id.
        /// </summary>
        private string Register(string protocol, object properties)
        {
            string id = Guid.NewGuid().ToString();
            // The type and model are the same for every protocol, so the protocol text alone picks
            // the driver, and the name repeats it.
            var (status, body) = Send(HttpMethod.Post, "/api/pos/devices/register", new { id, name = protocol, type = "privatbank", model = "PAX_A930", protocol, properties });
            Assert.True(status == HttpStatusCode.OK, body.ToString());
            return id;
        }

        /// <summary>
        /// An operation that the terminal approved: 200, success, and its result.
        /// </summary>
        private JObject Ok(HttpMethod method, string path, object body = null)
        {
            var (status, answer) = Send(method, path, body);
            // A missing "success" field counts as approved, because the nullable cast gives null
            // and only an explicit false fails. The message carries the path, the numeric status
            // and the body.
            Assert.True(status == HttpStatusCode.OK && (bool?)answer["success"] != false, $"{path}: {(int)status} {answer}");
            return answer;
        }

        /// <summary>
        /// step is sent only for protocols with a two-step purchase, as in SsiJson. Each call uses
        /// a fresh operation id.
        /// </summary>
        private JObject Purchase(string id, uint amount, string merchant = "1", uint? step = null) =>
            (JObject)Ok(HttpMethod.Post, $"/api/pos/{id}/purchase", new { id = Guid.NewGuid().ToString(), amount, merchant_id = merchant, step })["result"];

        private JObject Cancel(string id, object value) => (JObject)Ok(HttpMethod.Post, $"/api/pos/{id}/cancel", value)["result"];

        /// <summary>
        /// A batch operation takes the operation name and the merchant id in the path and has no
        /// body, for example /api/pos/{id}/settlement/1.
        /// </summary>
        private JObject Batch(string id, string operation, string merchant = "1") => (JObject)Ok(HttpMethod.Post, $"/api/pos/{id}/{operation}/{merchant}")["result"];

        [Fact]
        public void SsiJson()
        {
            using var terminal = new SsiJsonTerminal();
            string id = Register("SSI JSON", Tcp(terminal.Port));
            string uid = Guid.NewGuid().ToString();

            // Step 1 stops before payment: the answer's code is PaymentSignMode and its result
            // already holds the card's pan. The call with the same uid and step 2 completes the
            // purchase.
            JObject card = Ok(HttpMethod.Post, $"/api/pos/{id}/purchase", new { id = uid, amount = 1250, merchant_id = "2", step = 1 });
            Assert.Equal(TerminalStatuses.PaymentSignMode.Code(), (int)card["code"]);
            JObject paid = (JObject)Ok(HttpMethod.Post, $"/api/pos/{id}/purchase", new { id = uid, amount = 1250, merchant_id = "2", step = 2 })["result"];
            Assert.Equal(1250, (int)paid["amount"]);
            Assert.Equal((string)card["result"]["pan"], (string)paid["pan"]);
            JObject second = Purchase(id, 300, "2", 2);
            // A second purchase can go straight to step 2 with a new id, and its rrn is the
            // previous rrn plus one.
            Assert.Equal(long.Parse((string)paid["rrn"]) + 1, long.Parse((string)second["rrn"]));

            JObject refund = Cancel(id, new { amount = 300, rrn = (string)second["rrn"], merchant_id = "2" });
            Assert.Equal(300, (int)refund["amount"]);
            Ok(HttpMethod.Get, $"/api/pos/{id}/ping");
            Ok(HttpMethod.Get, $"/api/pos/device/information?deviceId={id}");
            // The totals count only the two purchases, 1250 + 300 = 1550 in two debits; the refund
            // is not in the debit figures.
            JObject totals = Batch(id, "get_batch_totals", "2");
            Assert.Equal(2, (int)totals["totals_debit_num"]);
            Assert.Equal(1550, (int)totals["totals_debit_amt"]);
        }

        [Fact]
        public void Kkm20ConnectsToTheTerminalThenDrivesOneThatDialledIn()
        {
            // The socket device list is read under its own lock. Waiting for zero first means the
            // later wait for one counts only the terminal this test dials in.
            Func<int> dialledIn = () => { lock (Program.socketDeviceClients.objDevice) return Program.socketDeviceClients.SocketDevices.Count; };
            Assert.True(WaitFor(() => dialledIn() == 0));
            using var listening = new KkmTerminal().Listen();
            string id = Register("KKM 2.0", Tcp(listening.Port));
            JObject paid = Purchase(id, 4200);
            // Field "05" of the additional properties echoes the purchase amount as text.
            Assert.Equal("4200", (string)paid["AdditionalProperties"]["05"]);
            JObject refund = Cancel(id, new { amount = 1000, rrn = (string)paid["rrn"], merchant_id = "1" });
            Assert.Equal(long.Parse((string)paid["rrn"]) + 1, long.Parse((string)refund["rrn"]));
            Ok(HttpMethod.Get, $"/api/pos/{id}/ping");
            JObject totals = Batch(id, "get_batch_totals");
            // One purchase of 4200 and one refund of 1000, reported as debit and credit totals.
            Assert.Equal((1, 4200, 1, 1000), ((int)totals["totals_debit_num"], (int)totals["totals_debit_amt"], (int)totals["totals_credit_num"], (int)totals["totals_credit_amt"]));

            // A terminal at the same address dials in to the program's listener: the device is now driven over that socket.
            using var dialling = new KkmTerminal().DialIn("127.0.0.1", host.TcpPort);
            // WaitFor polls, so the dial-in is seen once the server has accepted it.
            Assert.True(WaitFor(() => dialledIn() == 1));
            Assert.Equal("700", (string)Purchase(id, 700)["AdditionalProperties"]["05"]);
            JObject closed = Batch(id, "settlement");
            // Only the 700 purchase appears after the dial-in, so these totals come from the
            // terminal that dialled in and not from the listening one.
            Assert.Equal((1, 700, 0), ((int)closed["totals_debit_num"], (int)closed["totals_debit_amt"], (int)closed["totals_credit_num"]));
        }

        [Fact]
        public void SmartOne()
        {
            using var terminal = new SmartOneTerminal();
            // This terminal runs under merchant "2", so every later call passes that merchant.
            string id = Register("SmartOne (CYSANO)", Tcp(terminal.Port, "2"));
            JObject paid = Purchase(id, 990, "2");
            Assert.Equal((990, "2"), ((int)paid["amount"], (string)paid["merchant_id"]));
            JObject refund = Cancel(id, new { id = Guid.NewGuid().ToString(), amount = 90, rrn = (string)paid["rrn"], merchant_id = "2" });
            Assert.Equal(90, (int)refund["amount"]);
            Assert.Equal(long.Parse((string)paid["rrn"]) + 1, long.Parse((string)refund["rrn"]));
            Ok(HttpMethod.Get, $"/api/pos/device/information?deviceId={id}");
            JObject report = Batch(id, "settlement", "2");
            // The settlement amount is the net sum, 990 − 90 = 900.
            Assert.Equal(900, (int)report["amount"]);
        }

        [Theory]
        [InlineData("Ingenico BPOS")]
        [InlineData("BPOS1 (NO CONFIRM)")]
        public void IngenicoBpos(string protocol)
        {
            // No terminal object is started for this protocol; the device only gets a free port on
            // loopback.
            string id = Register(protocol, Tcp(ServerHost.FreePort()));
            JObject first = Purchase(id, 1250);
            Assert.Equal(1250, (int)first["amount"]);
            JObject second = Purchase(id, 300);
            // Invoice numbers grow by one for each purchase.
            Assert.Equal((uint)first["invoice_num"] + 1, (uint)second["invoice_num"]);
            // The void names the first purchase by invoice number only, and the answer gives back
            // that purchase's rrn and full amount.
            JObject voided = Cancel(id, new { invoicenum = (string)first["invoice_num"], merchant_id = "1" });
            Assert.Equal(((string)first["rrn"], 1250), ((string)voided["rrn"], (int)voided["amount"]));
            Ok(HttpMethod.Get, $"/api/pos/{id}/ping");
            JObject settled = Batch(id, "settlement");
            // After the first purchase is voided, the settlement holds one debit of 300 and one
            // cancelled operation of 1250.
            Assert.Equal((1, 300, 1, 1250), ((int)settled["totals_debit_num"], (int)settled["totals_debit_amt"], (int)settled["totals_cancelled_num"], (int)settled["totals_cancelled_amt"]));
        }

        [Fact]
        public void AsapPec()
        {
            // The library takes ~10 s per operation: a purchase, then the terminal information, which the driver reads from the batch totals.
            int port = ServerHost.FreePort();
            string id = Register("Asap (CYSANO)", Tcp(port));
            try
            {
                JObject paid = Purchase(id, 1250);
                Assert.Equal((1250, 1u), ((int)paid["amount"], (uint)paid["invoice_num"]));
                JObject info = (JObject)Ok(HttpMethod.Get, $"/api/pos/device/information?deviceId={id}")["result"];
                // The count comes as text and the amount in major units with two decimals, so 1250
                // becomes "12.50".
                Assert.Equal(("1", "12.50"), ((string)info["AdditionalProperties"]["SalesCount"], (string)info["AdditionalProperties"]["SalesAmount"]));
            }
            finally
            {
                // Cleanup runs even when an assertion fails. It deletes files in the base
                // directory whose names start with the device id without dashes followed by an
                // underscore, plus the state file named by host and port.
                foreach (string file in System.IO.Directory.GetFiles(AppContext.BaseDirectory, id.Replace("-", "") + "_*").Append(System.IO.Path.Combine(AppContext.BaseDirectory, $"asapecr_127.0.0.1_{port}.state")))
                    System.IO.File.Delete(file);
            }
        }

        [Fact]
        public void VerifonePrintec()
        {
            string id = Register("Verifone Printec", Tcp(ServerHost.FreePort()));
            JObject paid = Purchase(id, 12345);
            Assert.Equal(12345, (int)paid["amount"]);
            JObject refund = Cancel(id, new { amount = 2345, rrn = (string)paid["rrn"], merchant_id = "1" });
            Assert.Equal(2345, (int)refund["amount"]);
            Assert.Equal(long.Parse((string)paid["rrn"]) + 1, long.Parse((string)refund["rrn"]));
            Ok(HttpMethod.Get, $"/api/pos/{id}/ping");
            JObject totals = Batch(id, "settlement");
            // The receipt lists each command as count / amount. Carriage returns are stripped so
            // the comparison holds for either line ending.
            Assert.Equal("PurchaseCommand: 1 / 12345\nRefundCommand: 1 / 2345", ((string)totals["receipt"]).Replace("\r", ""));
        }

        [Fact]
        public void SsiEcrOnLinuxAnswersDriverNotInstalled()
        {
            if (OperatingSystem.IsWindows())
                return;
            string id = Register("SSI ECR", Tcp(ServerHost.FreePort()));
            var (status, body) = Send(HttpMethod.Post, $"/api/pos/{id}/purchase", new { amount = 100, merchant_id = "1" });
            // The purchase is refused with 503 and DriverNotInstalled, and device information
            // answers with the same code.
            Assert.Equal((HttpStatusCode.ServiceUnavailable, TerminalStatuses.DriverNotInstalled.Code()), (status, (int)body["code"]));
            Assert.Equal(TerminalStatuses.DriverNotInstalled.Code(), (int)Send(HttpMethod.Get, $"/api/pos/device/information?deviceId={id}").body["code"]);
        }

        [Fact]
        public void PrivatJsonOverSerial()
        {
            using var terminal = new PrivatJsonSerialTerminal();
            // A serial connection to the pseudo-terminal's slave path, with mode, baud rate and
            // merchant in place of host and port.
            string id = Register("Privat JSON", new { mode = "serial", port = terminal.SlavePath, baudrate = 115200, merchant_id = "1" });
            JObject paid = Purchase(id, 1250);
            Assert.Equal(1250, (int)paid["amount"]);
            JObject voided = Cancel(id, new { amount = 1250, invoicenum = (string)paid["invoice_num"], merchant_id = "1" });
            Assert.Equal(1250, (int)voided["amount"]);
            Ok(HttpMethod.Get, $"/api/pos/{id}/ping");
            JObject audit = Batch(id, "get_batch_totals");
            // The purchase of 1250 was voided for the same amount, so the audit amount is 0.
            Assert.Equal(0, (int)audit["amount"]);
        }

        [Fact]
        public void OperationsADriverLacksAnswerMethodNotSupported()
        {
            // Each tuple pairs a protocol with an operation its driver lacks: ping for SmartOne
            // and print_last_settle_copy for KKM 2.0.
            foreach (var (protocol, method, path) in new[] { ("SmartOne (CYSANO)", HttpMethod.Get, "ping"), ("KKM 2.0", HttpMethod.Post, "print_last_settle_copy") })
            {
                string id = Register(protocol, Tcp(ServerHost.FreePort()));
                var (status, body) = Send(method, $"/api/pos/{id}/{path}");
                // An unsupported operation answers 503 with success false and
                // MethodIsNotSupported.
                Assert.Equal((HttpStatusCode.ServiceUnavailable, false, TerminalStatuses.MethodIsNotSupported.Code()), (status, (bool)body["success"], (int)body["code"]));
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 50 times at 100 ms, about 5 seconds, then checks once more so that a
            // condition met during the last sleep still counts.
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }
    }
}
