/*
 * Scans every Plug and Play entity that WMI reports and keeps those whose hardware ID yields both
 * a vendor and a product ID and that either match the allowed terminal list or expose a COM port.
 * It then classifies the driver state of each kept device. USBDevicesCheck drives the scan:
 * GetComPort pulls the port from the display name, GetComPortNumber turns it into a number, and
 * MapErrorCodeToStatus converts the Configuration Manager error code into a Statuses value. Each
 * USBDeviceCheckResult pairs that status with a DeviceDataUSB record whose descriptions come from
 * the Terminals lookups.
 */
using System;
using System.Collections.Generic;
using System.Management;

using CommonClasses.TerminalsData;

namespace CommonClasses.Drivers.POSDevice
{
    /// <summary>
    /// One entry of a device scan. ErrorCode defaults to 0, and USBDevicesCheck sets only
    /// DriverStatus and Device.
    /// </summary>
    public class USBDeviceCheckResult
    {
        public Statuses DriverStatus { get; set; }
        public DeviceDataUSB Device { get; set; }

        public int ErrorCode { get; set; } = 0;
        public string ErrorMessage { get; set; }
        public string ErrorDescription { get; set; }
    }

    public class VerifyDriverWindows
    {
        /// <summary>
        /// Returns the text from just after the parenthesis of "(COM" up to the next ')'; for
        /// example, "USB Serial Device (COM3)" gives "COM3". When "(COM" is absent, IndexOf returns
        /// -1, startIndex becomes 0 and the method returns null; a missing ')' also gives null.
        /// </summary>
        private static string GetComPort(string name)
        {
            int startIndex = name.IndexOf("(COM") + 1;
            int endIndex = name.IndexOf(")", startIndex);
            if (startIndex > 0 && endIndex > 0)
                return name.Substring(startIndex, endIndex - startIndex);
            else
                return null;
        }

        /// <summary>
        /// Trims spaces, upper-cases the text and parses the digits after a "COM" prefix. For
        /// example, " com12" gives 12, while null, empty, "COM" alone or "LPT1" give null.
        /// </summary>
        private static uint? GetComPortNumber(string? portName)
        {
            if (string.IsNullOrEmpty(portName))
                return null;

            portName = portName.ToUpper().Trim();

            if (portName.StartsWith("COM") &&
                uint.TryParse(portName.Substring(3), out uint number))
            {
                return number;
            }

            return null;
        }

        /// <summary>
        /// Groups Configuration Manager problem codes into coarser statuses. Only 0 counts as
        /// Installed, and any code not listed maps to Unknown.
        /// </summary>
        private static Statuses MapErrorCodeToStatus(int errorCode)
        {
            switch (errorCode)
            {
                case 0:
                    return Statuses.Installed;
                case 28:
                case 32:
                    return Statuses.NotInstalled;
                case 10: // CM_PROB_FAILED_START
                case 37: // CM_PROB_FAILED_DRIVER_ENTRY
                case 43:
                    return Statuses.WrongDriver;
                case 18: // Error is code 0x12
                case 31:
                case 33:
                    return Statuses.InstallFailed;
                case 19: // CM_PROB_REGISTRY
                case 22: // CM_PROB_DISABLED
                    return Statuses.Disabled;
                               
                default:
                    return Statuses.Unknown;
            }
        }

        /// <summary>
        /// A device is reported only when it has a name, a PNPDeviceID and a HardwareID, and both
        /// VID and PID could be read from it. The vendor and product description lookups run for
        /// every reported device.
        /// </summary>
        public static List<USBDeviceCheckResult> USBDevicesCheck(TerminalsData.Terminals terminals) {

            List<USBDeviceCheckResult> resultList = new List<USBDeviceCheckResult>();

            Statuses status = Statuses.Unknown;

            // The query enumerates all PnP entities, not only USB ones; the VID/PID filter below
            // narrows them. The searcher is disposed when the scan ends.
            using (var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity"))
            {
                foreach (ManagementObject? device in searcher.Get())
                {
                    var name = device.GetPropertyValue("Name") as string;
                    var pnpDeviceID= device["PNPDeviceID"] as string;
                    var hardwareIdValue =  device.GetPropertyValue("HardwareID");

                    if(!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(pnpDeviceID) && hardwareIdValue != null)
                    {
                        var description = device.GetPropertyValue("Description");
                       
                        string VID_Value = string.Empty;
                        string PID_Value = string.Empty;
                        
                        // HardwareID arrives either as one string or as a string array; for an
                        // array only the first entry is parsed, and an empty array leaves VID and
                        // PID empty so the device is skipped.
                        if (hardwareIdValue is string _hardwareIdValue)
                        {
                            TerminalsData.Terminals.GetVidPidFromHardwareId(_hardwareIdValue, out VID_Value, out PID_Value);
                        }
                        else if (hardwareIdValue is string[] _hardwareIdValueAsArray)
                        {
                            if (_hardwareIdValueAsArray.Length > 0)
                            {
                                TerminalsData.Terminals.GetVidPidFromHardwareId(_hardwareIdValueAsArray[0], out VID_Value, out PID_Value);
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(VID_Value) && !string.IsNullOrWhiteSpace(PID_Value))
                        {
                            // vend_prod по списку разресинных устройств
                            bool isFoundTerminals = terminals.isFoundTerminals(VID_Value, PID_Value, out string deviceName);

                            //Находим серийные (COM) порты
                            string portCOM = GetComPort(name);

                            // Проеряем соответствует ли устройство списку разрешенных
                            if (isFoundTerminals || (!string.IsNullOrWhiteSpace(portCOM)))
                            {

                                // Нужно проверить свойства драйвера, если драйвер не установлен, то он не подставит свое имя и свойства не будут получены

                                // Определяем статус драйвера этого устройства
                                var codeError = device["ConfigManagerErrorCode"];
                                // A missing ConfigManagerErrorCode becomes -1, which
                                // MapErrorCodeToStatus turns into Unknown.
                                Statuses deviceASUPStatus = MapErrorCodeToStatus(codeError != null ? Convert.ToInt32(codeError) : -1);

                                if (isFoundTerminals)
                                {
                                    // An allowed terminal that exposes no COM port is reported as
                                    // InstallFailed even when its driver state is Installed; any
                                    // other driver state is passed through unchanged.
                                    if (string.IsNullOrWhiteSpace(portCOM))
                                    {
                                        status = (deviceASUPStatus == Statuses.Installed) ? Statuses.InstallFailed : deviceASUPStatus;
                                    }
                                    else
                                    {
                                        // When the terminal list supplies a device name, the
                                        // port's display name must start with it, ignoring case.
                                        // For example, an expected "ABC" against "USB Serial
                                        // Device (COM5)" gives WrongDriver. An empty deviceName
                                        // skips this check and uses the driver state.
                                        if (!string.IsNullOrWhiteSpace(deviceName) && 
                                            !name.StartsWith(deviceName, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // port not match driver
                                            status = Statuses.WrongDriver;
                                        }
                                        else
                                        {
                                            status = deviceASUPStatus;
                                        }
                                    }
                                }
                                else
                                {
                                    if (string.IsNullOrWhiteSpace(portCOM))
                                    {
                                        status = Statuses.NotInstalled;
                                    }
                                    else
                                    {
                                        // A COM-port device that is not on the allowed list is
                                        // reported as WrongDriver whatever its driver state is.
                                        status = Statuses.WrongDriver;
                                    }
                                }
                               
                                // PortNumber is derived from Port, so both are null for a device
                                // that qualified only through the allowed list.
                                var drivers = new USBDeviceCheckResult() {
                                    DriverStatus = status,
                                    Device = new DeviceDataUSB()
                                    {
                                        VendorId = VID_Value,
                                        VendorDescription = terminals.getVendorDescription(VID_Value),
                                        DeviceId = PID_Value,
                                        DeviceDescription = terminals.getProductDescription(VID_Value, PID_Value),

                                        PnpDeviceId = pnpDeviceID,
                                        Port = portCOM,
                                        PortNumber = GetComPortNumber(portCOM),

                                        DevicePortName = name,
                                        DeviceName = deviceName
                                    }
                                }; 
                                resultList.Add(drivers);
                            }
                        }
                    }
                }
            }

            return resultList;
        }
    }
}
