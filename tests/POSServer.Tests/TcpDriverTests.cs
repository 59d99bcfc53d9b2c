/*
 * Tests three TCP terminal drivers against in-process loopback peers that decode each wire format
 * and build replies from the request. Peer accepts connections and hands each stream to a protocol
 * handler on its own task. The handler records what it received into a list the test locks and
 * inspects after the driver call returns. SSI JSON uses a 5-byte header, a JSON body and an XOR
 * checksum. KKM 2.0 uses length-prefixed frames of CP1251 fields separated by 0x1C after a DC4/ACK
 * handshake. PrivatJSON uses NUL-terminated JSON. One KKM test hands the driver an
 * already-connected socket through SocketDeviceClients instead of a host and port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using POSServer.POSTerminals;
using POSServer.POSTerminals.KKM;
using Xunit;
using ProtocolType = CommonClasses.ProtocolType;

namespace POSServer.Tests
{
    /// <summary>
    /// The TCP terminal drivers (SSI JSON, KKM 2.0, PrivatJSON) against loopback peers that speak
    /// each wire format and answer from what they receive.
    /// </summary>
    public class TcpDriverTests
    {
        /// <summary>
        /// One shared temporary directory for driver logs; CreateDirectory does nothing if it
        /// already exists.
        /// </summary>
        private static readonly string LogsPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "posserver-tests")).FullName;
        private static readonly Encoding Cp1251;

        /// <summary>
        /// Code page 1251 is not available in .NET Core until the code-pages provider is
        /// registered, so GetEncoding(1251) would throw without the line before it.
        /// </summary>
        static TcpDriverTests()
        {
            // As Program.Initialize does at start.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Cp1251 = Encoding.GetEncoding(1251);
        }

        private static POSDeviceDTO Device(ProtocolType protocol, int port) => new POSDeviceDTO
        {
            Id = "term-1",
            Protocol = protocol,
            Model = DeviceModel.PAX_A930,
            Properties = new TCPConnectPropertiesPOS { Host = "127.0.0.1", Port = (uint)port, MerchantId = "1" }
        };

        /// <summary>
        /// Accepts any number of connections and runs serve on each one in its own task.
        /// </summary>
        private sealed class Peer : IDisposable
        {
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

            public Peer(Action<NetworkStream> serve)
            {
                listener.Start();
                // The accept loop ends when AcceptTcpClientAsync throws, which happens once
                // Dispose stops the listener.
                Task.Run(async () =>
                {
                    while (true)
                    {
                        TcpClient client;
                        try { client = await listener.AcceptTcpClientAsync(); }
                        catch (Exception) { return; }
                        // Each connection is served without being awaited, so a handler that loops
                        // forever never blocks later accepts.
                        _ = Task.Run(() => Serve(client, serve));
                    }
                });
            }

            /// <summary>
            /// The client is disposed after the handler returns. Stream errors caused by the driver
            /// closing its side are swallowed, so the handlers can loop without their own end
            /// checks.
            /// </summary>
            public static void Serve(TcpClient client, Action<NetworkStream> serve)
            {
                using (client)
                {
                    try { serve(client.GetStream()); }
                    catch (EndOfStreamException) { }
                    catch (IOException) { }
                }
            }

            /// <summary>
            /// Stopping the listener ends the accept loop; connections already being served run
            /// until their peer closes.
            /// </summary>
            public void Dispose() => listener.Stop();
        }

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            // ReadExactly throws EndOfStreamException if the stream ends first, which Serve treats
            // as the driver hanging up.
            stream.ReadExactly(buffer);
            return buffer;
        }

        /// <summary>
        /// XOR of all bytes starting from 0. For example, bytes 0x7B, 0x7D give 0x7B ^ 0x7D = 0x06.
        /// </summary>
        private static byte Lrc(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (x, b) => (byte)(x ^ b));

        #region SSI JSON

        /// <summary>
        /// SSI terminal: 02 66 01, big-endian length, JSON, LRC. Records each request with whether
        /// its frame was well formed; answers a purchase with the amount it was sent.
        /// </summary>
        private static Action<NetworkStream> SsiTerminal(List<(bool wellFormed, JObject request)> received, bool badLrc = false)
        {
            // Captured once per SsiTerminal call, so the amount from a Purchase is still there for
            // a GetLastResult that arrives on a later connection to the same Peer.
            string amount = null;
            return stream =>
            {
                while (true)
                {
                    byte[] header = Read(stream, 5);
                    // Bytes 3 and 4 hold the big-endian body length; 0x01, 0x2C gives 256 + 44 =
                    // 300.
                    int length = header[3] << 8 | header[4];
                    // One extra byte is read for the trailing LRC after the JSON.
                    byte[] body = Read(stream, length + 1);
                    var request = JObject.Parse(Encoding.UTF8.GetString(body, 0, length));
                    // The request is recorded even if malformed, so the test can assert on the
                    // flag instead of the handler failing.
                    bool wellFormed = header.Take(3).SequenceEqual(new byte[] { 0x02, 0x66, 0x01 }) && Lrc(body.Take(length)) == body[length];
                    lock (received) received.Add((wellFormed, request));

                    object reply;
                    switch ((string)request["method"])
                    {
                        case "Purchase":
                            amount = (string)request["params"]["transAmount"];
                            reply = new { error = false };
                            break;
                        case "GetStatus":
                            reply = new { error = false, status = "S00" };
                            break;
                        case "GetLastResult":
                            reply = new { error = false, @params = new { pan = "4111********1111", transAmount = amount, rrn = "000000000101", authCode = "A1B2", responseCode = "00", originalTrnName = "Purchase" } };
                            break;
                        default:
                            reply = new { error = false, @params = new { terminalId = "T0000001", terminalModel = "X990" } };
                            break;
                    }
                    byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                    var frame = new List<byte> { 0x02, 0x66, 0x01, (byte)(json.Length >> 8), (byte)json.Length };
                    frame.AddRange(json);
                    // XOR with 0xFF makes the checksum always differ from the correct one, so a
                    // driver that verifies it must reject the reply.
                    frame.Add((byte)(Lrc(json) ^ (badLrc ? 0xFF : 0)));
                    stream.Write(frame.ToArray());
                }
            };
        }

        [Fact]
        public void SsiJsonPurchasePollsStatusAndReturnsTheTerminalsAmount()
        {
            var received = new List<(bool wellFormed, JObject request)>();
            using var peer = new Peer(SsiTerminal(received));
            var driver = new POSServer.POSTerminals.SSI.JSON(Device(ProtocolType.SSIJson, peer.Port), LogsPath);

            // The driver is expected to send Purchase, then poll GetStatus, then fetch
            // GetLastResult, whose amount and rrn fill the response.
            BaseResponseDTO response = driver.Purchase(new PerformPurchaseDTO { id = "p-1", amount = 1250, merchant_id = "1", step = 2 });

            Assert.True(response.success, response.error);
            Assert.Equal(1250u, response.result.amount);
            Assert.Equal("000000000101", response.result.rrn);
            Assert.Equal((byte)1, response.result.txn_type);
            lock (received)
            {
                Assert.All(received, r => Assert.True(r.wellFormed));
                Assert.Equal(new[] { "Purchase", "GetStatus", "GetLastResult" }, received.Select(r => (string)r.request["method"]));
                // The step given in the purchase request must reach the terminal unchanged.
                Assert.Equal("2", (string)received[0].request["step"]);
                Assert.Equal("1250", (string)received[0].request["params"]["transAmount"]);
            }
        }

        [Fact]
        public void SsiJsonRejectsAReplyWithABadLrc()
        {
            var received = new List<(bool wellFormed, JObject request)>();
            using var peer = new Peer(SsiTerminal(received, badLrc: true));
            var driver = new POSServer.POSTerminals.SSI.JSON(Device(ProtocolType.SSIJson, peer.Port), LogsPath);

            // GetTerminalInfo sends one request whose reply fails the LRC check; the driver must
            // map it to CommandExecutionError.
            Result result = driver.GetTerminalInfo();

            Assert.False(result.Success);
            Assert.Equal(TerminalStatuses.CommandExecutionError.Code(), result.ToBaseResponseDTO().code);
            // Exactly one request means the driver did not resend after the bad checksum.
            Assert.Single(received);
        }

        #endregion

        #region KKM 2.0

        /// <summary>
        /// Frame layout: 2-byte big-endian length, type byte, then CP1251 fields joined by 0x1C.
        /// WriteFrame(s, 0x06) writes 00 01 06.
        /// </summary>
        private static void WriteFrame(Stream stream, byte type, params string[] fields)
        {
            var payload = new List<byte> { type };
            payload.AddRange(Cp1251.GetBytes(string.Join("\x1C", fields)));
            // The length counts the type byte as well as the fields.
            stream.Write(new[] { (byte)(payload.Count >> 8), (byte)payload.Count }.Concat(payload).ToArray());
        }

        /// <summary>
        /// Reads the 2-byte length, then exactly that many bytes, so the result starts with the
        /// type byte.
        /// </summary>
        private static byte[] ReadFrame(Stream stream)
        {
            byte[] length = Read(stream, 2);
            return Read(stream, length[0] << 8 | length[1]);
        }

        /// <summary>
        /// KKM terminal: takes DC4, opens session 000042, takes the command frame and answers it.
        /// An amount above 1000.00 is declined with host code 116 (not sufficient funds).
        /// </summary>
        private static Action<NetworkStream> KkmTerminal(List<byte[]> commands)
        {
            return stream =>
            {
                // Handshake order the driver must follow: it sends DC4, the terminal sends ACK and
                // a session frame, and the driver ACKs before sending its command.
                byte[] dc4 = ReadFrame(stream);
                WriteFrame(stream, 0x06);
                WriteFrame(stream, 0x02, "00=000042", "03=?");
                byte[] ack = ReadFrame(stream);
                byte[] command = ReadFrame(stream);
                // Frames are stored in arrival order: DC4, ACK, command.
                lock (commands) commands.AddRange(new[] { dc4, ack, command });

                // The command frame's type byte is skipped; a trailing 0x1C leaves an empty entry,
                // which is dropped. The text "05=1250" becomes key 05 and value 1250.
                var fields = Cp1251.GetString(command, 1, command.Length - 1).Split('\x1C')
                    .Where(f => f.Length > 0).ToDictionary(f => f.Split('=')[0], f => f.Substring(f.IndexOf('=') + 1));
                WriteFrame(stream, 0x06);
                // Session 00 is echoed and amount 05 is returned; code 06 is 116 above 100000
                // minor units, otherwise 000.
                WriteFrame(stream, 0x02, "00=" + fields["00"], "06=" + (uint.Parse(fields["05"]) > 100000 ? "116" : "000"),
                    "05=" + fields["05"], "04=Картка Світ", "58=000000000777", "44=1111");
            };
        }

        [Fact]
        public void Kkm20PurchaseOverTcpSendsFieldsInCp1251AndReadsTheResult()
        {
            var commands = new List<byte[]>();
            using var peer = new Peer(KkmTerminal(commands));
            var driver = new KKM20(Device(ProtocolType.KKM_2_0, peer.Port), LogsPath);

            BaseResponseDTO response = driver.Purchase(new PerformPurchaseDTO { amount = 1250, merchant_id = "Каса7" });

            Assert.True(response.success, response.error);
            Assert.Equal("Картка Світ", response.result.payment_system);
            Assert.Equal("000000000777", response.result.rrn);
            Assert.Equal("************1111", response.result.card_mask);
            Assert.Equal("1250", response.result.AdditionalProperties["05"]);
            lock (commands)
            {
                Assert.Equal(new byte[] { 0x14 }, commands[0]);
                Assert.Equal(new byte[] { 0x06 }, commands[1]);
                byte[] command = commands[2];
                Assert.Equal(0x02, command[0]);
                Assert.Equal(0x1C, command[^1]);
                // Expected fields in order: session, type S, two fixed identification fields,
                // amount in minor units and the merchant id in CP1251, each followed by 0x1C.
                Assert.Equal("00=000042\x1C" + "03=S\x1C" + "62=2.0.1\x1C" + "63=AlroRia 2024\x1C" + "05=1250\x1C" + "51=Каса7\x1C",
                    Cp1251.GetString(command, 1, command.Length - 1));
            }
        }

        [Fact]
        public void Kkm20OverADialledInSocketReportsAHostDeclineAndKeepsTheSocket()
        {
            var commands = new List<byte[]>();
            // Builds a connected socket pair on loopback: terminal plays the terminal, and
            // dialledIn is the server end, as if the terminal had dialled in.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            using var terminal = new TcpClient();
            terminal.Connect(IPAddress.Loopback, ((IPEndPoint)server.LocalEndpoint).Port);
            using TcpClient dialledIn = server.AcceptTcpClient();
            // Only one connection is needed, so the listener is stopped once it is accepted.
            server.Stop();
            Task serving = Task.Run(() => KkmTerminal(commands)(terminal.GetStream()));

            var clients = new SocketDeviceClients();
            clients.Add(new SocketDeviceClients.SocketDevice { ProtocolType = ProtocolType.KKM_2_0, IP = "127.0.0.1", Client = dialledIn });
            // The device's port is only a placeholder here: the exchange goes over the dialledIn
            // socket registered in clients, since nothing in this test listens on port 1.
            var driver = new KKM20(Device(ProtocolType.KKM_2_0, 1), clients, LogsPath);

            // 150000 is above 100000, so the terminal answers 116, which the driver maps to
            // InsufficientFundsOnAccount.
            BaseResponseDTO response = driver.Purchase(new PerformPurchaseDTO { amount = 150000, merchant_id = "7" });

            Assert.False(response.success);
            Assert.Equal(TerminalStatuses.InsufficientFundsOnAccount.Code(), response.code);
            Assert.Equal("150000", response.result.AdditionalProperties["05"]);
            // The handler returns only after the driver has sent DC4, ACK and the command, so
            // waiting for it checks that the full exchange ran.
            Assert.True(serving.Wait(5000));
            // After the purchase, the dialled-in socket must still be open for later use.
            Assert.True(dialledIn.Connected);
        }

        #endregion

        #region PrivatJSON

        /// <summary>
        /// PrivatJSON terminal: NUL-terminated JSON requests (empty ones skipped); each reply is
        /// sent in two parts and ends with one NUL. A purchase is answered with the amount sent.
        /// </summary>
        private static Action<NetworkStream> PrivatTerminal(List<JObject> received)
        {
            return stream =>
            {
                // Bytes build up until a NUL. Consecutive NULs produce empty messages, which are
                // skipped rather than parsed.
                var message = new List<byte>();
                while (true)
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                        return;
                    if (b != 0)
                    {
                        message.Add((byte)b);
                        continue;
                    }
                    if (message.Count == 0)
                        continue;

                    var request = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                    message.Clear();
                    lock (received) received.Add(request);
                    var @params = new Dictionary<string, string> { { "responseCode", "0" } };
                    if ((string)request["method"] == "Purchase")
                    {
                        @params["amount"] = (string)request["params"]["amount"];
                        @params["rrn"] = "000000000555";
                        @params["approvalCode"] = "A1";
                    }
                    // One NUL ends the reply. The amount comes back as the request's string, and
                    // responseCode 0 is sent with every reply.
                    byte[] reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { method = request["method"], step = 0, @params, error = false, errorDescription = "" }) + "\0");
                    // The reply goes out in two halves 200 ms apart, e.g. 101 bytes as 50 then 51,
                    // so the driver must read until the NUL rather than take one read.
                    stream.Write(reply, 0, reply.Length / 2);
                    Thread.Sleep(200);
                    stream.Write(reply, reply.Length / 2, reply.Length - reply.Length / 2);
                }
            };
        }

        [Fact]
        public void PrivatJsonPurchaseAndPingReadNulTerminatedReplies()
        {
            var received = new List<JObject>();
            using var peer = new Peer(PrivatTerminal(received));
            var driver = new PrivatJSON(Device(ProtocolType.PrivatJSON, peer.Port), LogsPath);

            // Purchase and Ping run through the same driver instance, so a second exchange must
            // work after the first.
            BaseResponseDTO response = driver.Purchase(new PerformPurchaseDTO { amount = 1250, merchant_id = "1" });
            Result ping = driver.Ping();

            Assert.True(response.success, response.error);
            Assert.Equal(1250u, response.result.amount);
            Assert.Equal("000000000555", response.result.rrn);
            Assert.True(ping.Success, ping.ToBaseResponseDTO().error);
            lock (received)
            {
                Assert.Equal(new[] { "Purchase", "PingDevice" }, received.Select(r => (string)r["method"]));
                // The device's MerchantId is expected in the request as params.merchantId.
                Assert.Equal("1", (string)received[0]["params"]["merchantId"]);
            }
        }

        #endregion
    }
}
