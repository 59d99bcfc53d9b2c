/*
 * Scanner that lists devices through USBUtils on a thread-pool thread. It copies them into a
 * FoundDevices result tagged with the scanner's connection type and reports percent progress after
 * each device.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommonClasses.Devices.Search.Core;
using CommonClasses.TerminalsData;
using CommonClasses.Devices.Utils.USB;
using static CommonClasses.Devices.Search.Core.ScannerBase;

namespace CommonClasses.Devices.Search.USB
{
    public class USBScanner : ScannerBase
    {
        private readonly TerminalsData.Terminals _terminals;
        public override ConnectType ConnectType { get => ConnectType.rs232; }
        public USBScanner(TerminalsData.Terminals terminals)
        {
            _terminals = terminals;
        }
        public override Task<FoundDevices> ScanAsync(IProgress<int>? progress = null, CancellationToken token = default)
        {
            return Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var result = new FoundDevices(this.ConnectType);
                var devices = USBUtils.GetUSBDevices(_terminals, token);
                var total = devices.Count;
                var count = 0;

                foreach (var device in devices)
                {
                    token.ThrowIfCancellationRequested();
                    result.AddDevice(device);
                    count++;
                    // Progress is count * 100 / total in integer division, so three devices report
                    // 33, 66 and 100. An empty list skips the loop, so total is never zero here.
                    progress?.Report(Math.Min(100, count * 100 / total));
                }

                return result;
            }, token);
        }
    }
}
