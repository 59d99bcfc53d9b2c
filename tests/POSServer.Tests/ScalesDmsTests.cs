/*
 * Tests the scale and DMS routes over HTTP and one WebSocket, each against its own ServerHost,
 * with CasApScale and MettlerToledoTigerEScale objects answering on the ports the devices are
 * registered with. ScaleJson writes the registration body by hand, Register posts it and returns
 * the new id, and Get checks the status before it parses the reply. Saved configuration is checked
 * by starting a second ServerHost on the files the first one wrote. The DMS tests register, list
 * and delete POS devices and scales through one set of routes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Stubs.Terminals;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// The scales (CAS AP and Mettler Toledo Tiger E behind pseudo-terminal stand-ins) and the DMS routes,
    /// as a cash register calls them.
    /// </summary>
    public class ScalesDmsTests
    {
        /// <summary>
        /// Builds the body as raw text, where the doubled braces are literal braces.
        /// ScaleJson("cas", "cas_ap", 7) gives
        /// {"name":"cas","model":"cas","protocol":"cas_ap","properties":{"mode":"rs232","port":7,"baudrate":9600}},
        /// and a category adds "device_category" as the first key.
        /// </summary>
        private static string ScaleJson(string model, string protocol, uint port, string category = null) =>
            $"{{{(category == null ? "" : $"\"device_category\":\"{category}\",")}\"name\":\"{model}\",\"model\":\"{model}\",\"protocol\":\"{protocol}\",\"properties\":{{\"mode\":\"rs232\",\"port\":{port},\"baudrate\":9600}}}}";

        private static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        private static async Task<JToken> Get(ServerHost server, string path, HttpStatusCode status = HttpStatusCode.OK)
        {
            var response = await server.Http.GetAsync(path);
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(status == response.StatusCode, $"{response.StatusCode}: {body}");
            // Parsed as a JToken because some routes answer with an array and others with an
            // object.
            return JToken.Parse(body);
        }

        private static async Task<string> Register(ServerHost server, string json)
        {
            var response = await server.Http.PostAsync("/api/scales/devices/register", Json(json));
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, body);
            return (string)JObject.Parse(body)["id"];
        }

        [Fact]
        public async Task ScalesAreRegisteredListedDeletedAndSavedForTheNextStart()
        {
            string devicesFile, scalesFile, mtId;
            using (var server = new ServerHost())
            {
                string casId = await Register(server, ScaleJson("cas", "cas_ap", 7));
                mtId = await Register(server, ScaleJson("mettler_toledo", "mtte", 8));
                var list = (JArray)await Get(server, "/api/scales/devices");
                // The list keeps the order of registration.
                Assert.Equal(new[] { casId, mtId }, list.Select(d => (string)d["id"]));
                Assert.Equal("mtte", (string)list[1]["protocol"]);
                Assert.Equal(8, (int)list[1]["properties"]["port"]);

                Assert.True((await server.Http.DeleteAsync($"/api/scales/devices/{casId}")).IsSuccessStatusCode);
                // Deleting the same id a second time answers 503.
                Assert.Equal(HttpStatusCode.ServiceUnavailable, (await server.Http.DeleteAsync($"/api/scales/devices/{casId}")).StatusCode);
                var saved = await server.Http.PostAsync("/api/scales/saveconfig", null);
                Assert.True((bool)JObject.Parse(await saved.Content.ReadAsStringAsync())["Success"]);
                // The file paths are taken before the host is disposed, so the second host can be
                // started on them.
                devicesFile = server.DevicesFile;
                scalesFile = server.ScalesFile;
            }
            using (var restarted = new ServerHost(devicesFile, scalesFile))
            {
                var list = (JArray)await Get(restarted, "/api/scales/devices");
                // Only the Mettler Toledo scale remains after the restart, so the deletion was
                // saved too.
                Assert.Equal(mtId, (string)list.Single()["id"]);
                Assert.Equal("mettler_toledo", (string)list.Single()["model"]);
            }
        }

        [Fact]
        public async Task SetupMapGivesEachModelItsProtocols()
        {
            using var server = new ServerHost();
            var map = (JArray)await Get(server, "/api/scales/setup_map");
            string[] Protocols(string model) => map.Single(m => (string)m["value"] == model)["protocols"].Select(p => (string)p["value"]).ToArray();
            Assert.Equal(new[] { "cas_ap" }, Protocols("cas"));
            Assert.Equal(new[] { "mtte" }, Protocols("mettler_toledo"));
            // A model can list several protocols, and dniproves takes both.
            Assert.Equal(new[] { "cas_ap", "mtte" }, Protocols("dniproves"));
        }

        [Fact]
        public async Task SearchFindsTheScaleThatAnswersOnThePort()
        {
            using var server = new ServerHost();
            using var scale = new CasApScale { Weight = 100, Price = 500 };
            // The protocol is sent in upper case, and the answer gives it in lower case.
            var found = await Get(server, $"/api/scales/devices/CAS/rs232/search?ProcessId=s1&Protocol=CAS_AP&Port={scale.Port}&Baudrate=9600");
            var device = found["Data"]["scale_devices"].Single();
            Assert.Equal("cas_ap", (string)device["protocol"]);
            Assert.Equal(scale.Port, (uint)device["properties"]["port"]);
            // Nothing answers on a port without a scale; the id is free again after the first search.
            found = await Get(server, $"/api/scales/devices/CAS/rs232/search?ProcessId=s1&Protocol=CAS_AP&Port={scale.Port + 1000}");
            // Nothing is found on a port 1000 above the scale's port.
            Assert.Empty(found["Data"]["scale_devices"]);
        }

        [Fact]
        public async Task GetWeightReadsEachScaleByItsOwnProtocol()
        {
            using var server = new ServerHost();
            using var cas = new CasApScale { Weight = 1234, Price = 1250 };
            using var mt = new MettlerToledoTigerEScale { Weight = 500, Price = 2550 };
            string casId = await Register(server, ScaleJson("cas", "cas_ap", cas.Port));
            string mtId = await Register(server, ScaleJson("mettler_toledo", "mtte", mt.Port));

            var weighing = await Get(server, $"/api/scales/{casId}/get_weight");
            Assert.True((bool)weighing["Success"]);
            Assert.Equal(1234, (int)weighing["Result"]["Weight"]);
            Assert.Equal(1250, (int)weighing["Result"]["Price"]);

            cas.Weight = -250;
            // A negative weight comes back with its sign.
            Assert.Equal(-250, (int)(await Get(server, $"/api/scales/{casId}/get_weight"))["Result"]["Weight"]);

            weighing = await Get(server, $"/api/scales/{mtId}/get_weight");
            Assert.Equal(500, (int)weighing["Result"]["Weight"]);
            Assert.Equal(2550, (int)weighing["Result"]["Price"]);
            // Amount is weight times price over 1000: 500 × 2550 / 1000 = 1275.
            Assert.Equal(1275, (int)weighing["Result"]["Amount"]);
        }

        [Fact]
        public async Task GetWeightSocketSendsTheClientsPriceToTheScale()
        {
            using var server = new ServerHost();
            using var mt = new MettlerToledoTigerEScale { Weight = 1234 };
            string id = await Register(server, ScaleJson("mettler_toledo", "mtte", mt.Port));

            using var socket = new ClientWebSocket();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await socket.ConnectAsync(new Uri(server.Url.Replace("http", "ws") + $"/api/scales/{id}/get_weight"), timeout.Token);
            // The client sends the price as a JSON text message once it is connected.
            await socket.SendAsync(Encoding.UTF8.GetBytes("{\"Price\":2550}"), WebSocketMessageType.Text, true, timeout.Token);
            var buffer = new byte[4096];
            JToken weighing;
            do
            {
                var frame = await socket.ReceiveAsync(buffer, timeout.Token);
                weighing = JToken.Parse(Encoding.UTF8.GetString(buffer, 0, frame.Count));
            }
            while ((int?)weighing["Result"]?["Price"] != 2550);
            Assert.Equal(1234, (int)weighing["Result"]["Weight"]);
            // 1234 × 2550 / 1000 = 3146.7, reported rounded as 3147.
            Assert.Equal(3147, (int)weighing["Result"]["Amount"]);
            // The scale object itself now holds the price, so the price reached the device and was
            // not only echoed back.
            Assert.Equal(2550u, mt.Price);
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }

        [Fact]
        public async Task GetWeightOfAnUnknownScaleAnswersDeviceIdNotFound()
        {
            using var server = new ServerHost();
            var error = await Get(server, "/api/scales/no-such-scale/get_weight", HttpStatusCode.ServiceUnavailable);
            Assert.False((bool)error["success"]);
            Assert.Equal(9002, (int)error["code"]);
            // The error text includes the requested path.
            Assert.Contains("/api/scales/no-such-scale/get_weight", (string)error["error"]);
        }

        [Fact]
        public async Task DmsRedirectsAndDescribesTheApplication()
        {
            using var server = new ServerHost();
            // Automatic redirects are off so the 302 and its Location header can be seen.
            using var noRedirect = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(server.Url) };
            var redirect = await noRedirect.GetAsync("/api/dms");
            Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
            Assert.Equal("/swagger", redirect.Headers.Location.ToString());

            var info = (JObject)await Get(server, "/api/dms/info");
            Assert.NotEmpty(info.Properties());
            Assert.Contains("POSServer", info.ToString());
            Assert.Contains("--service", await server.Http.GetStringAsync("/api/dms/launch_parameters"));
        }

        [Fact]
        public async Task DmsRegistersListsDeletesAndSavesPosAndScalesTogether()
        {
            using var server = new ServerHost();
            async Task<string> DmsRegister(string json)
            {
                var response = await server.Http.PostAsync("/api/dms/devices/register", Json(json));
                string body = await response.Content.ReadAsStringAsync();
                Assert.True(response.IsSuccessStatusCode, body);
                // The reply is a JSON string whose content is itself JSON, so it is parsed twice:
                // first to the string, then to the object.
                return (string)JObject.Parse((string)JToken.Parse(body))["id"];
            }
            string posId = await DmsRegister("{\"device_category\":\"pos\",\"name\":\"till\",\"type\":\"privatbank\",\"protocol\":\"PrivatJSON\","
                + "\"properties\":{\"mode\":\"tcp\",\"host\":\"127.0.0.1\",\"port\":2000,\"merchant_id\":\"1\"}}");
            // The scale body carries device_category "scale", as the POS body carries "pos", so
            // one route takes both kinds.
            string scaleId = await DmsRegister(ScaleJson("cas", "cas_ap", 7, "scale"));

            var devices = await Get(server, "/api/dms/devices");
            Assert.Equal(posId, (string)devices["pos"].Single()["id"]);
            Assert.Equal(scaleId, (string)devices["scale"].Single()["id"]);
            Assert.Equal("cas_ap", (string)devices["scale"].Single()["protocol"]);

            var saved = await server.Http.PostAsync("/api/dms/saveconfig", null);
            Assert.True((bool)JObject.Parse(await saved.Content.ReadAsStringAsync())["Success"]);
            Assert.Contains(posId, File.ReadAllText(server.DevicesFile));
            // Saving writes POS devices and scales to their own files.
            Assert.Contains(scaleId, File.ReadAllText(server.ScalesFile));

            Assert.True((await server.Http.DeleteAsync($"/api/dms/devices/{scaleId}")).IsSuccessStatusCode);
            Assert.True((await server.Http.DeleteAsync($"/api/dms/devices/{posId}")).IsSuccessStatusCode);
            devices = await Get(server, "/api/dms/devices");
            Assert.Empty(devices["pos"]);
            Assert.Empty(devices["scale"]);
        }
    }
}
