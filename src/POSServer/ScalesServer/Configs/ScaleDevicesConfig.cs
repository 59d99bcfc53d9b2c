/*
 * Holds the in-memory list of scale device records and loads it from, or saves it to, a JSON file.
 * LoadConfig swaps in the list read from a file. SaveConfig writes the list back and makes that
 * path the default for later saves. Records are keyed by Id: RegisterDevice gives a blank Id a new
 * GUID and Add replaces any record with the same Id, while lookups, deletion and filtered listing
 * match on Id or registration code.
 */
using CommonClasses.ScalesServer.Devices;
using CommonClasses.Serialization;
using Newtonsoft.Json;
using POSServer.ScalesServer.Exceptions;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;

namespace POSServer.ScalesServer.Configs
{
    class ScaleDevicesConfig
    {
        /// <summary>
        /// Returns the live list, not a copy; the lock covers only reading the reference, so
        /// changes made through the returned list are not guarded by lockDevices.
        /// </summary>
        public List<ScaleDeviceDTO> Devices
        {
            get
            {
                lock ( lockDevices)
                {
                    return devices;
                }
            }
        }
        public string FileConfig { get { return fileConfig; } }
        public int Count
        {
            get
            {
                lock (lockDevices)
                {
                    return devices.Count;
                }
            }
        }

        /// <summary>
        /// Guards replacing the list in LoadConfig and the Devices and Count reads; the other
        /// members lock on the list object itself.
        /// </summary>
        readonly object lockDevices = new object();
        List<ScaleDeviceDTO> devices = new List<ScaleDeviceDTO> ();
        string fileConfig = string.Empty;

        public ScaleDevicesConfig() {
            devices = new List<ScaleDeviceDTO>();
        }

        public ScaleDevicesConfig(string fname) {
            // The file is remembered even when it is missing or unreadable, so that SaveConfig
            // creates it; the list then stays empty.
            fileConfig = fname;
            LoadConfig(fname);
        }

        /// <summary>
        /// Returns true only when the file exists and parses. A missing file or bad JSON leaves the
        /// current list and path unchanged, and a JSON null gives an empty list.
        /// </summary>
        public bool LoadConfig(string fname)
        {
            var loaded = false;

            if (File.Exists(fname))
            {
                using (StreamReader r = new StreamReader(fname))
                {
                    try
                    {
                        JsonSerializerSettings jsonSettings = new JsonSerializerSettings { Formatting = Newtonsoft.Json.Formatting.Indented };
                        List<ScaleDeviceDTO>? _devices = JsonConvert.DeserializeObject<List<ScaleDeviceDTO>>(r.ReadToEnd(), jsonSettings);
                        lock (lockDevices)
                        {
                            devices = _devices ?? new List<ScaleDeviceDTO>();

                            string config = JsonConvert.SerializeObject(Devices, jsonSettings);
                            Log.Information($"Load devices > {config}");

                        }
                        fileConfig = fname;
                        loaded = true;
                    }
                    catch (Exception e)
                    {
                        Log.Fatal(e, "Unhandled exception");
                    }
                }
            }

            return loaded;
        }

        /// <summary>
        /// Writes to fname, or to the remembered path when fname is null. Returns false when
        /// neither is set or when any IO or serialization step throws; on success the written path
        /// becomes the new default.
        /// </summary>
        public bool SaveConfig(string? fname = null)
        {
            string file = fname ?? fileConfig;
            if (string.IsNullOrEmpty(file)) return false;

            try
            {
                if (!File.Exists(file))
                {
                    // A bare file name has no directory part, so no folder is created and the file
                    // goes to the working directory.
                    string? folder = Path.GetDirectoryName(file);
                    if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) Directory.CreateDirectory(folder);
                }

                using (StreamWriter w = new StreamWriter(file))
                {
                    JsonSerializerSettings jsonSettings = new JsonSerializerSettings { Formatting = Newtonsoft.Json.Formatting.Indented, ContractResolver = new FileSettingsContractResolver() };
                    string config = JsonConvert.SerializeObject(Devices, jsonSettings);
                    w.WriteLine(config);
                    w.Flush();
                    w.Close();
                }
                fileConfig = file;
            }
            catch (Exception e)
            {
                Log.Fatal(e, "Unhandled exception");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Exact, case-sensitive Id match; with duplicate Ids the first entry wins, and deviceDTO
        /// is null when the result is false.
        /// </summary>
        public bool IsFind(string device_id, out ScaleDeviceDTO deviceDTO)
        {
            deviceDTO = null;

            lock (devices)
            {
                deviceDTO = devices.FirstOrDefault(p => p.Id == device_id);

                return (deviceDTO != null);
            }
        }

        /// <summary>
        /// A null, empty or whitespace Id is replaced by a new GUID string; a given Id is kept, and
        /// any stored device with that Id is replaced.
        /// </summary>
        public string RegisterDevice(ScaleDeviceDTO device)
        {
            if (string.IsNullOrWhiteSpace(device.Id))
            {
                var newId = Guid.NewGuid();
                device.Id = newId.ToString();
            }
            Add(device);

            return device.Id;
        }

        /// <summary>
        /// Any entries with the same Id are removed first, so the device ends up once, at the end
        /// of the list.
        /// </summary>
        public void Add(ScaleDeviceDTO device)
        {
            lock (devices)
            {
                devices.RemoveAll(p => p.Id == device.Id);
                devices.Add(device);
            }
        }

        /// <summary>
        /// Returns true whether or not any entry matched; false only if RemoveAll throws.
        /// </summary>
        public bool Delete(string device_id)
        {
            lock (devices)
            {
                try
                {
                    devices.RemoveAll(p => p.Id == device_id);
                    return true;
                }
                catch (Exception e)
                {
                    Log.Fatal(e, "Unhandled exception");
                }
            }

            return false;
        }

        /// <summary>
        /// An unknown Id raises the DeviceIdNotFound scale exception, which is caught and logged
        /// here, so callers only see null.
        /// </summary>
        public ScaleDeviceDTO? GetDeviceConfig(string device_id)
        {
            lock (devices)
            {
                try
                {
                    var deviceDTO = devices.FirstOrDefault(p => p.Id == device_id);
                    if (deviceDTO == null) throw ScaleStatuses.DeviceIdNotFound.ToScaleException(device_id);

                    return deviceDTO;
                }
                catch (Exception e)
                {
                    Log.Fatal(e, "Unhandled exception");
                }

                return null;
            }
        }

        /// <summary>
        /// With no filter, returns every device. Otherwise keeps devices whose registration code is
        /// blank or contains the filter as an ordinal, case-sensitive substring: filter "AB" keeps
        /// "XABY" and "" but not "ab". The result is a new array.
        /// </summary>
        public ScaleDeviceDTO[] DevicesInfo(string? CodeRegistration = null)
        {
            lock (devices)
            {
                return (string.IsNullOrWhiteSpace(CodeRegistration) ? devices : devices.Where(cd => string.IsNullOrWhiteSpace(cd.CodeRegistation) || cd.CodeRegistation.Contains(CodeRegistration)).ToList()).ToArray();
            }
        }
    }
}
