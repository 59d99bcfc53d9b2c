/*
 * WMI helpers that enumerate Plug and Play entities whose name contains "(COM" and turn them into
 * DeviceDataUSB records. The COM port comes from the display name, and the vendor and product
 * parts come from the hardware ID. GetUSBDevices supplies the snapshots that USBDeviceTracker
 * compares by DeviceID.
 */
using System;
using System.Collections.Generic;
using CommonClasses;
using CommonClasses.TerminalsData;
using Serilog;
using System.Management;

namespace CommonClasses.Devices.Search
{
    internal static class USBDevices
    {
        /// <summary>
        /// Returns the text between "(COM" and the next ")", without the parentheses: "USB Serial
        /// Port (COM3)" gives "COM3". When "(COM" is absent, IndexOf gives -1, start becomes 0 and
        /// null is returned.
        /// </summary>
        private static string? GetComPortFromName(string name)
        {
            var start = name.IndexOf("(COM") + 1;
            var end = name.IndexOf(")", start);
            if (start > 0 && end > 0)
            {
                return name.Substring(start, end - start);
            }
            return null;
        }

        /// <summary>
        /// Splits the hardware ID on '&amp;' from the first "VID" onward and keeps the prefixed
        /// parts: "USB\VID_1A2B&amp;PID_3C4D&amp;REV_0100" yields "VID_1A2B" and "PID_3C4D".
        /// Matching is case-sensitive, and the result is true whenever "VID" occurs, even if no
        /// part starts with "VID_".
        /// </summary>
        public static bool GetVidPidFromHardwareId(string hardwareId, out string vid, out string pid)
        {
            var res = false;
            vid = string.Empty;
            pid = string.Empty;

            if (!string.IsNullOrWhiteSpace(hardwareId))
            {
                var vidIndex = hardwareId.IndexOf("VID");

                if (vidIndex != -1)
                {
                    var parts = hardwareId.Substring(vidIndex).Split('&');
                    foreach (var part in parts)
                    {
                        if (part.StartsWith("VID_"))
                            vid = part;
                        else if (part.StartsWith("PID_"))
                            pid = part;
                    }

                    res = true;
                }
            }
            return res;
        }

        public static List<DeviceDataUSB> GetCOMUSBDevices()
        {
            var res = new List<DeviceDataUSB>();

            try
            {
                var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");

                foreach (ManagementObject obj in searcher.Get())
                {
                    var hardwareIdProp = obj.GetPropertyValue("HardwareID");

                    if (hardwareIdProp != null)
                    {
                        var comPort = obj.GetPropertyValue("Name") as string;
                        var description = obj.GetPropertyValue("Description");
                        var vendorId = string.Empty;
                        var productId = string.Empty;

                        // WMI may return HardwareID as a single string or as an array. For an
                        // array, only the first entry is parsed.
                        if (hardwareIdProp is string s)
                        {
                            GetVidPidFromHardwareId(s, out vendorId, out productId);
                        }
                        else if (hardwareIdProp is string[] hardwareIds)
                        {
                            if (hardwareIds.Length > 0)
                                GetVidPidFromHardwareId(hardwareIds[0], out vendorId, out productId);
                        }

                        var port = GetComPortFromName(comPort);

                        try
                        {
                            var device = new DeviceDataUSB
                            {
                                VendorId = vendorId,
                                DeviceId = productId,
                                Port = port,
                                DevicePortName = comPort
                            };

                            res.Add(device);
                            // This break and the one in the catch block both end the scan at the
                            // first entry that has a HardwareID, so the list holds at most one
                            // device.
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log.Fatal(ex.Message);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message);
            }

            return res;
        }
        public static List<DeviceDataUSB> GetUSBDevices()
        {
            var res = new List<DeviceDataUSB>();
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");

                foreach (ManagementObject device in searcher.Get())
                {
                    // Entries without a PNPDeviceID are skipped. A missing Name becomes "Unknown",
                    // for which GetComPortFromName returns a null Port.
                    var pnpDeviceId = device["PNPDeviceID"];
                    if (pnpDeviceId != null)
                    {
                        var device1 = new DeviceDataUSB
                        {
                            DeviceName = device["Name"]?.ToString() ?? "Unknown",
                            DeviceId = device["DeviceID"]?.ToString() ?? "Unknown",
                            DeviceDescription = device["Description"]?.ToString() ?? "Unknown"
                        };
                        device1.Port = USBDevices.GetComPortFromName(device1.DeviceName);
                        res.Add(device1);
                    }
                }
            }
            catch (Exception ex)
            {
                // On a WMI failure the error is written to the console, and the devices read
                // before it are returned, possibly none.
                Console.WriteLine($"Error retrieving initial USB devices: {ex.Message}");
            }
            return res;
        }
    }
}
