/*
 * Runs a set of registered scanners one after another and gathers their results, forwarding each
 * scanner's percent progress together with the integer key it was registered under. Callers
 * register scanners with AddBlock before calling SearchAllAsync, and the dictionary is the only
 * state the two share.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommonClasses.Devices.Search.Core.Requests;
using CommonClasses.Devices.Search.Core;
using CommonClasses.Devices.Search.USB;

namespace CommonClasses.Devices.Search
{
    public class DeviceSearchManager
    {
        private readonly Dictionary<int, ScannerBase> _searchBlocks = [];

        /// <summary>
        /// Registering a second scanner under a key already in use throws, because Dictionary.Add
        /// rejects duplicate keys.
        /// </summary>
        public void AddBlock(int idxProgressBar, ScannerBase scanner)
        {
            _searchBlocks.Add(idxProgressBar, scanner);
        }
        public async Task<List<FoundDevices>> SearchAllAsync(CancellationToken cancellationToken, Action<int, int>? onProgress = null)
        {
            var deviceLists = new List<FoundDevices>();

            foreach (var item in _searchBlocks)
            {
                var scanner = item.Value;
                var progress = new Progress<int>(percent => onProgress?.Invoke(item.Key, percent));

                try
                {
                    var result = await scanner.ScanAsync(progress, cancellationToken);
                    if (result != null)
                        deviceLists.Add(result);
                }
                catch (OperationCanceledException)
                {
                    // On cancellation, results already gathered from earlier scanners are
                    // discarded. Any other exception propagates to the caller.
                    return [];
                }
            }

            return deviceLists;
        }
    }
}
