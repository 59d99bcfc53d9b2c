using System;
using System.Threading;
using System.Threading.Tasks;

namespace CommonClasses.Devices.Search.Core
{
    /// <summary>
    /// A scanner searches one connection type and returns what it found as a single result.
    /// </summary>
    public interface IScanner
	{
        /// <summary>
        /// Тип с'єднання приладу
        /// </summary>
        ConnectType ConnectType { get; }

        /// <summary>
        /// Виконати пошук приладу
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns>Список приладів</returns>
        Task<FoundDevices> ScanAsync(IProgress<int> progress = null, CancellationToken token = default);
    }
}
