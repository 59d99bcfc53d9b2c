/*
 * Base for POS terminal drivers that holds a process-level lock on the device and gives default
 * implementations of the IPOSInterface commands. LockDevice and UnlockDevice update isLocked,
 * id_process, id_operation and connected together under lockObject. A device is therefore claimed
 * by one process or operation at a time, and re-locking by the holder succeeds. Each command
 * method logs its name and throws MethodIsNotSupported unless a derived class overrides it.
 */
using CommonClasses.Devices.POSTerminal.Statuses;
using System;
using System.Reflection;
using CommonClasses;
using CommonClasses.Logger;
using Serilog;

namespace POSServer.POSTerminals
{
    abstract class POSInterfaceBase : LoggerContext, POSServer.Interface.IPOSInterface
    {
        public override string LogFileName { get => ""; }

        /// <summary>
        /// Set true by a successful lock and false by a successful unlock, so it follows the lock
        /// state rather than a live connection check.
        /// </summary>
        public bool connected { get; set; }
        protected bool isLocked = false;
        /// <summary>
        /// Read without taking lockObject, so the value can change right after it is returned.
        /// </summary>
        public bool isDeviceLocked => isLocked;
        public CommonClasses.Result lastOperationResult { get; set; } = null;

        /// <summary>
        /// Guards isLocked and both id fields; every read-modify-write of the lock state happens
        /// inside a lock on this object.
        /// </summary>
        private object lockObject = new object();

        /// <summary>
        /// Cleared to empty by a successful unlock and left unchanged by the one-argument
        /// LockDevice.
        /// </summary>
        public string idLastOperation =>  id_operation;

        public string id { get; set; } = string.Empty;
        protected string id_process { get; set; }= string.Empty;
        protected string id_operation { get; set; } = string.Empty;


        public POSInterfaceBase()
        {

        }

        public bool LockDevice(string idProcess)
        {
            bool result = false;
            // An empty or null process id never locks, even when the device is free.
            if (string.IsNullOrEmpty(idProcess) == true)
                return result;
            lock (lockObject)
            {
                if (isLocked == true)
                {
                    // The lock is re-entrant for the current holder: locking again with the same
                    // process id returns true, while any other id returns false and leaves the
                    // state untouched.
                    result = id_process.Equals(idProcess);
                }
                else
                {
                    isLocked = true;
                    id_process = idProcess;
                    connected = true;
                    result = true;
                }
            }
            return result;
        }
        public bool LockDevice(string idProcess, string idOperation)
        {
            bool result = false;
            // Refused only when both ids are empty; one non-empty id is enough to try.
            if (string.IsNullOrEmpty(idProcess) == true && string.IsNullOrEmpty(idOperation) == true)
                return result;
            lock (lockObject)
            {
                if (isLocked == true)
                {
                    // Either id matching the holder grants access: with the device locked by
                    // ("P1","O1"), a call with ("P2","O1") returns true.
                    result = id_process.Equals(idProcess) || id_operation.Equals(idOperation);
                }
                else
                {
                    isLocked = true;
                    // Null ids are stored as empty strings so that later Equals calls on these
                    // fields have a non-null receiver.
                    id_process = idProcess ?? string.Empty;
                    id_operation = idOperation ?? string.Empty;
                    connected = true;
                    result = true;
                }
            }
            return result;
        }

        public bool UnlockDevice(string idProcess)
        {
            // Passing null as the operation id means only the process id can match, unless the
            // process id itself is empty.
            return UnlockInternal(idProcess, null);
        }

        public bool UnlockDevice(string idProcess, string idOperation)
        {
            return UnlockInternal(idProcess, idOperation);
        }

        private bool UnlockInternal(string idProcess, string idOperation)
        {
            lock (lockObject)
            {
                if (!isLocked)
                    return true; // Already unlocked

                if (!CanUnlock(idProcess, idOperation))
                    return false;

                // Unlock resets the whole lock state at once, so the next LockDevice from any
                // process succeeds.
                isLocked = false;
                id_process = string.Empty;
                id_operation = string.Empty;
                connected = false;
                return true;
            }
        }

        private bool CanUnlock(string idProcess, string idOperation)
        {
            // idProcess null or empty -> force unlock
            if (string.IsNullOrEmpty(idProcess)) return true; 
            // Ordinal comparison via ==; with the device locked by ("P1","O1"),
            // UnlockDevice("P2","O1") succeeds but UnlockDevice("P2") fails.
            if (id_process == idProcess) return true;
            // An empty operation id never matches, so unlocking by operation needs a real id.
            if (!string.IsNullOrEmpty(idOperation) && id_operation == idOperation) return true;
            return false;
        }

        /// <summary>
        /// Like every command method below, this gets its own name through reflection, logs it and
        /// throws MethodIsNotSupported with a message naming it; for Ping the message reads Command
        /// "Ping" not support.
        /// </summary>
        public virtual Result DriverProtocolInformation()
        {
            // The null-conditional keeps a missing method record from throwing here; the name then
            // logs as empty.
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual Result IsDriverInstalled()
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual Result DriverProtocolInstall()
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        /// <summary>
        /// Ping in this base never reaches a terminal, so a driver needs its own override for the
        /// health check to work.
        /// </summary>
        public virtual Result Ping()
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO GetInfo()
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual Result GetTerminalInfo()
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }


        /// <summary>
        /// GetAcquirers and GetMerchants both return Merchants and fail the same way unless
        /// overridden.
        /// </summary>
        public virtual Merchants GetAcquirers()
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual Merchants GetMerchants()
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        /// <summary>
        /// TransactionStatus defaults to TransactionType.Purchase when no type is given; the base
        /// ignores both arguments.
        /// </summary>
        public virtual BaseResponseDTO TransactionStatus(uint idTransaction, TransactionType transactionType = TransactionType.Purchase)
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        /// <summary>
        /// Purchase, Refund and Void take DTOs that the base never reads; the exception is raised
        /// before any validation.
        /// </summary>
        public virtual BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO Refund(PerformVoidDTO value)
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO Void(PerformVoidDTO value)
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        /// <summary>
        /// Batch and settlement commands take an optional merchant_id that the base ignores.
        /// </summary>
        public virtual BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO Settlement(string merchant_id = "")
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO PrintLastSettleCopy(string merchant_id = "")
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        /// <summary>
        /// BreakCurrentCommand also throws here, so a caller cannot cancel a running command on a
        /// driver that does not override it.
        /// </summary>
        public virtual Result BreakCurrentCommand()
        {
            var method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw POSServer.ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
    }
}
