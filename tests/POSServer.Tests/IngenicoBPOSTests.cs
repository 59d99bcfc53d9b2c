using System;
using System.IO;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using POSServer.POSTerminals;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// Without libcBPOSLib.so the driver can only take its not-installed paths on Linux; the
    /// operations need the library.
    /// </summary>
    public class IngenicoBPOSTests
    {
        [Fact]
        public void WithoutNativeLibraryDriverIsReportedNotInstalled()
        {
            var device = new POSDeviceDTO
            {
                Id = "bpos1",
                Protocol = ProtocolType.BPOS1_NO_CONFIRM,
                Properties = new TCPConnectPropertiesPOS { Host = "127.0.0.1", MerchantId = "1" }
            };
            var load = Assert.Throws<Exception>(() => new IngenicoBPOS(device, Path.GetTempPath()));
            Assert.Contains("libcBPOSLib.so", load.Message);

            // The protocol probes use the constructor that loads nothing.
            var probe = new IngenicoBPOS();
            Result installed = probe.IsDriverInstalled();
            Assert.False(installed.Success);
            Assert.Equal(load.Message, installed.Error);

            Result install = probe.DriverProtocolInstall();
            Assert.False(install.Success);
            Assert.Equal(TerminalStatuses.DriverNotRegistered.Code(), install.GetData<ErrorResponse>().code);
        }
    }
}
