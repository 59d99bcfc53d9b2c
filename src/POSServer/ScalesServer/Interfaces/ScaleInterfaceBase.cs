/*
 * Shared base for scale drivers: it records which process holds a device and supplies a GetWeight
 * that drivers override. Ownership is a single string in processId. isLocked, processId and
 * isConnected are changed together under lockObject, so the first caller locks the device and
 * marks it connected, and only that caller or an empty id can release it. Drivers use the
 * DeviceManager field, which this class never assigns. The base GetWeight throws a
 * MethodIsNotSupported ScaleException.
 */
namespace POSServer.ScalesServer.Interfaces
{
    using CommonClasses;
    using CommonClasses.ClassesExtension;
    using CommonClasses.Devices;
    using CommonClasses.Logger;
    using CommonClasses.ScalesServer.Devices;
    using POSServer.ScalesServer.Exceptions;
    using POSServer.ScalesServer.Schemas.Request;
    using Serilog;
    using System;
    using System.Net.NetworkInformation;
    using System.Reflection;

    internal abstract class ScaleInterfaceBase : LoggerContext, IScaleInterface
    {
        public override string LogFileName { get => ""; }

        /// <summary>
        ///  флаг занятости устройства
        /// </summary>
        protected bool isLocked = false;

        private bool isConnected = false;
        /// <summary>
        /// Set to true on lock and false on unlock, but the setter also lets other code change it
        /// without taking lockObject.
        /// </summary>
        public bool Connected { get => isConnected; set => isConnected = value; }

        /// <summary>
        /// флаг занятости устройства
        /// </summary>
        public bool isDeviceLocked => isLocked;
        /// <summary>
        /// ID устройства
        /// </summary>
        public string Id { get; set; } = string.Empty;

        public ScaleDeviceDTO ScaleDevice { get; }

        private object lockObject = new object();
        /// <summary>
        /// ID процесса который вызвал блокировку
        /// </summary>
        protected string processId { get; set; } = string.Empty;

        protected DeviceManager DeviceManager;

        /// <summary>
        /// Конструктор экземпляра базового класса весов
        /// </summary>
        /// <param name="scaleDevice">Параметры устройства</param>
        /// <exception cref="ArgumentNullException">Пустая ссылка на устройство</exception>
        protected ScaleInterfaceBase(ScaleDeviceDTO scaleDevice)
        {
            // A null device is rejected here, so ScaleDevice, which is assigned only in this
            // constructor, is never null afterwards.
            this.ScaleDevice = scaleDevice ?? throw new ArgumentNullException(nameof(scaleDevice));
        }

        public bool LockDevice(string idProcess)
        {
            bool blLock = false;
            // A null or empty id can neither take nor confirm the lock and gets false.
            if (string.IsNullOrEmpty(idProcess))
            {
                return blLock;
            }
            lock (lockObject)
            {
                // Locking again with the current owner's id returns true and changes nothing, so
                // the lock is re-entrant per id; any other id gets false.
                if (isLocked)
                {
                    blLock = processId.Equals(idProcess);
                }
                else
                {
                    isLocked = true;
                    processId = idProcess;
                    isConnected = true;
                    blLock = true;
                }
            }
            return blLock;
        }

        public bool LockDevice(string idProcess, string idOperation)
        {
            bool blLock = false;
            // The request is refused only when both ids are empty; otherwise idProcess alone
            // decides ownership, exactly as in the single-argument overload.
            if (string.IsNullOrEmpty(idProcess) && string.IsNullOrEmpty(idOperation))
            {
                return blLock;
            }
            lock (lockObject)
            {
                if (isLocked)
                {
                    blLock = processId.Equals(idProcess);
                }
                else
                {
                    isLocked = true;
                    processId = idProcess;
                    isConnected = true;
                    blLock = true;
                }
            }
            return blLock;
        }

        public bool UnlockDevice(string idProcess)
        {
            lock (lockObject)
            {
                if (isLocked)
                {
                    // A null or empty id releases the lock whoever owns it; a different owner's id
                    // leaves the lock held.
                    if (processId.Equals(idProcess) || string.IsNullOrEmpty(idProcess))
                    {
                        isLocked = false;
                        this.processId = string.Empty;
                        this.isConnected = false;
                    }
                }
            }
            // True when the device ends up free, including when it was never locked.
            return !isLocked;
        }

        public virtual Result GetWeight(WeightRequest request = null)
        {
            string method = MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            // Drivers that support weighing override this; callers of the base version get a
            // thrown ScaleException rather than a Result.
            throw ScaleStatuses.MethodIsNotSupported.ToScaleException($"Command \"{method}\" not support.");
        }

    }
}
