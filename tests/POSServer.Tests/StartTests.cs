/*
 * Runs end-to-end checks against one shared ServerHost per class: the root page and Swagger
 * document over HTTP, the --help path of Program.Initialize, and the TCP listener's client
 * registry. The TCP test reads the host's TcpServer service directly and polls its SocketDevices
 * list under the server's own lock. The list only changes on other threads, so presence and
 * removal are awaited with a bounded poll rather than checked once.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using POSServer.Servers.TcpServer;
using Xunit;

namespace POSServer.Tests
{
    public class StartTests : IClassFixture<ServerHost>
    {
        private readonly ServerHost _server;

        public StartTests(ServerHost server)
        {
            _server = server;
        }

        [Fact]
        public async Task RootPageLinksToSwagger()
        {
            var response = await _server.Http.GetAsync("/");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The root page is expected to link to the Swagger UI.
            Assert.Contains("href=\"/swagger\"", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SwaggerServesDocumentWithXmlCommentsAndUi()
        {
            string json = await _server.Http.GetStringAsync("/swagger/v1/swagger.json");
            Assert.Contains("\"openapi\"", json);
            // This text is looked for in the served document, which is how the test checks that
            // XML comments were included.
            Assert.Contains("Application build date.", json);
            var ui = await _server.Http.GetAsync("/swagger/index.html");
            Assert.Equal(HttpStatusCode.OK, ui.StatusCode);
        }

        [Fact]
        public void HelpPrintsLaunchOptionsAndStops()
        {
            // Console output is redirected so the help text can be captured, then restored in
            // finally even if the assertion throws.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // With --help, Initialize prints the options and returns false, so no host would
                // be started.
                Assert.False(Program.Initialize(new[] { "--help" }));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("--service", output.ToString());
            Assert.Contains("--lang", output.ToString());
        }

        [Fact]
        public void TcpClientIsListedUntilItDisconnects()
        {
            var clients = ((TcpServer)_server.Host.Services.GetService(typeof(TcpServer))).Clients;
            Func<int, bool> listed = port =>
            {
                // SocketDevices is changed by the server's threads, so it is read under the same
                // objDevice lock they use.
                lock (clients.objDevice)
                {
                    return clients.SocketDevices.Any(d => d.IP == "127.0.0.1" && d.Port == port);
                }
            };
            int port;
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, _server.TcpPort);
                port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
                Assert.True(WaitFor(() => listed(port)), "client not listed");
            }
            Assert.True(WaitFor(() => !listed(port)), "client still listed after disconnect");
        }

        /// <summary>
        /// Checks up to 50 times, 100 ms apart (about 5 s), then returns the condition's final
        /// value.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }
    }
}
