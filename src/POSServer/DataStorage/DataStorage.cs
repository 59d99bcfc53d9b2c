/*
 * Stores terminal requests and their responses in a local SQLite file and serves them back. Every
 * public read and write becomes a work item on a concurrent queue, and one background task runs
 * these items in queue order on one long-lived connection. Writes return at once, while reads
 * block the caller until the worker completes them. At construction the schema version is checked,
 * an outdated file is moved aside and the tables are created; then the worker and a periodic
 * cleanup task start. The cleanup task deletes rows past a fixed age in small transactions on its
 * own unpooled connections and then reclaims free pages, and Dispose stops both tasks through a
 * shared flag, event and cancellation token.
 */
using CommonClasses;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Helpers;
using CommonClasses.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Net.Http;
using System.Security.Policy;
using System.Text;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using CommonClasses.ClassesExtension;
using System.IO;

namespace POSServer.DataStorage
{
    /// <summary>
    /// Carries one request row before it is queued for insertion; AddRequestData writes only
    /// Id_Terminal, Id_Request, Request and DateCreate from it.
    /// </summary>
    class TerminalResponse
    {
        /// <summary>
        /// Defaults to a fresh GUID, but AddRequest always overwrites it with the id it settled on.
        /// </summary>
        public string Id_Request { get; set; } = Guid.NewGuid().ToString();
        public string Id_Terminal { get; set; } = String.Empty;
        public byte[] Request { get; set; } = new byte[0];
        public byte[] Response { get; set; } = new byte[0];
        /// <summary>
        /// Captured when the object is built on the caller's thread, so the stored DateCreate is
        /// the time of the call, not the time the worker runs the insert.
        /// </summary>
        public DateTime DateCreate { get; set; } = DateTime.Now;
        public DateTime DateUpdate { get; set; }
    }


    /// <summary>
    /// Owns the database file, the single worker task that runs every queued statement, and the
    /// cleanup task.
    /// </summary>
    internal class DataStorage : IDisposable
    {
        /// <summary>
        /// Either the caller's source or a new one; Dispose cancels and disposes it in both cases,
        /// so a supplied source ends together with this storage.
        /// </summary>
        private readonly CancellationTokenSource _internalCts;
        private readonly CancellationToken _token;
        /// <summary>
        /// Built once in the constructor and always containing the text Pooling=True, which
        /// cleanupConnectionString relies on.
        /// </summary>
        private readonly string connectionString;
        private string cleanupConnectionString
        {
            get
            {
                // Swaps that exact substring, so cleanup, count and vacuum connections are opened
                // fresh and really closed instead of going back to the pool that the worker
                // connection uses.
                return connectionString.Replace("Pooling=True", "Pooling=False");                
            }
        }

        /// <summary>
        /// Compared with the SchemaVersion row in DbInfo; CreateDatabase writes the literal '2', so
        /// changing this number without that literal makes every start see a mismatch and move the
        /// file aside.
        /// </summary>
        private const int CURRENT_DB_VERSION = 2;

        private Task? _dbWorkerTask;
        private Task? _cleanupTask;

        /// <summary>
        /// Rows dated before now minus this many days are removed: with 30, a row written 31 days
        /// ago goes and one written 29 days ago stays.
        /// </summary>
        private readonly int cleanupDays = 30;

        /// <summary>
        /// FIFO order matters: a read queued after a write from the same thread sees that write,
        /// because the one worker runs items strictly in queue order.
        /// </summary>
        private readonly ConcurrentQueue<DbWorkItem> dbWorkQueue
            = new ConcurrentQueue<DbWorkItem>();

        /// <summary>
        /// Set after each enqueue and by Dispose to wake the worker; a Set that arrives while the
        /// worker is busy stays signalled, so the next wait returns at once, and the 100 ms timeout
        /// bounds each idle wait.
        /// </summary>
        private readonly AutoResetEvent queueSignal = new AutoResetEvent(false);
        /// <summary>
        /// Volatile because Dispose clears it on another thread while the worker loop reads it.
        /// </summary>
        private volatile bool isRunning = true;


        /// <summary>
        /// With no path the file is response.db relative to the working directory; otherwise it is
        /// response.db inside pathToDB.
        /// </summary>
        public DataStorage(string? pathToDB = null, CancellationTokenSource? cts = null)
        {
            try
            {
                // BusyTimeout makes a connection wait up to 3000 ms for a lock held by another
                // connection, which matters because the worker and the cleanup connections write
                // the same file.
                connectionString = @$"Data Source={(string.IsNullOrWhiteSpace(pathToDB) ? "response.db" : Path.Combine(pathToDB, "response.db"))};Version=3;Pooling=True;BusyTimeout=3000;";
                _internalCts = cts ?? new CancellationTokenSource();
                _token = _internalCts.Token;

                // Must run before the worker starts, so the worker's long-lived connection opens a
                // file that already has the current schema.
                InitializeStorage();
                StartDbWorker();
                StartCleanupTask();
            }
            catch (Exception ex)
            {
                Log.Fatal($"{ex.Message}");
            }
        }

        /// <summary>
        /// Order matters: clearing the flag lets the worker leave its loop once the queue is empty,
        /// cancelling ends the cleanup delays, and setting the event wakes a waiting worker so it
        /// sees the flag at once.
        /// </summary>
        public void Dispose()
        {
            try
            {
                isRunning = false;

                _internalCts?.Cancel();
                queueSignal.Set();

                // Ждём worker
                _dbWorkerTask?.Wait(TimeSpan.FromSeconds(5));

                // Ждём cleanup
                _cleanupTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                Log.Error("Dispose error: " + ex.Message);
            }
            finally
            {
                // Runs in finally so the event and the token source are released even when a wait
                // throws.
                queueSignal.Dispose();
                _internalCts?.Dispose();
            }
        }

        /// <summary>
        /// Returns true once the file has the current schema; any exception, including one from
        /// CreateDatabase, is caught, logged and gives false.
        /// </summary>
        private bool InitializeStorage()
        {

            try
            {
                var builder = new SQLiteConnectionStringBuilder(connectionString);
                // DataSource is the file path taken from the connection string, such as
                // response.db or a path under the given folder.
                string dbPath = builder.DataSource;

                // Проверяем версию
                if (File.Exists(dbPath) && !IsDatabaseValid())
                {
                    // A file that fails validation is moved aside rather than migrated, so its
                    // rows are no longer read; CreateDatabase then builds an empty file under the
                    // original name.
                    Log.Warning("Old DB detected. Recreating...");
                    BackupDatabase(dbPath);
                }

                // Runs for new, valid and just-moved files alike; every statement in it creates
                // only what is missing, so a valid file keeps its data.
                CreateDatabase();

                return true;
            }
            catch (Exception ex)
            {
                Log.Fatal($"{ex.Message}");
            }

            return false;
        }



        /// <summary>
        /// Gives true only when the DbInfo table exists, holds a SchemaVersion row and that value
        /// equals CURRENT_DB_VERSION; any exception, such as a non-numeric value that Convert
        /// rejects, also yields false and so leads to a backup.
        /// </summary>
        private bool IsDatabaseValid()
        {
            try
            {
                using var conn = new SQLiteConnection(connectionString);
                conn.Open();

                // Проверка наличия таблицы DbInfo
                using (var cmd = new SQLiteCommand(@"
                        SELECT name FROM sqlite_master 
                        WHERE type='table' AND name='DbInfo';", conn))
                {
                    // ExecuteScalar gives null when the query returns no row, which here means the
                    // table does not exist.
                    if (cmd.ExecuteScalar() == null)
                    {
                        Log.Warning("DB version = v1 (no DbInfo)");
                        return false;
                    }
                }

                // Проверка версии
                using (var cmd = new SQLiteCommand(@"
                        SELECT Value FROM DbInfo 
                        WHERE Key='SchemaVersion';", conn))
                {
                    var result = cmd.ExecuteScalar();

                    if (result == null)
                    {
                        Log.Warning("DB version missing value");
                        return false;
                    }

                    // The value is stored as text, for example '2', and converted to the number 2
                    // before the comparison.
                    int version = Convert.ToInt32(result);

                    if (version != CURRENT_DB_VERSION)
                    {
                        Log.Warning($"DB version mismatch: {version}");
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Fatal("DB validation error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Renames the database file to its name plus a millisecond timestamp and .bak in the same
        /// folder; a failure is only logged, and CreateDatabase then works on the file still in
        /// place.
        /// </summary>
        private void BackupDatabase(string dbPath)
        {
            try
            {
                string? dir = Path.GetDirectoryName(dbPath);
                string name = Path.GetFileNameWithoutExtension(dbPath);

                string backup = Path.Combine(dir, $"{name}_{DateTime.Now:yyyyMMddHHmmssfff}.bak");

                // Закрываем все соединения
                GC.Collect();
                // Forcing a collection and waiting for finalizers lets connection objects no
                // longer referenced release the file before File.Move, which can fail while the
                // file is still open.
                GC.WaitForPendingFinalizers();

                File.Move(dbPath, backup);

                Log.Warning("Database moved to backup: " + backup);
            }
            catch (Exception ex)
            {
                Log.Fatal("Backup DB error: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies connection and file settings, creates tables and indexes only where missing,
        /// stamps the schema version and switches the file to incremental auto-vacuum; exceptions
        /// propagate to InitializeStorage.
        /// </summary>
        private void CreateDatabase()
        {
            using var conn = new SQLiteConnection(connectionString);
            conn.Open();

            using var cmd = new SQLiteCommand(conn);

            // journal_mode=WAL is stored in the file and lets readers work beside a writer;
            // synchronous, busy_timeout, cache_size (negative means KiB, so about 8 MB) and
            // foreign_keys hold only for this connection.
            cmd.CommandText = @"
                    PRAGMA journal_mode=WAL;
                    PRAGMA synchronous=NORMAL;
                    PRAGMA busy_timeout=3000;
                    PRAGMA cache_size = -8000;
                    PRAGMA auto_vacuum = INCREMENTAL;
                    PRAGMA foreign_keys = ON;
                    ";
            cmd.ExecuteNonQuery();

            // The UNIQUE pair on Responses lets INSERT OR IGNORE skip a repeated request and gives
            // the Batch foreign key a unique parent key; ON DELETE CASCADE removes Batch rows with
            // their Responses row on connections where foreign keys are on.
            cmd.CommandText = @"
                    PRAGMA foreign_keys = ON;

                    CREATE TABLE IF NOT EXISTS DbInfo (
                        Key TEXT PRIMARY KEY,
                        Value TEXT
                    );

                    CREATE TABLE IF NOT EXISTS Responses (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Id_Request TEXT NOT NULL,
                        Id_Terminal TEXT NOT NULL,
                        Request BLOB,
                        Response BLOB,
                        DateCreate DATETIME,
                        DateUpdate DATETIME,
                        UNIQUE(Id_Request, Id_Terminal)
                    );

                    CREATE TABLE IF NOT EXISTS Batch (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Id_Request TEXT NOT NULL,
                        Id_Terminal TEXT NOT NULL,
                        TxnTypeCode INTEGER,
                        TxnType TEXT,
                        TransactionData BLOB,
                        TransactionDate DATETIME,
                        FOREIGN KEY (Id_Request, Id_Terminal)
                            REFERENCES Responses(Id_Request, Id_Terminal)
                            ON DELETE CASCADE
                    );

                    CREATE INDEX IF NOT EXISTS idx_responses_req_term 
                    ON Responses (Id_Request, Id_Terminal);

                    CREATE INDEX IF NOT EXISTS idx_batch_req_term 
                    ON Batch (Id_Request, Id_Terminal);

                    CREATE INDEX IF NOT EXISTS idx_responses_date 
                    ON Responses (DateCreate);

                    CREATE INDEX IF NOT EXISTS idx_batch_date 
                    ON Batch (TransactionDate);

                    INSERT OR REPLACE INTO DbInfo(Key, Value)
                    VALUES ('SchemaVersion', '2');
                    ";

            cmd.ExecuteNonQuery();

            // Проверка, включен ли auto_vacuum, если нет - 
            // включаем и делаем VACUUM для принудительного применения
            cmd.CommandText = "PRAGMA auto_vacuum;";
            var autoVac = Convert.ToInt32(cmd.ExecuteScalar());

            if (autoVac != 2)
            {
                cmd.CommandText = "PRAGMA auto_vacuum = INCREMENTAL;";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "VACUUM;";
                cmd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// The task shares _token, so cancellation from Dispose ends its delays.
        /// </summary>
        private void StartCleanupTask()
        {
            _cleanupTask = Task.Run(() => CleanupLoop(_token));
        }

        /// <summary>
        /// Waits one minute after start, then cleans and sleeps three hours in a loop; cancelling
        /// the token makes Task.Delay throw TaskCanceledException, which ends the loop with an
        /// information log rather than an error.
        /// </summary>
        private async Task CleanupLoop(CancellationToken token)
        {
            try
            {
                // Небольшая задержка старта
                await Task.Delay(TimeSpan.FromMinutes(1), token);

                while (!token.IsCancellationRequested)
                {
                    // Runs synchronously on the pool thread; cancellation is checked only between
                    // batches inside it, not during a statement.
                    CleanupDatabase(token);

                    await Task.Delay(TimeSpan.FromHours(3), token);
                }
            }
            catch (TaskCanceledException)
            {
                Log.Information("Cleanup loop stopped");
            }
            catch (Exception ex)
            {
                Log.Fatal("Cleanup loop error: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes old Responses rows first, then old Batch rows, each in batches of 250 with a 50
        /// ms pause, and compacts the file only when both passes finish without cancellation.
        /// </summary>
        private void CleanupDatabase(CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return;

            // Local time, like the DateTime.Now values that AddRequest and AddResponse store, so
            // both sides of the comparison use the same clock.
            var threshold = DateTime.Now.AddDays(-cleanupDays);

            Log.Information($"Start DB cleanup. Threshold: {threshold}");

            int deletedRequests = 0;
            int deletedBatches = 0;

            try
            {
                // ------------ Удаление Responses
                int count;

                while (!token.IsCancellationRequested)
                {
                    // Each call commits its own short transaction, so between batches the lock is
                    // free for the worker's writes; for example 600 old rows go as 250, 250 and
                    // 100, and the next call returning 0 ends the loop.
                    count = DeleteBatch(
                        table: "Responses",
                        dateColumn: "DateCreate",
                        threshold: threshold,
                        limit: 250);

                    if (count == 0)
                        break;

                    deletedRequests += count;

                    // мягкая пауза
                    token.WaitHandle.WaitOne(50);
                }

                // ------------- Удаление Batch
                while (!token.IsCancellationRequested)
                {
                    count = DeleteBatch(
                        table: "Batch",
                        dateColumn: "TransactionDate",
                        threshold: threshold,
                        limit: 250);

                    if (count == 0)
                        break;

                    deletedBatches += count;

                    // WaitOne on the token's handle returns early when cancellation is signalled,
                    // so a stop request does not wait out the pause.
                    token.WaitHandle.WaitOne(50);
                }

                // ------------- Если отмена, то прерываем операцию
                if (token.IsCancellationRequested)
                {
                    // A cancelled run skips the vacuum; rows already deleted stay deleted because
                    // every batch was committed.
                    Log.Information($"Cleanup cancelled. Deleted: {deletedRequests + deletedBatches}");
                    return;
                }

                // ------------- Оптимизация БД после очистки
                Log.Information($"Cleanup completed. Deleted: {deletedRequests + deletedBatches}");

                // Deleted rows only add pages to the free list; the vacuum step hands some of them
                // back to the file system.
                RunVacuum();
            }
            catch (Exception ex)
            {
                Log.Fatal("Cleanup error: " + ex.Message);
            }
        }

        /// <summary>
        /// Counts rows in table whose dateColumn is before threshold on a fresh unpooled
        /// connection; table and column are spliced into the SQL text, while the threshold is bound
        /// as a parameter.
        /// </summary>
        private int CountRowsOlderThan(
            string table,
            string dateColumn,
            DateTime threshold)
        {
            using var conn = new SQLiteConnection(cleanupConnectionString);
            conn.Open();

            string query = $@"
                    SELECT COUNT(*) FROM {table}
                    WHERE {dateColumn} < @threshold;";

            using var cmd = new SQLiteCommand(query, conn);
            cmd.Parameters.AddWithValue("@threshold", threshold);

            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Counts rows whose dateColumn is NULL or blank; NULL rows never match the &lt; comparison
        /// used for deletion, because comparing NULL never gives true.
        /// </summary>
        private int CountNullDates(
            string table,
            string dateColumn)
        {
            using var conn = new SQLiteConnection(cleanupConnectionString);
            conn.Open();

            string query = $@"
                    SELECT COUNT(*) FROM {table}
                    WHERE {dateColumn} IS NULL OR TRIM({dateColumn}) = '';";

            using var cmd = new SQLiteCommand(query, conn);

            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Deletes at most limit rows older than threshold, oldest first, in one transaction on an
        /// unpooled connection, and returns how many the DELETE removed; table, column and limit
        /// are spliced into the SQL text, so callers pass fixed names.
        /// </summary>
        private int DeleteBatch(
            string table,
            string dateColumn,
            DateTime threshold,
            int limit)
        {
            using var conn = new SQLiteConnection(cleanupConnectionString);
            conn.Open();

            using var trans = conn.BeginTransaction();

            // Обязательно включить для trans-транзакции!!!
            using (var pragmaCmd = new SQLiteCommand("PRAGMA foreign_keys = ON;", conn, trans))
                pragmaCmd.ExecuteNonQuery();

            // Choosing Ids in a subquery gives the DELETE an ORDER BY and a LIMIT; with limit 250
            // and 1000 old rows, the first call removes the 250 with the earliest dates.
            string query = $@"
                DELETE FROM {table}
                WHERE Id IN (
                    SELECT Id FROM {table}
                    WHERE {dateColumn} < @threshold
                    ORDER BY {dateColumn} ASC
                    LIMIT {limit}
                );";

            using var cmd = new SQLiteCommand(query, conn, trans);
            cmd.Parameters.AddWithValue("@threshold", threshold);

            cmd.ExecuteNonQuery();

            // changes() reports the rows changed by the last completed statement on this
            // connection, here the DELETE, and is read before the commit.
            using var countCmd = new SQLiteCommand("SELECT changes();", conn, trans);

            int deleted = Convert.ToInt32(countCmd.ExecuteScalar());

            // If any step throws, the transaction is disposed without a commit and its deletions
            // roll back; the exception reaches the catch in CleanupDatabase.
            trans.Commit();

            return deleted;
        }

        /// <summary>
        /// Removes every Batch row that has no Responses row with the same Id_Request and
        /// Id_Terminal, in one statement without a limit, and returns the count from changes().
        /// </summary>
        private int DeleteOrphanBatchRows()
        {
            using var conn = new SQLiteConnection(cleanupConnectionString);
            conn.Open();

            using var pragmaCmd = new SQLiteCommand(
                "PRAGMA foreign_keys = ON;",
                conn);
            pragmaCmd.ExecuteNonQuery();

            string query = @"
                    DELETE FROM Batch
                    WHERE NOT EXISTS (
                        SELECT 1
                        FROM Responses r
                        WHERE r.Id_Request = Batch.Id_Request
                        AND r.Id_Terminal = Batch.Id_Terminal
                    );";

            using var cmd = new SQLiteCommand(query, conn);
            cmd.ExecuteNonQuery();

            using var countCmd = new SQLiteCommand(
                "SELECT changes();",
                conn);

            return Convert.ToInt32(countCmd.ExecuteScalar());
        }

        /// <summary>
        /// Checkpoints the WAL, then frees at most 5000 pages when the free list holds at least
        /// 1000, logging page counts before and after; any exception is logged and gives false.
        /// </summary>
        private bool RunVacuum()
        {
            try
            {
                using var conn = new SQLiteConnection(cleanupConnectionString);
                conn.Open();

                using var cmd = new SQLiteCommand(conn);

                // Сначала сброс WAL
                cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                // TRUNCATE copies the WAL contents into the main file and resets the WAL file to
                // zero length, so the WAL does not keep its size after a cleanup.
                cmd.ExecuteNonQuery();

                // Выполнение incremental 
                cmd.CommandText = "PRAGMA page_count;";
                long beforePages = Convert.ToInt64(cmd.ExecuteScalar());

                cmd.CommandText = "PRAGMA freelist_count;";
                long freelist = (long)cmd.ExecuteScalar();

                Log.Information($"Before vacuum: page_count={beforePages}, freelist={freelist}");

                // Below 1000 free pages nothing is done; incremental_vacuum only acts because
                // CreateDatabase put the file in INCREMENTAL auto-vacuum mode.
                if (freelist >= 1000) 
                {
                    // For example, a free list of 12000 frees 5000 pages now and leaves about 7000
                    // for the next run three hours later, while a free list of 1500 frees all
                    // 1500.
                    cmd.CommandText = $"PRAGMA incremental_vacuum({Math.Min(freelist, 5000)});";
                    cmd.ExecuteNonQuery();
                }

                cmd.CommandText = "PRAGMA page_count;";
                long afterPages = Convert.ToInt64(cmd.ExecuteScalar());

                cmd.CommandText = "PRAGMA freelist_count;";
                long afterFreelist = Convert.ToInt64(cmd.ExecuteScalar());

                Log.Information($"After vacuum: page_count={afterPages}, freelist={afterFreelist}");

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Incremental vacuum error: " + ex.Message);
            }
            return false;
        }



        /// <summary>
        /// The worker owns one connection for its whole life and runs queued items on it one at a
        /// time, so through this path no two items touch the database at once.
        /// </summary>
        private void StartDbWorker()
        {
            // Here _token only stops the task from starting if it is already cancelled; once
            // running, the loop is ended by isRunning, not by the token.
            _dbWorkerTask = Task.Run(() =>
            {
                try
                {
                    using var conn = new SQLiteConnection(connectionString);
                    conn.Open();

                    // foreign_keys is a per-connection setting, so it is turned on here once for
                    // every item the worker will run.
                    using (var pragmaCmd = new SQLiteCommand(
                       "PRAGMA foreign_keys = ON;",
                       conn))
                    {
                        pragmaCmd.ExecuteNonQuery();
                    }

                    // Keeps running after isRunning is cleared until the queue is empty, so items
                    // queued before Dispose still execute; Dispose waits up to 5 seconds for this.
                    while (isRunning || !dbWorkQueue.IsEmpty)
                    {
                        if (dbWorkQueue.TryDequeue(out var workItem))
                        {
                            try
                            {
                                workItem.Execute(conn);
                            }
                            catch (Exception ex)
                            {
                                // A failing item receives its exception and is logged, and the
                                // loop goes on with the next item; for a write the base Fail does
                                // nothing, so the log is the only trace.
                                workItem.Fail(ex);

                                Log.Error("DB worker error: " + ex.Message);
                            }
                        }
                        else
                        {
                            // After shutdown the loop keeps taking items without waiting while any
                            // remain, then exits.
                            if (isRunning)
                                queueSignal.WaitOne(100);
                        }
                    }

                    Log.Information("DB worker stopped");
                }
                catch (Exception ex)
                {
                    Log.Fatal($"DB worker fatal error: {ex}");
                }
            }, _token);
        }

        /// <summary>
        /// A unit of work for the worker: Execute runs on the worker's connection, the worker calls
        /// Fail when Execute throws, and the factory methods pick the write or read variant.
        /// </summary>
        private abstract class DbWorkItem
        {
            public abstract void Execute(SQLiteConnection conn);

            public virtual void Fail(Exception ex)
            {
                // optional
            }

            public static DbWorkItem Write(
                Action<SQLiteConnection> action)
                => new DbWriteWorkItem(action);

            public static DbReadWorkItem<T> Read<T>(
                Func<SQLiteConnection, T> action)
                => new DbReadWorkItem<T>(action);
        }

        #region --- WriteWorkItem (fire-and-forget) ---
        /// <summary>
        /// Runs an action with no result; the caller does not wait and never learns whether it
        /// succeeded.
        /// </summary>
        private sealed class DbWriteWorkItem : DbWorkItem
        {
            private readonly Action<SQLiteConnection> _action;

            public DbWriteWorkItem(
                Action<SQLiteConnection> action)
            {
                _action = action;
            }

            public override void Execute(
                SQLiteConnection conn)
            {
                _action(conn);
            }
        }
        #endregion

        #region --- ReadWorkItem (blocking) ---
        /// <summary>
        /// Runs a function on the worker and hands its result or exception to a waiting caller
        /// through a TaskCompletionSource.
        /// </summary>
        private sealed class DbReadWorkItem<T> : DbWorkItem
        {
            private readonly Func<SQLiteConnection, T> _action;

            /// <summary>
            /// RunContinuationsAsynchronously keeps code awaiting this task from running inline on
            /// the worker thread when the result is set, where it would hold up the queue.
            /// </summary>
            private readonly TaskCompletionSource<T> _tcs
                = new TaskCompletionSource<T>(
                    TaskCreationOptions.RunContinuationsAsynchronously);

            public DbReadWorkItem(
                Func<SQLiteConnection, T> action)
            {
                _action = action;
            }

            public override void Execute(
                SQLiteConnection conn)
            {
                try
                {
                    var result = _action(conn);

                    // TrySet is used because Fail may also try to complete the same source; only
                    // the first completion counts.
                    _tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    _tcs.TrySetException(ex);
                }
            }

            public override void Fail(
                Exception ex)
            {
                // Completes the source with the exception unless Execute has already completed it.
                _tcs.TrySetException(ex);
            }

            /// <summary>
            /// Blocks the calling thread until the worker completes the item;
            /// GetAwaiter().GetResult() rethrows the original exception rather than an
            /// AggregateException.
            /// </summary>
            public T GetResult()
            {
                return _tcs.Task
                           .GetAwaiter()
                           .GetResult();
            }
        }
        #endregion


        /// <summary>
        /// Queues an action and returns at once; the write happens later, in queue order, on the
        /// worker's connection.
        /// </summary>
        private void EnqueueWrite(
            Action<SQLiteConnection> action)
        {
            dbWorkQueue.Enqueue(
                DbWorkItem.Write(action));

            queueSignal.Set();
        }

        /// <summary>
        /// Blocks until the worker has run this item, after every item queued before it; it must
        /// not be called from inside a work item, where the worker would wait on itself, and it
        /// returns only while the worker is running.
        /// </summary>
        private T EnqueueRead<T>(
            Func<SQLiteConnection, T> action)
        {
            var workItem =
                DbWorkItem.Read(action);

            dbWorkQueue.Enqueue(workItem);

            queueSignal.Set();

            return workItem.GetResult();
        }

        /// <summary>
        /// Decodes base64 text through Base64Helper; null or empty input gives null without calling
        /// the helper.
        /// </summary>
        public string? _GetData(string base64Data)
        {
            if (string.IsNullOrEmpty(base64Data))
                return null;

            return Base64Helper.Base64ToString(base64Data);
        }

        /// <summary>
        /// Returns null for an empty request id without using the queue; otherwise blocks until the
        /// worker reads the stored response, which is also null when the row is missing or has no
        /// response yet.
        /// </summary>
        public Result? GetResponse(string id_terminal, string id_request)
        {
            if (string.IsNullOrEmpty(id_request))
                return null;

            return EnqueueRead(conn =>
            {
                return GetResponseData(
                    conn,
                    id_terminal,
                    id_request);
            });
        }

        public ResponseDTO? GetTransaction(string id_terminal, string id_request)
        {
            if (string.IsNullOrEmpty(id_request))
                return null;

            return EnqueueRead(conn =>
            {
                return GetTransactionData(
                    conn,
                    id_terminal,
                    id_request);
            });
        }

        /// <summary>
        /// The terminal id goes to the query unchecked, and the call blocks until the worker
        /// returns the newest stored result or the not-found failure.
        /// </summary>
        public Result GetLastResult(string id_terminal)
        {
            return EnqueueRead(conn =>
            {
                return GetLastResultData(
                    conn,
                    id_terminal);
            });
        }

        /// <summary>
        /// Queues the insert and returns the request id at once, generating a GUID when the given
        /// id is blank so the caller can find the row later; the row may not be written yet when
        /// this returns.
        /// </summary>
        public string AddRequest(string id_terminal, string id_request, string request)
        {
            if (string.IsNullOrWhiteSpace(id_request))
                id_request = Guid.NewGuid().ToString();

            // Stored as UTF-8 bytes in the Request BLOB; for example "abc" becomes the three bytes
            // 61, 62 and 63.
            var requestData =
              Encoding.UTF8.GetBytes(request);

            var response = new TerminalResponse
            {
                Id_Terminal = id_terminal,
                Id_Request = id_request,
                Request = requestData
            };

            // A pair already present is skipped by INSERT OR IGNORE, so a repeated call with the
            // same ids keeps the first request and date.
            AddRequestData(response);

            return id_request;
        }

        /// <summary>
        /// Serializes the response on the calling thread, then queues an update of the matching
        /// Responses row and, for a successful result with transaction data, an insert into Batch;
        /// missing ids make it return without doing anything, and errors before queuing are only
        /// logged.
        /// </summary>
        public void AddResponse(string id_terminal, string id_request, object data)
        {
            if (string.IsNullOrEmpty(id_terminal) ||
                string.IsNullOrEmpty(id_request))
                return;

            // One timestamp serves both DateUpdate and TransactionDate, so the two rows agree.
            var dateResponse = DateTime.Now;

            Log.Information($"Update request '{id_request}' to database ...");

            try
            {
                // JSON
                string responseJson =
                    Newtonsoft.Json.JsonConvert.SerializeObject(data);

                // bytes
                byte[] responseData =
                    Encoding.UTF8.GetBytes(responseJson);

                // A Result is cast to Result<BaseResponseDTO>, which gives null for any other
                // payload type such as an error result, so no Batch row follows; any other object
                // is cast directly to BaseResponseDTO, and a type that is not one throws
                // InvalidCastException, which the outer catch logs before anything is queued.
                var bResponse =
                    data is Result
                        ? (data as Result<BaseResponseDTO>)?.Data
                        : (BaseResponseDTO)data;

                var responseDTO =
                    bResponse?.result;

                // Everything inside runs later on the worker; the Response JSON is fixed now, but
                // the Batch JSON is built from responseDTO only when the worker runs.
                EnqueueWrite(conn =>
                {
                    using var cmd = new SQLiteCommand(conn);

                    // Update response table
                    cmd.CommandText = @"
                            UPDATE Responses SET
                                Response=@resp,
                                DateUpdate=@date
                            WHERE Id_Terminal=@term AND Id_Request=@req;
                        ";

                    // The update changes no row when AddRequest was never queued for this terminal
                    // and request, so a response cannot create a row on its own.
                    cmd.Parameters.Add(
                        "@resp",
                        DbType.Binary)
                        .Value = responseData;

                    cmd.Parameters.AddWithValue(
                        "@date",
                        dateResponse);

                    cmd.Parameters.AddWithValue(
                        "@term",
                        id_terminal);

                    cmd.Parameters.AddWithValue(
                        "@req",
                        id_request);

                    cmd.ExecuteNonQuery();

                    // ----- Batch insert -----
                    if (bResponse != null
                        && bResponse.success
                        && responseDTO != null)
                    {
                        // Only the result part of the response is stored in Batch, and
                        // GetTransactionData reads it back as a ResponseDTO.
                        string batchJson =
                          Newtonsoft.Json.JsonConvert.SerializeObject(responseDTO);

                        byte[] batchData =
                          Encoding.UTF8.GetBytes(batchJson);

                        // Parameters are cleared because the same command object is reused with
                        // new SQL; the new set binds the same ids again.
                        cmd.Parameters.Clear();

                        cmd.CommandText = @"
                                INSERT OR IGNORE INTO Batch
                                    (Id_Request, Id_Terminal, TxnTypeCode, TxnType, TransactionData, TransactionDate)
                                VALUES
                                    (@req, @term, @code, @type, @data, @date);
                            ";

                        // The Batch row's foreign key needs the Responses row for this pair, and
                        // the worker connection enforces foreign keys, so this insert relies on
                        // the earlier AddRequest.
                        cmd.Parameters.AddWithValue("@term", id_terminal);
                        cmd.Parameters.AddWithValue("@req", id_request);
                        cmd.Parameters.AddWithValue("@code", responseDTO.txn_type);
                        // The numeric type code is stored next to the text that
                        // TransactionTypeHelper gives for it.
                        cmd.Parameters.AddWithValue("@type", TransactionTypeHelper.GetTransactionType(responseDTO.txn_type));
                        cmd.Parameters.Add("@data", DbType.Binary).Value = batchData;
                        cmd.Parameters.AddWithValue("@date", dateResponse);

                        cmd.ExecuteNonQuery();
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Fatal($"{ex.Message}");
            }
        }

        /// <summary>
        /// Queues one insert of the request row; Response and DateUpdate stay NULL until
        /// AddResponse updates the row.
        /// </summary>
        private void AddRequestData(TerminalResponse terminalResponse)
        {
            Log.Information($"Add request'{terminalResponse.Id_Request}' to database ...");

            var dateResponse =
                terminalResponse.DateCreate;

            EnqueueWrite(conn =>
            {
                using var cmd = new SQLiteCommand(
                    @"
                    INSERT OR IGNORE INTO Responses
                        (Id_Request, Id_Terminal, Request, DateCreate)
                    VALUES (@req, @term, @data, @date);", conn);

                cmd.Parameters.AddWithValue(
                    "@term",
                    terminalResponse.Id_Terminal);

                cmd.Parameters.AddWithValue(
                    "@req",
                    terminalResponse.Id_Request);

                cmd.Parameters.Add(
                    "@data",
                    DbType.Binary)
                    .Value = terminalResponse.Request;

                cmd.Parameters.AddWithValue(
                    "@date",
                    dateResponse);

                cmd.ExecuteNonQuery();
            });
        }

        private void UpdateRequestResponses(TerminalResponse terminalResponse)
        {

        }

        /// <summary>
        /// Returns null when no row matches or the Response column is still NULL; otherwise decodes
        /// the stored UTF-8 JSON and tries the success shape before the error shape.
        /// </summary>
        private static Result? GetResponseData(
            SQLiteConnection conn,
            string id_terminal,
            string id_request)
        {
            using var cmd = new SQLiteCommand(@"
                    SELECT Response
                    FROM Responses
                    WHERE Id_Terminal=@term
                        AND Id_Request=@req 
                    LIMIT 1;", conn);

            cmd.Parameters.AddWithValue("@term", id_terminal);
            cmd.Parameters.AddWithValue("@req", id_request);

            var result = cmd.ExecuteScalar();

            if (result == null || result is DBNull)
                return null;

            byte[] responseBytes = (byte[])result;

            // Convert byte[] -> JSON string
            string json =
                System.Text.Encoding.UTF8.GetString(responseBytes);

            // Deserialize back to model; strictly, so an ErrorResponse (it has description)
            // does not pass for a BaseResponseDTO and takes the fallback
            try
            {
                return Newtonsoft.Json.JsonConvert
                    .DeserializeObject<Result<BaseResponseDTO>>(json, new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });
            }
            catch
            {
                // Any exception from the strict pass, including malformed JSON, leads here; if
                // this lenient pass also throws, the read item passes that exception on to the
                // caller of GetResponse.
                return Newtonsoft.Json.JsonConvert
                    .DeserializeObject<Result<ErrorResponse>>(json);
            }
        }

        /// <summary>
        /// Reads the first Batch row for the pair; gives null when there is none, otherwise the
        /// stored JSON deserialized as a ResponseDTO.
        /// </summary>
        private static ResponseDTO? GetTransactionData(
            SQLiteConnection conn,
            string id_terminal,
            string id_request)
        {
            using var cmd = new SQLiteCommand(@"
                    SELECT TransactionData
                    FROM Batch
                    WHERE Id_Request=@req AND Id_Terminal=@term
                    LIMIT 1;", conn);

            cmd.Parameters.AddWithValue("@req", id_request);
            cmd.Parameters.AddWithValue("@term", id_terminal);

            var result = cmd.ExecuteScalar();

            if (result == null)
                return null;

            byte[] transactionBytes = (byte[])result;

            // Convert byte[] -> JSON string
            string json =
                System.Text.Encoding.UTF8.GetString(transactionBytes);

            // Deserialize back to model
            return Newtonsoft.Json.JsonConvert
                .DeserializeObject<ResponseDTO>(json);
        }

        /// <summary>
        /// Picks the most recently inserted row for the terminal that has a response, by highest
        /// Id; with no such row it returns a failure built from the ResponseNotFound status texts
        /// in Language.Uk.
        /// </summary>
        private static Result? GetLastResultData(
            SQLiteConnection conn,
            string id_terminal)
        {
            using var cmd = new SQLiteCommand(@"
                    SELECT Response, Id_Request
                    FROM Responses
                    WHERE Id_Terminal=@term
                        AND Response IS NOT NULL
                    ORDER BY Id DESC
                    LIMIT 1;", conn);

            cmd.Parameters.AddWithValue("@term", id_terminal);

            using var reader = cmd.ExecuteReader();

            if (!reader.Read())
            {
                return Result.Fail(
                    new ErrorResponse
                    {
                        success = false,
                        code = TerminalStatuses.ResponseNotFound.Code(),
                        description = $"{TerminalStatuses.ResponseNotFound.Description(CommonClasses.Language.Uk)} => Last response for {id_terminal} not found in DB",
                        error = TerminalStatuses.ResponseNotFound.DescriptionAdditional(CommonClasses.Language.Uk)
                    });
            }

            // Id_Request is read so that a successful response lacking its own id can be labelled
            // with the request it answered.
            string id_request = reader["Id_Request"].ToString()!;
            byte[] responseBytes = (byte[])reader["Response"];

            // Convert byte[] -> JSON string
            string json =
                System.Text.Encoding.UTF8.GetString(responseBytes);

            // Deserialize back to model
            // Result<BaseResponseDTO>
            // Result<ErrorResponse> (read strictly as above)
            try
            {
                var result = Newtonsoft.Json.JsonConvert
                    .DeserializeObject<Result<BaseResponseDTO>>(json, new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });

                var data = result?.GetData<BaseResponseDTO>();

                // Only a blank id is replaced; an id already present in the JSON is kept.
                if (data != null && string.IsNullOrWhiteSpace(data.id))
                    data.id = id_request;

                return result;
            }
            catch
            {
                // Error responses fail the strict pass and come back as Result<ErrorResponse>
                // without the id fill-in.
                return Newtonsoft.Json.JsonConvert
                    .DeserializeObject<Result<ErrorResponse>>(json);
            }
        }

    }
}
