/*
 * Maps device models or protocol types to a COM ProgID and creates that COM object, keeping the
 * outcome of the last creation in ErrorCode and ErrorMessage. Callers get a name from one of the
 * GetDriverName overloads, pass it to CreateDriver, and read ErrorCode when the result is null.
 */
using System;

using Serilog;

namespace CommonClasses.Drivers {
    public class Drivers : IDisposable
    {
        private DeviceModel deviceModel;

        /// <summary>
        /// Error state shared by the constructor and CreateDriver: 0 means success, 1 means the
        /// ProgID is not registered, and 9999 means object creation threw.
        /// </summary>
        private int error;  // set 0 if OK, or n if error conditions
        private string errorMsg;  // describes n if error conditions

        public int ErrorCode
        {
            get { return error; }
        }

        public string ErrorMessage
        {
            get { return errorMsg; }
        }

        public Drivers()
        {
            ErrorDataSet(0, string.Empty);
        }

        public void Dispose()
        {

        }

        private void ErrorDataSet(int _error, string _errorMsg)
        {
            error = _error;
            errorMsg = _errorMsg;
        }

        /// <summary>
        /// Compares the numeric OSVersion.Platform value with three PlatformID values and treats
        /// any match as a non-Windows host, where no COM object is created.
        /// </summary>
        private bool IsLinux()
        {
            int p = (int)System.Environment.OSVersion.Platform;
            return (p == 4) || (p == 6) || (p == 128);
        }

        /// <summary>
        /// Returns a ProgID only for DeviceModel.Ingenico_All and records that model in the
        /// deviceModel field. Any other model yields an empty string and leaves the field as it
        /// was.
        /// </summary>
        public string GetDriverName(DeviceType deviceType, DeviceModel _deviceModel)
        {
            string driverName = string.Empty;
            if (_deviceModel == DeviceModel.Ingenico_All)
            {
                deviceModel = _deviceModel;
                driverName = "ECRCommX.BPOS1Lib";
            }
            return driverName;
        }

        /// <summary>
        /// IngenicoBPOS and BPOS1_NO_CONFIRM both map to the same ProgID, so either protocol is
        /// driven by one COM class; other protocols give an empty string.
        /// </summary>
        public string GetDriverName(ProtocolType _protocolType)
        {
            string driverName = string.Empty;
            if (_protocolType == ProtocolType.IngenicoBPOS || _protocolType == ProtocolType.BPOS1_NO_CONFIRM)
            {
                driverName = "ECRCommX.BPOS1Lib";
            }
            return driverName;
        }

        /// <summary>
        /// Clears the error state first so that a success never reports an earlier failure. On a
        /// non-Windows host it returns null with ErrorCode still 0. An unknown ProgID gives null
        /// with code 1, and a failing activation gives null with code 9999 and the exception text.
        /// </summary>
        public object? CreateDriver(string ComObjectName)
        {

            string Str = "Creating driver object \"" + ComObjectName + "\"";
            Log.Information(Str);

            ErrorDataSet(0, string.Empty);

            if (IsLinux())
            {
                return null;
            }
            else
            {
                Type? objectType;
                objectType = Type.GetTypeFromProgID(ComObjectName);

                if (objectType == null)
                {
                    ErrorDataSet(1, "Driver not register");
                    return null;
                }
           
                try
                {
                    return Activator.CreateInstance(objectType);
                }
                catch (Exception ex)
                {
                    ErrorDataSet(9999, ex.Message);
                }
            }
            
            return null;
        }
        
        public string LoadPackageInstall(DeviceType deviceType, DeviceModel deviceModel)
        {
            string downloadPackageName = "";

            banks _bank = banks.none;
            switch (deviceType)
            {
                case DeviceType.privatbank:
                    _bank = banks.privat_bank;
                    break;
                case DeviceType.oschadbank:
                    _bank = banks.oschad_bank;
                    break;                
            }
            DeviceModel _deviceModel = deviceModel;
            string route = string.Format("bank/{0}/terminal_model/{1}", _bank, _deviceModel);
            return downloadPackageName;
        }

    }
}
