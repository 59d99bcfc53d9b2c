/*
 * Finds USB serial devices on Windows through a WMI query on Win32_PnPEntity and keeps those the
 * terminals argument recognizes. For each entity it reads Name and HardwareID and splits VID and
 * PID out of the hardware ID with ParseVidPid. It then asks terminals.isFoundTerminals whether the
 * pair is known and builds a USBDeviceInfo with vendor and product descriptions and the COM port
 * from GetComPortFromName. Errors are swallowed: a failure while building one device drops only
 * that device, a failure in the query or enumeration ends the scan, and the devices collected so
 * far are returned.
 */
using CommonClasses.Devices.Search.USB;
using CommonClasses.Drivers;
using System;
using System.Collections.Generic;
using System.Management;
using CommonClasses.TerminalsData;
using System.Timers;
using System.Threading;

namespace CommonClasses.Devices.Utils.USB
{
    public static class USBUtils
    {
        public static List<USBDeviceInfo> GetUSBDevices(TerminalsData.Terminals terminals, CancellationToken cancellationToken)
        {
            List<USBDeviceInfo> DeviceList = new List<USBDeviceInfo>();

            try
            {
                // The LIKE pattern keeps only entities whose display name contains "(COM", meaning
                // those shown with a COM port suffix.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");

                // Cancellation is checked here and after each device, never partway through one. A
                // cancelled scan returns what it has so far instead of throwing.
                if (cancellationToken.IsCancellationRequested)
                    return DeviceList;

                foreach (ManagementObject device in searcher.Get())
                {
                    string? deviceName = device["Name"]?.ToString();
                    if (string.IsNullOrEmpty(deviceName)) continue;


                    object? hardwareId = device["HardwareID"];
                    if (hardwareId == null) continue;

                    // HardwareID is normally a string array, and its first entry is used. An empty
                    // array falls through to ToString(), which contains no VID_/PID_ parts, so vid
                    // and pid stay null.
                    string? hardwareIdStr = hardwareId is string[] arr && arr.Length > 0
                        ? arr[0].ToString()
                        : hardwareId.ToString();

                    string? deviceDescription = device["Description"]?.ToString();

                    (string? vid, string? pid) = ParseVidPid(hardwareIdStr);

                    // Only devices for which isFoundTerminals returns true are kept; its out value
                    // becomes DeviceName and feeds the Installed check below.
                    if (terminals.isFoundTerminals(vid, pid, out string? deviceExtendedName))
                    {
                        string? port = GetComPortFromName(deviceName);
                        try
                        {
                            // A missing VID or PID is shown as "Unknown" in the ids. DriverURL is
                            // built from the raw vid and pid values.
                            USBDeviceInfo deviceInfo = new USBDeviceInfo
                            {
                                VendorId = vid ?? "Unknown",
                                VendorDescription = terminals.getVendorDescription(vid),
                                DeviceId = pid ?? "Unknown",
                                DeviceDescription = terminals.getProductDescription(vid, pid),
                                Port = port,
                                DevicePortName = deviceName,
                                DeviceName = deviceExtendedName,
                                DriverURL = $"https://api.vendor.example/update-service/api/v1/driver/VID_{vid}/PID_{pid}/"
                            };

                            // PortNumber and Installed are set only when the extended name is
                            // non-blank, appears in the WMI name (case-sensitive Contains), and a
                            // port was parsed. Otherwise those fields keep their defaults.
                            if (!string.IsNullOrWhiteSpace(deviceExtendedName) && deviceName.Contains(deviceExtendedName) && !string.IsNullOrWhiteSpace(port))
                            {
                                // For example, "COM6" becomes "6" and then 6. A non-numeric
                                // remainder makes uint.Parse throw, and the catch below drops this
                                // device while the scan continues.
                                deviceInfo.PortNumber = uint.Parse(port.ToUpper().Replace("COM", ""));
                                deviceInfo.DriverStatus = Statuses.Installed;
                            }

                            DeviceList.Add(deviceInfo);
                        }
                        catch { }
                    }

                    if (cancellationToken.IsCancellationRequested)
                        return DeviceList;
                }
            }
            catch { }

            return DeviceList;
        }

        /// <summary>
        /// Витягує VID і PID з рядка HardwareID
        /// </summary>
        static (string? vid, string? pid) ParseVidPid(string deviceId)
        {
            string? vid = null;
            string? pid = null;

            // Splitting on '&' and '\' turns "USB\VID_1A86&PID_7523&REV_0264" into USB, VID_1A86,
            // PID_7523, REV_0264, giving vid "1A86" and pid "7523". If a prefix repeats, the later
            // part wins.
            string[] parts = deviceId.Split('&', '\\');
            foreach (var part in parts)
            {
                if (part.StartsWith("VID_", StringComparison.OrdinalIgnoreCase))
                    vid = part.Substring(4);
                if (part.StartsWith("PID_", StringComparison.OrdinalIgnoreCase))
                    pid = part.Substring(4);
            }

            return (vid, pid);
        }

        /// <summary>
        /// Повертає номер COM-порту з рядка типу "USB-SERIAL CH340 (COM6)"
        /// </summary>
        static string? GetComPortFromName(string name)
        {
            // For "USB-SERIAL CH340 (COM6)", start is 18, just after the "(", and end is 22, so
            // "COM6" is returned. With no "(COM", IndexOf gives -1 and start becomes 0, so the
            // result is null.
            int start = name.IndexOf("(COM") + 1;
            int end = name.IndexOf(")", start);
            if (start > 0 && end > 0)
                return name.Substring(start, end - start); // "COM6"

            return null;
        }
    }
}
