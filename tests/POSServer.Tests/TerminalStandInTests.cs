using System;
using System.IO;
using System.Linq;
using System.Threading;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using POSServer.POSTerminals;
using POSServer.POSTerminals.CYSANO.SmartOne;
using POSServer.POSTerminals.KKM;
using POSServer.Servers.TcpServer;
using Stubs.Terminals;
using Xunit;
using ProtocolType = CommonClasses.ProtocolType;

namespace POSServer.Tests
{
    /// <summary>
    /// The drivers against the terminal stand-ins of stubs/terminals: a purchase whose amount comes
    /// back and a batch operation summed from it, per protocol and way of reaching the terminal.
    /// </summary>
    public class TerminalStandInTests
    {
        private static readonly string LogsPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "posserver-tests")).FullName;

        private static POSDeviceDTO Device(ProtocolType protocol, POSConnectPropertiesBase properties) => new POSDeviceDTO
        {
            Id = "standin-1",
            Protocol = protocol,
            Model = DeviceModel.PAX_A930,
            Properties = properties
        };

        private static TCPConnectPropertiesPOS Tcp(int port) => new TCPConnectPropertiesPOS { Host = "127.0.0.1", Port = (uint)port, MerchantId = "1" };

        [Fact]
        public void SsiJsonTwoStepPurchaseThenXReportSumsIt()
        {
            using var terminal = new SsiJsonTerminal();
            var driver = new POSServer.POSTerminals.SSI.JSON(Device(ProtocolType.SSIJson, Tcp(terminal.Port)), LogsPath);

            BaseResponseDTO card = driver.Purchase(new PerformPurchaseDTO { id = "ssi-1", amount = 1250, merchant_id = "2", step = 1 });
            BaseResponseDTO paid = driver.Purchase(new PerformPurchaseDTO { id = "ssi-1", amount = 1250, merchant_id = "2", step = 2 });
            BaseResponseDTO report = driver.GetBatchTotals("2");

            Assert.True(card.success, card.error);
            Assert.Equal(TerminalStatuses.PaymentSignMode.Code(), card.code);
            Assert.True(paid.success, paid.error);
            Assert.Equal(1250u, paid.result.amount);
            Assert.Equal(card.result.pan, paid.result.pan);
            Assert.False(string.IsNullOrEmpty(paid.result.rrn));
            Assert.True(report.success, report.error);
            Assert.Equal((byte)5, report.result.txn_type);
            Assert.Equal((1u, 1250u), (report.result.totals_debit_num, report.result.totals_debit_amt));
        }

        [Fact]
        public void Kkm20DrivesATerminalThatDialledInToTheProgramsListener()
        {
            using var host = new ServerHost();
            var server = (TcpServer)host.Host.Services.GetService(typeof(TcpServer));
            using var terminal = new KkmTerminal().DialIn("127.0.0.1", host.TcpPort);
            for (int i = 0; i < 50 && server.Clients.SocketDevices.Count == 0; i++)
                Thread.Sleep(100);
            var driver = new KKM20(Device(ProtocolType.KKM_2_0, Tcp(1)), server.Clients, LogsPath);

            BaseResponseDTO paid = driver.Purchase(new PerformPurchaseDTO { amount = 4200, merchant_id = "1" });
            BaseResponseDTO closed = driver.Settlement("1");

            Assert.True(paid.success, paid.error);
            Assert.Equal("4200", paid.result.AdditionalProperties["05"]);
            Assert.False(string.IsNullOrEmpty(paid.result.rrn));
            Assert.Contains(paid.result.rrn, paid.result.receipt);
            Assert.True(closed.success, closed.error);
            Assert.Equal((byte)6, closed.result.txn_type);
            Assert.Equal((1u, 4200u, 0u), (closed.result.totals_debit_num, closed.result.totals_debit_amt, closed.result.totals_credit_num));
            Assert.Single(server.Clients.SocketDevices);
        }

        [Fact]
        public void SmartOnePurchasePollsCheckThenZReportSumsIt()
        {
            using var terminal = new SmartOneTerminal();
            var driver = new SmartOnePayment(Device(ProtocolType.SmartOne_PEC, Tcp(terminal.Port)), LogsPath);

            BaseResponseDTO paid = driver.Purchase(new PerformPurchaseDTO { id = Guid.NewGuid().ToString(), amount = 990, merchant_id = "2" });
            BaseResponseDTO report = driver.Settlement("2");

            Assert.True(paid.success, paid.error);
            Assert.Equal(990u, paid.result.amount);
            Assert.Equal("2", paid.result.merchant_id);
            Assert.Equal((byte)1, paid.result.txn_type);
            Assert.False(string.IsNullOrEmpty(paid.result.rrn));
            Assert.True(report.success, report.error);
            Assert.Equal((byte)6, report.result.txn_type);
            Assert.Equal(990u, report.result.amount);
        }

        [Fact]
        public void PrivatJsonPurchaseAndAuditOverASerialPort()
        {
            using var terminal = new PrivatJsonSerialTerminal();
            var driver = new PrivatJSON(Device(ProtocolType.PrivatJSON, new LinuxRS232ConnectPropertiesPOS { Port = terminal.SlavePath, MerchantId = "1" }), LogsPath);

            BaseResponseDTO paid = driver.Purchase(new PerformPurchaseDTO { amount = 1250, merchant_id = "1" });
            BaseResponseDTO audit = driver.GetBatchTotals("1");

            Assert.True(paid.success, paid.error);
            Assert.Equal(1250u, paid.result.amount);
            Assert.False(string.IsNullOrEmpty(paid.result.rrn));
            Assert.True(audit.success, audit.error);
            Assert.Equal(1250u, audit.result.amount);
        }
    }
}
