/*
 * Keeps an in-memory registry of payment devices keyed by device id. It loads the registry from a
 * JSON file, saves it back, and serves lookups, inserts, replacements and filtered listings. Every
 * access to the dictionary happens under lockDevice. Add takes that lock itself and is also called
 * from LoadConfig while the lock is already held; this works because a C# lock is reentrant on the
 * same thread. The fname constructor stores the path in fileConfig, which SaveConfig writes to, so
 * a registry built with the parameterless constructor cannot be saved until fileConfig is set.
 */
using Serilog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Terminals;

namespace CommonClasses
{
    /// <summary>
    /// Configuration for payment devices served by this POSServer.
    /// Device map access is serialized via `lockDevice`.
    /// Persistence is JSON via Newtonsoft.
    /// </summary>
    public class DeviceConfig
    {
        private readonly object lockDevice = new object();
        /// <summary>
        /// Maps device id to device settings. The getters return the stored DTO objects themselves,
        /// so changes made by callers show up in the map.
        /// </summary>
        private Dictionary<string, DeviceDTO> POSTerminals = new Dictionary<string, DeviceDTO>();
        public string fileConfig = string.Empty;

        public event Action<DeviceDTO> OnConnectionChanged;

        public DeviceConfig() { }

        public DeviceConfig(string fname)
        {
            fileConfig = fname;
            LoadConfig(fname);
        }

        public int Count
        {
            get { lock (lockDevice) return POSTerminals.Count; }
        }

        /// <summary>
        /// Reads the device registry from the JSON file at `fname` and
        /// replaces the in-memory map. Returns false if the
        /// file does not exist or is malformed. Legacy entries that
        /// still carry `model = Ingenico_Desk_3200` are normalized to
        /// `Ingenico_All` on load.
        /// </summary>
        public bool LoadConfig(string fname)
        {
            bool result = false;
            string jsonDataPOS;

            if (File.Exists(fname))
            {
                using (StreamReader sr = new StreamReader(fname))
                {
                    try
                    {
                        jsonDataPOS = sr.ReadToEnd();
                        // A malformed file throws here, before Clear, so the catch below returns
                        // false and the previous map stays as it was.
                        List<DeviceDTO> terminalLoaded = JsonConvert.DeserializeObject<List<DeviceDTO>>(jsonDataPOS);

                        // Deserialization gives null for JSON such as the literal null. The method
                        // then returns false without clearing the map.
                        if (terminalLoaded == null)
                            return false;

                        lock (lockDevice)
                        {
                            POSTerminals.Clear();

                            foreach (var t in terminalLoaded)
                            {
                                if (t != null)
                                {
                                    if (t.model == DeviceModel.Ingenico_Desk_3200)
                                        t.model = DeviceModel.Ingenico_All;

                                    // An entry saved without a protocol gets the protocol that is
                                    // derived from its model.
                                    if (t.protocol == ProtocolType.None) t.protocol = Terminals.Terminals.GetProtocolType(t.model);

                                    // Entries that share an id overwrite each other, so the last
                                    // one in the file wins.
                                    this.Add(t.id, t);
                                }
                            }
                        }
                        Log.Information("Load devices > " + JsonConvert.SerializeObject(this.POSTerminals));
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal(ex, "Unhandled exception");
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Serializes the current device map to the JSON file set as
        /// fileConfig. The `connected` flag is reset before saving.
        /// Enums are emitted as strings. Returns false when fileConfig
        /// is unset or on any I/O / serialization error.
        /// </summary>
        public bool SaveConfig()
        {
            if (String.IsNullOrEmpty(fileConfig))
                return false;

            try
            {
                if (!File.Exists(fileConfig))
                {
                    var sessDir = System.IO.Path.GetDirectoryName(fileConfig);
                    if (!Directory.Exists(sessDir))
                        Directory.CreateDirectory(sessDir);
                }

                List<DeviceDTO> terminals = new List<DeviceDTO>();

                lock (lockDevice)
                {
                    // The lambda sets connected on the stored objects themselves. After a save
                    // every device therefore reads as disconnected in memory too, not only in the
                    // file.
                    terminals = POSTerminals.Values
                                .Select(d => { d.connected = false; return d; })
                                .ToList();
                }

                var json = JsonConvert.SerializeObject(
                    terminals,
                    Formatting.None,
                    new JsonSerializerSettings
                    {
                        Converters = new List<JsonConverter> { new Newtonsoft.Json.Converters.StringEnumConverter() }
                    });

                // Replaces the whole file with a compact one-line JSON array.
                File.WriteAllText(fileConfig, json);
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                return false;
            }

            return true;
        }


        /// <summary>
        /// Returns null for an empty or unknown id instead of throwing, unlike GetDeviceConfig.
        /// </summary>
        public DeviceDTO GetDevice(string device_id)
        {
            if (String.IsNullOrEmpty(device_id))
                return null;

            lock (lockDevice)
            {
                return POSTerminals.ContainsKey(device_id) ? POSTerminals[device_id] : null;
            }
        }


        /// <summary>
        /// A blank id is replaced by a new GUID string, which is written back into the DTO. If the
        /// id is already registered, the new device silently replaces the old one.
        /// </summary>
        public string RegisterDevice(DeviceDTO device)
        {
            if (String.IsNullOrWhiteSpace(device.id))
                device.id = Guid.NewGuid().ToString();

            Add(device.id, device);

            return device.id;
        }


        public void Add(string device_id, DeviceDTO config)
        {
            lock (lockDevice)
            {
                POSTerminals[device_id] = config;
            }
        }

        public bool Delete(string device_id)
        {
            lock (lockDevice)
            {
                return POSTerminals.Remove(device_id);
            }
        }


        /// <summary>
        /// An unknown id throws the service exception built from DeviceIdNotFound, with the id as
        /// its error text.
        /// </summary>
        public DeviceDTO GetDeviceConfig(string device_id)
        {
            lock (lockDevice)
            {
                if (!POSTerminals.TryGetValue(device_id, out DeviceDTO config))
                    throw TerminalStatuses.DeviceIdNotFound.GetServiceCommandException(device_id);
                return config;
            }
        }

        /// <summary>
        /// Replaces only a device whose id is already registered. A new id is refused with false
        /// rather than added.
        /// </summary>
        public bool SetDeviceConfig(DeviceDTO config)
        {
            lock (lockDevice)
            {
                if (POSTerminals.ContainsKey(config.id) != true)
                    return false;

                POSTerminals[config.id] = config;
                return true;
            }
        }


        /// <summary>
        /// With a non-blank code, keeps devices whose codeRegistation contains the code as a
        /// substring, plus every device with no code. For example, "12" keeps "A123" and a blank
        /// entry but drops "B45". The array is built inside the lock, so it is a snapshot of the
        /// map.
        /// </summary>
        public DeviceDTO[] POSTerminalsInfo(string CodeRegistration = null)
        {
            lock (lockDevice)
            {
                var terminals = POSTerminals.Values.AsEnumerable();
                if (!string.IsNullOrWhiteSpace(CodeRegistration))
                    terminals = terminals.Where(cd => string.IsNullOrWhiteSpace(cd.codeRegistation) || cd.codeRegistation.Contains(CodeRegistration));
                return terminals.ToArray();
            }
        }


        public void SetDeviceConnected(string deviceId, TerminalStatuses terminalStatuses)
        {
        }
    }
}
