using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace CommonClasses.TaskProcessManager
{
    /// <summary>
    /// Process-wide registry of cancellation sources, keyed by process id. Each id can be
    /// registered only once until Cancel or Remove frees it.
    /// </summary>
    internal static class TaskProcessManager
    {
        private static readonly ConcurrentDictionary<string, CancellationTokenSource> _tasks
            = new ConcurrentDictionary<string, CancellationTokenSource>();

        /// <summary>
        /// Создаёт новый CancellationToken для данного processId и возвращает его.
        /// Если processId уже зарегистрирован — выбрасывает исключение.
        /// </summary>
        public static CancellationToken Register(string processId)
        {
            if (string.IsNullOrWhiteSpace(processId))
                throw new ArgumentException("ProcessId is required");

            var cts = new CancellationTokenSource();
            if (!_tasks.TryAdd(processId, cts))
            {
                throw new InvalidOperationException($"ProcessId '{processId}' is already registered.");
            }

            return cts.Token;
        }

        /// <summary>
        /// Returns the linked source itself, so the caller can cancel it directly. Cancelling
        /// externalToken also cancels this one.
        /// </summary>
        public static CancellationTokenSource Register(string processId, CancellationToken externalToken)
        {
            if (string.IsNullOrWhiteSpace(processId))
                throw new ArgumentException("ProcessId is required");

            var cts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
            if (!_tasks.TryAdd(processId, cts))
            {
                throw new InvalidOperationException($"ProcessId '{processId}' is already registered.");
            }

            return cts;
        }

        /// <summary>
        /// Отменяет задачу с данным processId и удаляет её из словаря.
        /// Если processId не найден — возвращает false.
        /// </summary>
        public static bool Cancel(string processId)
        {
            // Removing before cancelling means the id can be registered again at once, and two
            // Cancel calls on one id cancel only once. Dispose runs even if a cancel callback
            // throws.
            if (_tasks.TryRemove(processId, out var cts))
            {
                try
                {
                    cts?.Cancel();
                }
                finally
                {
                    cts?.Dispose();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Удаляет запись из словаря (без отмены).
        /// </summary>
        public static void Remove(string processId)
        {
            // Disposes without cancelling, so tokens already handed out never become cancelled.
            if (_tasks.TryRemove(processId, out var cts))
            {
                cts?.Dispose();
            }
        }

        /// <summary>
        /// Возвращает список всех текущих processId.
        /// </summary>
        public static IReadOnlyCollection<string> TaskIds => (IReadOnlyCollection<string>)_tasks.Keys;

        /// <summary>
        /// Пытается получить CancellationToken для заданного processId, не изменяя состояние.
        /// Если processId не найден — возвращает false.
        /// </summary>
        public static bool TryGetCancellationToken(string processId, out CancellationToken token)
        {
            if (_tasks.TryGetValue(processId, out var cts))
            {
                // Reading Token throws ObjectDisposedException if another thread disposes this
                // source between the lookup and this line.
                token = cts.Token;
                return true;
            }

            token = default;
            return false;
        }
    }
}
