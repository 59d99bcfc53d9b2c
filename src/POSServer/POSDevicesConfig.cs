/*
 * Keeps registered payment terminals in memory, keyed by device id, and loads them from a JSON
 * file when constructed. Save writes them back; RegisterDevice, Delete and SetDeviceConnected
 * change only memory until Save is called. A second map ties each device id to a list of external
 * client connections. BroadcastToDeviceClients sends a message to the connected clients in a
 * device's list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Serialization;
using CommonClasses.TransportProtocol.ExternalClientConnect;
using Newtonsoft.Json;
using Serilog;

namespace POSServer
{
    /// <summary>
    /// Registered payment terminals, kept in memory and saved as JSON, with the external clients (WebSocket) that follow each device.
    /// </summary>
    internal class POSDevicesConfig : IDevicesConfig<POSDeviceDTO>
    {
        /// <summary>
        /// Guards only the devices map; externalClients is locked on the dictionary itself, so the
        /// two maps are never held together.
        /// </summary>
        private readonly object lockDevice = new object();
        private readonly Dictionary<string, POSDeviceDTO> devices = new Dictionary<string, POSDeviceDTO>();
        private readonly Dictionary<string, List<IExternalClientConnect>> externalClients = new Dictionary<string, List<IExternalClientConnect>>();

        public string ConfigFile { get; }

        public IReadOnlyCollection<POSDeviceDTO> Devices
        {
            // Returns a new list on each read, so callers can enumerate while other threads
            // register or delete; the DTO objects in it are the same instances as in the map.
            get { lock (lockDevice) return devices.Values.ToList(); }
        }

        IReadOnlyCollection<IDevice> IDevicesConfig.Devices => Devices;

        public POSDevicesConfig(string fileConfig)
        {
            ConfigFile = fileConfig;
            // A missing file makes Load return false, so the config starts empty instead of
            // throwing.
            Load();
        }

        public bool Load()
        {
            if (!File.Exists(ConfigFile))
                return false;
            try
            {
                List<POSDeviceDTO> loaded = JsonConvert.DeserializeObject<List<POSDeviceDTO>>(File.ReadAllText(ConfigFile));
                // A file holding JSON null gives null here and leaves the current devices as they
                // were.
                if (loaded == null)
                    return false;
                lock (lockDevice)
                {
                    // Clearing first makes a load replace the whole set; null entries are skipped,
                    // and a repeated id keeps the entry that comes last.
                    devices.Clear();
                    foreach (var device in loaded.Where(d => d != null))
                        devices[device.Id] = device;
                }
                Log.Information("Load devices > " + JsonConvert.SerializeObject(Devices));
                return true;
            }
            catch (Exception ex)
            {
                // Read or parse errors are logged and reported as false instead of being thrown.
                Log.Fatal(ex, "Unhandled exception");
                return false;
            }
        }

        public bool Save()
        {
            try
            {
                string folder = Path.GetDirectoryName(ConfigFile);
                // A bare file name has no folder part, so nothing is created and the file goes to
                // the current directory.
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                // Writes the Devices snapshot through FileSettingsContractResolver, with enums as
                // their names instead of numbers.
                File.WriteAllText(ConfigFile, JsonConvert.SerializeObject(Devices, Formatting.Indented, new JsonSerializerSettings
                {
                    ContractResolver = new FileSettingsContractResolver(),
                    Converters = new List<JsonConverter> { new Newtonsoft.Json.Converters.StringEnumConverter() }
                }));
                return true;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                return false;
            }
        }

        public bool DeviceExists(string deviceId) => GetDeviceById(deviceId) != null;

        public POSDeviceDTO GetDeviceById(string deviceId)
        {
            // Null or empty ids return null without taking the lock.
            if (string.IsNullOrEmpty(deviceId))
                return null;
            lock (lockDevice)
                return devices.TryGetValue(deviceId, out POSDeviceDTO device) ? device : null;
        }

        public bool TryGetDeviceById(string deviceId, out POSDeviceDTO device)
        {
            device = GetDeviceById(deviceId);
            return device != null;
        }

        /// <summary>
        /// Adds the device or replaces the one with its id; a blank id gets a new GUID.
        /// </summary>
        public string RegisterDevice(POSDeviceDTO device)
        {
            // Whitespace counts as blank, so an Id of "  " is replaced by a new GUID, written into
            // the caller's DTO as well.
            if (string.IsNullOrWhiteSpace(device.Id))
                device.Id = Guid.NewGuid().ToString();
            lock (lockDevice)
                devices[device.Id] = device;
            return device.Id;
        }

        public bool Delete(string deviceId)
        {
            lock (lockDevice)
                return deviceId != null && devices.Remove(deviceId);
        }

        /// <summary>
        /// With a registration code, the devices without one and those whose code contains it.
        /// </summary>
        public POSDeviceDTO[] DevicesInfo(string codeRegistration = null)
        {
            // Contains is ordinal and case-sensitive. With "AB", a device coded "XABY" matches,
            // one coded "CD" does not, and one with no code always matches.
            return Devices.Where(d => string.IsNullOrWhiteSpace(codeRegistration) || string.IsNullOrWhiteSpace(d.CodeRegistation) || d.CodeRegistation.Contains(codeRegistration)).ToArray();
        }

        public bool RegisterExternalClient(string deviceId, IExternalClientConnect client)
        {
            // The device must be registered at this moment; Delete does not remove a device's
            // client list.
            if (!DeviceExists(deviceId) || client == null)
                return false;
            lock (externalClients)
            {
                if (!externalClients.TryGetValue(deviceId, out var clients))
                    externalClients[deviceId] = clients = new List<IExternalClientConnect>();
                // A client registered twice is kept once.
                if (!clients.Contains(client))
                    clients.Add(client);
            }
            return true;
        }

        public void UnregisterExternalClient(string deviceId, IExternalClientConnect client)
        {
            lock (externalClients)
            {
                if (deviceId != null && externalClients.TryGetValue(deviceId, out var clients))
                    clients.Remove(client);
            }
        }

        public void BroadcastToDeviceClients(string deviceId, string message)
        {
            IExternalClientConnect[] clients;
            lock (externalClients)
                clients = externalClients.TryGetValue(deviceId, out var list) ? list.Where(c => c.IsConnected).ToArray() : Array.Empty<IExternalClientConnect>();
            foreach (var client in clients)
                _ = client.SendAsync(message);
        }

        public void SetDeviceConnected(string deviceId, TerminalStatuses status)
        {
            POSDeviceDTO device = GetDeviceById(deviceId);
            if (device == null)
                return;
            device.Status = status;
            // Only Success counts as connected; any other status marks the device disconnected.
            device.Connected = status == TerminalStatuses.Success;
        }
    }
}
