/*
 * Checks the SQLite-backed DataStorage and a payment client that polls over HTTP. TempDir makes a
 * unique folder on each call and records it in files, and Dispose deletes those folders once the
 * test is over. One test seeds a file in an old layout and checks that it is set aside and
 * rebuilt. One checks which stored response counts as a device's last result. The last runs a
 * purchase against an in-process HttpListener and checks the order of the calls the client makes.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CommonClasses;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using POSServer.POSTerminals.CYSANO.SmartOne;
using Xunit;

namespace POSServer.Tests
{
    public class PecStorageTests : IDisposable
    {
        /// <summary>
        /// Every path TempDir creates; Dispose walks this list after the test.
        /// </summary>
        private readonly List<string> files = new List<string>();

        private string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pecstorage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            files.Add(dir);
            return dir;
        }

        public void Dispose()
        {
            foreach (string path in files)
            {
                // TempDir adds only folders; the File.Delete branch covers any plain file put in
                // the list.
                if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
            }
        }

        private static POSDeviceDTO Device(ProtocolType protocol, int port) => new POSDeviceDTO
        {
            Id = Guid.NewGuid().ToString(),
            Protocol = protocol,
            Properties = new TCPConnectPropertiesPOS { Host = "127.0.0.1", Port = (uint)port, MerchantId = "1" }
        };

        [Fact]
        public void StorageReplacesAnOldFileWithTheCurrentSchema()
        {
            string dir = TempDir();
            // Pooling=False makes disposing the connection release the file before DataStorage
            // opens it below.
            using (var conn = new SQLiteConnection($"Data Source={Path.Combine(dir, "response.db")};Version=3;Pooling=False;"))
            {
                conn.Open();
                // A Responses table with no DbInfo schema record, which is the old layout the
                // storage has to replace.
                new SQLiteCommand("CREATE TABLE Responses (Id_Request TEXT, Response TEXT);", conn).ExecuteNonQuery();
            }

            // Creating and disposing the storage is enough: the old file is moved aside as one
            // response_*.bak, and a fresh response.db is built.
            new POSServer.DataStorage.DataStorage(dir).Dispose();

            Assert.Single(Directory.GetFiles(dir, "response_*.bak"));
            using (var conn = new SQLiteConnection($"Data Source={Path.Combine(dir, "response.db")};Version=3;Pooling=False;"))
            {
                conn.Open();
                // The new file records SchemaVersion "2" as text in DbInfo and holds both
                // Responses and Batch; SQLite returns COUNT(*) as a long, hence 2L.
                Assert.Equal("2", new SQLiteCommand("SELECT Value FROM DbInfo WHERE Key='SchemaVersion';", conn).ExecuteScalar());
                Assert.Equal(2L, new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('Responses','Batch');", conn).ExecuteScalar());
            }
        }

        [Fact]
        public void StorageReturnsTheLastAnsweredRequestOfADevice()
        {
            using var storage = new POSServer.DataStorage.DataStorage(TempDir());
            string device = Guid.NewGuid().ToString();

            // With nothing stored the lookup fails with ResponseNotFound instead of returning an
            // empty success.
            var none = storage.GetLastResult(device);
            Assert.False(none.Success);
            Assert.Equal((int)TerminalStatuses.ResponseNotFound, none.GetData<ErrorResponse>().code);

            // With a null id AddRequest makes up its own id and returns it for the calls that
            // follow.
            string first = storage.AddRequest(device, null, "{\"amount\":100}");
            storage.AddResponse(device, first, Result.Ok(new BaseResponseDTO { success = true, result = new ResponseDTO { amount = 100, txn_type = 1 } }));
            storage.AddRequest(device, "second", "{\"amount\":250}");
            storage.AddResponse(device, "second", Result.Ok(new BaseResponseDTO { success = true, result = new ResponseDTO { amount = 250, txn_type = 2 } }));
            // The newest request has no response, so it does not count as the last result.
            storage.AddRequest(device, "unanswered", "{\"amount\":300}");
            // A failed response of another device must not show up in this device's lookup.
            storage.AddRequest("other", "other", "{}");
            storage.AddResponse("other", "other", Result.Fail(new ErrorResponse { code = 9024 }));

            var last = storage.GetLastResult(device);
            Assert.True(last.Success);
            var data = last.GetData<BaseResponseDTO>();
            // The last answered request is "second", and its stored response carries that request
            // id in id.
            Assert.Equal("second", data.id);
            Assert.Equal(250u, data.result.amount);
            Assert.Equal(250u, storage.GetTransaction(device, "second").amount);
            Assert.Equal(100u, storage.GetTransaction(device, first).amount);
            // A failed result is stored too and comes back as its device's last result, with the
            // ErrorResponse code kept.
            Assert.Equal(9024, storage.GetLastResult("other").GetData<ErrorResponse>().code);
        }

        [Fact]
        public async Task SmartOnePurchasePollsCheckAndReturnsTheAmountSent()
        {
            // A free port for an HttpListener that plays the payment peer; one background task
            // takes its requests one at a time.
            int port = ServerHost.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var routes = new List<string>();
            var payments = new Dictionary<string, JObject>();
            var peer = Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // Once listener.Stop runs in finally, GetContext throws, which ends the loop
                    // and the task.
                    try { context = listener.GetContext(); } catch { return; }
                    string path = context.Request.Url.AbsolutePath;
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // An empty body becomes an empty object, so the payId lookups below read null
                    // instead of failing to parse.
                    var request = body.Length > 0 ? JObject.Parse(body) : new JObject();
                    // Every path is recorded in order, and the count also decides the replies to
                    // /check below.
                    routes.Add(path);
                    object reply = null;
                    if (path == "/purchase")
                    {
                        // Stored by payId so /check can echo the purchase's amount and merchant
                        // back.
                        payments[(string)request["payId"]] = request;
                        reply = new { status = "Success", message = "started" };
                    }
                    else if (path == "/check" && payments.TryGetValue((string)request["payId"], out var payment))
                    {
                        // In progress (Success without data) on the first poll, the result on the next.
                        reply = routes.Count == 2 ? new { status = "Success", message = "in progress" } : (object)new
                        {
                            // routes.Count is 2 on the first /check, right after /purchase, so it
                            // answers in progress; on the third request it returns data, with rrn
                            // 000000000003 from the count padded to 12 digits.
                            status = "Success",
                            data = new { status = "APPROVED", operationType = "Purchase", amount = payment["amount"], merchantId = payment["merchantId"], rrn = routes.Count.ToString("D12") }
                        };
                    }
                    // An unknown path or payId leaves reply null: status 404 with the JSON text
                    // null as body.
                    context.Response.StatusCode = reply == null ? 404 : 200;
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });

            try
            {
                // The device port points at the listener; Purchase returns only once a /check
                // answer carries data.
                var result = new SmartOnePayment(Device(ProtocolType.SmartOne_PEC, port))
                    .Purchase(new PerformPurchaseDTO { id = Guid.NewGuid().ToString(), amount = 1250, merchant_id = "7" });

                Assert.True(result.success);
                Assert.Equal(TerminalStatuses.Success, result.terminalStatus);
                Assert.Equal(1250u, result.result.amount);
                Assert.Equal("7", result.result.merchant_id);
                Assert.Equal(1, result.result.txn_type);
                // One purchase and two checks: the client polled again after the in-progress
                // answer and stopped at the result.
                Assert.Equal(new[] { "/purchase", "/check", "/check" }, routes);
            }
            finally
            {
                // Stopping the listener makes GetContext throw, so awaiting peer waits for its
                // loop to end.
                listener.Stop();
                await peer;
            }
        }
    }
}
