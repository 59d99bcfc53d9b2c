using System;
using System.Threading;
using System.Threading.Tasks;

namespace CommonClasses.Devices.Search.Core
{
    /// <summary>
    /// Base of the scan blocks DeviceSearchManager runs.
    /// </summary>
    public abstract class ScannerBase : IScanner
    {
        public abstract ConnectType ConnectType { get; }

        public abstract Task<FoundDevices> ScanAsync(IProgress<int> progress = null, CancellationToken token = default);
    }
}
