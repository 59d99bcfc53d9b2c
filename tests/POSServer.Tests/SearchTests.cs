/*
 * Calls ServiceCommand directly, without HTTP, for terminal search, search cancellation, IP update
 * by MAC and the setup map. The search tests open loopback listeners on ports the system picks and
 * build each request with Loopback. The IP update test swaps PATH and Program.POSDevicesConfig for
 * its run and restores both in finally, because both are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using TcpClient = System.Net.Sockets.TcpClient;
using TcpListener = System.Net.Sockets.TcpListener;
using System.Threading.Tasks;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Search.POS;
using CommonClasses.Devices.Transport;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Newtonsoft.Json.Linq;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// Device search, IP update by MAC and the setup map; every address searched is this machine's loopback.
    /// </summary>
    public class SearchTests
    {
        /// <summary>
        /// A PrivatJSON scan over TCP of one host and port on loopback.
        /// </summary>
        private static POSScanRequest Loopback(string scanId, int port) => new POSScanRequest
        {
            ScanId = scanId, ConnectType = TransportTypes.tcp, Host = "127.0.0.1", Port = (uint)port, ProtocolType = ProtocolType.PrivatJSON
        };

        [Fact]
        public void SearchOnLoopbackFindsOpenPort()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                Result result = ServiceCommand.SearchTerminals(Loopback("find", port));

                Assert.True(result.Success);
                var response = result.GetData<POSScanResponse>();
                Assert.Equal("find", response.ScanId);
                var found = Assert.Single(response.NetworkDevices);
                Assert.Equal("127.0.0.1", found.Address);
                // Ports holds only the probed port that answered.
                Assert.Equal(new[] { port }, found.Ports);
                var terminal = Assert.Single(response.POSTerminals).Device;
                Assert.Equal(ProtocolType.PrivatJSON, terminal.Protocol);
                // The found terminal is offered with the scanned protocol and with TCP properties
                // for the same host and port.
                var tcp = Assert.IsType<TCPConnectPropertiesPOS>(terminal.Properties);
                Assert.Equal(("127.0.0.1", (uint)port), (tcp.Host, tcp.Port));
            }
            finally
            {
                listener.Stop();
            }

            // The port closed: the host answers, but is no terminal.
            Assert.Empty(ServiceCommand.SearchTerminals(Loopback("closed", port)).GetData<POSScanResponse>().NetworkDevices);
        }

        [Fact]
        public async Task CancelStopsRunningSearch()
        {
            // A listener whose accept queue is full drops new connects, so the port probe waits its whole timeout.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // A backlog of 0 keeps the accept queue as short as possible.
            listener.Start(0);
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var queued = new List<TcpClient>();
            try
            {
                while (true)
                {
                    var client = new TcpClient();
                    queued.Add(client);
                    Task connect = client.ConnectAsync(IPAddress.Loopback, port);
                    // Clients are added until one connect does not finish within 200 ms, which
                    // means the queue is full and a probe of this port will hang.
                    if (await Task.WhenAny(connect, Task.Delay(200)) != connect)
                        break;
                }

                var watch = Stopwatch.StartNew();
                // The token is registered under the name "cancel", which is the name Cancel later
                // looks up.
                using (var cts = CommonClasses.TaskProcessManager.TaskProcessManager.Register("cancel", default))
                {
                    Task<Result> search = Task.Run(() => ServiceCommand.SearchTerminals(Loopback("cancel", port), cts.Token));
                    await Task.Delay(50);
                    // After 50 ms the search is still waiting on the port.
                    Assert.False(search.IsCompleted);
                    Assert.True(CommonClasses.TaskProcessManager.TaskProcessManager.Cancel("cancel"));

                    Result result = await search;
                    Assert.False(result.Success);
                    Assert.Equal(TerminalStatuses.CanceledSearchTerminal.Code(), result.GetData<ErrorResponse>().code);
                }
                // The search must stop within 1 second of the cancel.
                Assert.True(watch.ElapsedMilliseconds < 1000, watch.ElapsedMilliseconds + " ms");
            }
            finally
            {
                // Every queued client is disposed, including the last one whose connect never
                // finished.
                queued.ForEach(c => c.Dispose());
                listener.Stop();
            }
        }

        [Fact]
        public void UpdateDeviceIPFindsNewAddressByMacInNeighbourTable()
        {
            // `ip neigh show` as Linux prints it; the device's MAC now answers at 127.0.0.1.
            string bin = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(bin, "ip"), "#!/bin/sh\necho '192.0.2.1 dev eth0 lladdr 02:fc:00:00:00:05 router STALE'\n" +
                "echo '127.0.0.1 dev lo lladdr 02:fc:00:00:00:07 REACHABLE'\necho 'fd00::1 dev eth0 FAILED'\n");
            // The script must be executable to be found on PATH, and the ":" separator used below
            // is the Unix one.
            File.SetUnixFileMode(Path.Combine(bin, "ip"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            string path = Environment.GetEnvironmentVariable("PATH");
            POSDevicesConfig config = Program.POSDevicesConfig;
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                // The config lives in the temp directory, so the saved file belongs to this test.
                Program.POSDevicesConfig = new POSDevicesConfig(Path.Combine(bin, "pos_devices.json"));
                var device = new POSDeviceDTO
                {
                    Id = "moved", Protocol = ProtocolType.PrivatJSON,
                    Properties = new TCPConnectPropertiesPOS { Host = "127.0.0.2", MAC = "02:FC:00:00:00:07", MerchantId = "1" }
                };
                // The device is registered before the update, so the update can rewrite and save
                // it.
                Program.POSDevicesConfig.RegisterDevice(device);

                Result result = ServiceCommand.UpdateDeviceIP(device);

                Assert.True(result.Success);
                // The table gives the MAC in lower case while the device holds it in upper case,
                // and the match still succeeds.
                Assert.Equal("127.0.0.1", ((TCPConnectPropertiesPOS)result.GetData<POSDeviceDTO>().Properties).Host);
                Assert.Contains("\"127.0.0.1\"", File.ReadAllText(Program.POSDevicesConfig.ConfigFile));

                ((TCPConnectPropertiesPOS)device.Properties).MAC = "02-FC-00-00-00-99";
                // A MAC written with dashes that is not in the table gives DeviceNotFound.
                Assert.Equal(TerminalStatuses.DeviceNotFound.Code(), ServiceCommand.UpdateDeviceIP(device).GetData<ErrorResponse>().code);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Program.POSDevicesConfig = config;
            }
        }

        [Fact]
        public void SetupMapListsBanksModelsAndProtocols()
        {
            JObject map = JObject.Parse(ServiceCommand.GetSetupMap(true));

            JToken bank = map["bank_devices"].Single(b => (string)b["value"] == "oschadbank");
            Assert.Equal("Ощадбанк", (string)bank["description"]);
            JToken model = bank["mapping_devices_info"].Single(m => (string)m["value"] == "Ingenico_All");
            JToken protocol = Assert.Single(model["protocols"]);
            // The single protocol for Ingenico_All comes with its default TCP port.
            Assert.Equal(("IngenicoBPOS", 2100), ((string)protocol["value"], (int)protocol["tcp_port"]));
            // The order of NEWLAND_N950's protocols is part of the assertion.
            Assert.Equal(new[] { "PrivatJSON", "SSIJson" }, map["bank_devices"].Single(b => (string)b["value"] == "privatbank")
                ["mapping_devices_info"].Single(m => (string)m["value"] == "NEWLAND_N950")["protocols"].Select(p => (string)p["value"]));
        }
    }
}
