using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.Helpers;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Search;
using CommonClasses.Devices.Search.Core;
using CommonClasses.Devices.Search.Network;
using CommonClasses.Devices.Search.POS;
using CommonClasses.Devices.Search.USB;
using CommonClasses.Devices.Transport;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Localization;
using CommonClasses.SwaggerSchemas.Devices.POS;
using CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate;
using CommonClasses.Terminals;
using Newtonsoft.Json;
using Serilog;

namespace POSServer
{
    /// <summary>
    /// The commands behind the POS routes (HTTP and WebSocket).
    /// </summary>
    internal static class ServiceCommand
    {
        private static readonly object setupMapLock = new object();
        private static string setupMap;
        private static CommonClasses.TerminalsData.Terminals usbTerminals;

        /// <summary>
        /// The catalogue of the USB terminals (VID/PID) the USB search reports; read on first use.
        /// </summary>
        private static CommonClasses.TerminalsData.Terminals UsbTerminals
        {
            get
            {
                lock (setupMapLock)
                    return usbTerminals ??= new CommonClasses.TerminalsData.Terminals(Path.Combine(Program.applicationPath, "terminals.json"));
            }
        }

        private static Result Fail(TerminalStatuses status, string details = null)
        {
            return Result.Fail<ErrorResponse>(new ErrorResponse()
            {
                success = false,
                code = status.Code(),
                description = status.Description(Language.Uk) + (string.IsNullOrEmpty(details) ? "" : " > " + details),
                error = status.DescriptionAdditional(Language.Uk)
            });
        }

        private static Result Fail(Exception ex)
        {
            Log.Fatal(ex, "Unhandled exception");
            ExceptionAdditionalData data = ex.AdditionalData();
            return Result.Fail<ErrorResponse>(new ErrorResponse() { success = false, code = data.ErrorCode, description = data.ErrorMessage, error = data.ErrorDescription });
        }

        /// <summary>
        /// Banks, their terminal models and the protocols of each, as JSON (BankTerminalConfigurationRegistry).
        /// It is built once; reload builds it again.
        /// </summary>
        public static string GetSetupMap(bool reload)
        {
            lock (setupMapLock)
            {
                if (reload || setupMap == null)
                {
                    BankTerminalConfigurationRegistry registry = new BankTerminalConfigurationRegistry();
                    foreach (DeviceType bank in Terminals.GetDeviceTypes(PaymentMode.classic))
                    {
                        registry.BankDevicesInfo.Add(new BankTerminalConfiguration
                        {
                            Value = bank.ToString(),
                            Description = Terminals.GetDescription(bank),
                            MappingDevices = Terminals.GetBankDevices(bank).Select(device => new TerminalConfiguration
                            {
                                Value = device.Value.ToString(),
                                Description = device.Description,
                                // TODO(issue 4): driver installed flag (POSProtocolSchemaExtensions.VerifyDriverProtocolInstalled on this list)
                                Protocols = Terminals.GetProtocolType(bank, device.Value).Where(p => p != null).ToList()
                            }).ToList()
                        });
                    }
                    setupMap = JsonConvert.SerializeObject(registry);
                }
                return setupMap;
            }
        }

        public static Result GetErrorsList()
        {
            return Result.Ok(Enum.GetValues<TerminalStatuses>().Distinct().Select(status => status.AdditionalData()).ToArray());
        }

        #region Search
        /// <summary>
        /// Searches the network (tcp) for hosts with a port of the protocols open, or the USB (COM) devices of the
        /// terminal catalogue, and offers each as a POS terminal to register. A cancelled search returns CanceledSearchTerminal.
        /// </summary>
        public static Result SearchTerminals(POSScanRequest request, CancellationToken token = default)
        {
            if (request == null)
                return Fail(TerminalStatuses.ArgumentError, "request");
            try
            {
                List<POSProtocolSchema> protocols = SearchProtocols(request);
                DeviceSearchManager manager = new DeviceSearchManager();
                if (request.ConnectType == TransportTypes.tcp)
                {
                    IEnumerable<IPAddress> addresses;
                    if (string.IsNullOrWhiteSpace(request.Host))
                        addresses = NetworkScanner.GetLocalAddresses();
                    else if (IPAddress.TryParse(request.Host, out IPAddress host) && host.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        addresses = new[] { host };
                    else
                        return Fail(TerminalStatuses.ArgumentError, "Host " + request.Host);

                    int[] ports = request.Port > 0 ? new[] { (int)request.Port } : protocols.SelectMany(ProtocolPorts).Distinct().Select(port => (int)port).ToArray();
                    manager.AddBlock(0, new NetworkScanner(addresses, ports));
                }
                else
                    manager.AddBlock(0, new USBScanner(UsbTerminals));

                List<FoundDevices> found = manager.SearchAllAsync(token).GetAwaiter().GetResult();
                if (token.IsCancellationRequested)
                    return Fail(TerminalStatuses.CanceledSearchTerminal, request.ScanId);

                POSScanResponse response = new POSScanResponse
                {
                    ScanId = request.ScanId,
                    NetworkDevices = request.ConnectType == TransportTypes.tcp ? new List<NetworkDeviceInfo>() : null
                };
                DeviceModel? model = request.DeviceModel == DeviceModel.none ? null : request.DeviceModel;
                foreach (DeviceInfoBase info in found.SelectMany(f => f.Devices))
                {
                    if (info is NetworkDeviceInfo net)
                    {
                        response.NetworkDevices.Add(net);
                        foreach (int port in net.Ports)
                            response.POSTerminals.Add(new POSTerminalSchema
                            {
                                Device = new POSDeviceDTO
                                {
                                    Type = request.DeviceType,
                                    Model = model,
                                    Protocol = protocols.FirstOrDefault(p => ProtocolPorts(p).Contains((uint)port))?.Protocol ?? request.ProtocolType,
                                    Properties = new TCPConnectPropertiesPOS { Host = net.Address, Port = (uint)port, MAC = net.MACAddress, MerchantId = string.Empty }
                                }
                            });
                    }
                    else if (info is USBDeviceInfo usb)
                    {
                        response.USBDevices.Add(new CommonClasses.TerminalsData.DeviceDataUSB
                        {
                            DeviceName = usb.DeviceName,
                            Port = usb.Port,
                            PortNumber = usb.PortNumber,
                            DevicePortName = usb.DevicePortName,
                            PnpDeviceId = usb.PnpDeviceId,
                            DriverInstalled = usb.DriverStatus == CommonClasses.Drivers.Statuses.Installed,
                            NeedReboot = usb.NeedReboot,
                            VendorId = usb.VendorId,
                            VendorDescription = usb.VendorDescription,
                            DeviceId = usb.DeviceId,
                            DeviceDescription = usb.DeviceDescription
                        });
                        DeviceModel usbModel = UsbTerminals.GetDeviceModel(usb.VendorId, usb.DeviceId);
                        response.POSTerminals.Add(new POSTerminalSchema
                        {
                            DeviceUSB = usb,
                            Device = new POSDeviceDTO
                            {
                                Type = request.DeviceType,
                                Model = usbModel,
                                Protocol = request.ProtocolType != ProtocolType.None ? request.ProtocolType : Terminals.GetProtocolType(usbModel),
                                Properties = new RS232ConnectPropertiesPOS { Port = usb.PortNumber ?? 0, Baudrate = request.Baudrate > 0 ? request.Baudrate : 115200, MerchantId = string.Empty }
                            }
                        });
                    }
                }
                return Result.Ok(response);
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }

        /// <summary>
        /// The protocols searched: the one asked for, else those of the model, else those of every model of the bank.
        /// </summary>
        private static List<POSProtocolSchema> SearchProtocols(POSScanRequest request)
        {
            IEnumerable<POSProtocolSchema> protocols;
            if (request.ProtocolType != ProtocolType.None)
                protocols = new[] { request.ProtocolType.GetProtocolInformation(request.DeviceType) };
            else if (request.DeviceModel != DeviceModel.none)
                protocols = Terminals.GetProtocolType(request.DeviceType, request.DeviceModel);
            else
                protocols = Terminals.GetBankDevices(request.DeviceType).SelectMany(device => Terminals.GetProtocolType(request.DeviceType, device.Value));
            return protocols.Where(p => p != null).ToList();
        }

        private static IEnumerable<uint> ProtocolPorts(POSProtocolSchema protocol)
        {
            if (!protocol.SupportTCPConnection)
                return Enumerable.Empty<uint>();
            return (protocol.SupportTCPPorts ?? new List<uint>()).Append(protocol.DefaultTCPPort).Where(port => port > 0);
        }
        #endregion

        /// <summary>
        /// Finds the device's IP by its MAC in the neighbour (ARP) table, after pinging the subnet of its last IP,
        /// and saves the new IP in the device configuration.
        /// </summary>
        public static Result UpdateDeviceIP(POSDeviceDTO device)
        {
            if (device?.Properties is not TCPConnectPropertiesPOS tcp)
                return Fail(TerminalStatuses.ArgumentError, "properties");
            if (string.IsNullOrWhiteSpace(tcp.MAC))
                return Fail(TerminalStatuses.ValueIsNullOrEmpty, "mac");
            try
            {
                MACHelper helper = new MACHelper();
                helper.RefreshArpForDevices(new[] { (tcp.Host, tcp.MAC) });
                string ip = helper.VerifyOrFindNewIp(tcp.Host, tcp.MAC);
                if (ip == null)
                    return Fail(TerminalStatuses.DeviceNotFound, "MAC " + tcp.MAC);

                if (ip != tcp.Host)
                {
                    Log.Information($"Device {device.Id} > IP {tcp.Host} -> {ip} (MAC {tcp.MAC})");
                    tcp.Host = ip;
                    Program.POSDevicesConfig.RegisterDevice(device);
                    if (!Program.POSDevicesConfig.Save())
                        return Fail(TerminalStatuses.DeviceConfigurationIsNotSaved);
                }
                return Result.Ok(device);
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }
    }
}
