/*
 * Static command layer that the POS routes call; it returns a Result for every command. It builds
 * the bank, model and protocol map, searches for terminals over tcp or USB, finds a device's IP
 * again from its MAC, registers and deletes devices, and runs terminal operations. An operation
 * goes from a public method through Operation, which looks the device up by id and turns the
 * terminal's answer into a Result, to Run. Run gets a driver from GetDriver, locks the device,
 * stores the request and response, and records the connected state. setupMap and usbTerminals are
 * shared under setupMapLock, and the driver cache and the lazily opened storage are shared under
 * the drivers lock. DeviceRegister and DeviceDelete drop a cached driver, so the next operation
 * builds one from the new configuration.
 */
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
using CommonClasses.Logger;
using CommonClasses.SwaggerSchemas.Devices.POS;
using CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate;
using CommonClasses.Terminals;
using Newtonsoft.Json;
using POSServer.POSTerminals;
using POSServer.POSTerminals.AsaPECr;
using POSServer.POSTerminals.CYSANO.SmartOne;
using POSServer.POSTerminals.KKM;
using POSServer.POSTerminals.POSProtocolAdditional;
using POSServer.POSTerminals.SSI.ECR;
using Serilog;

namespace POSServer
{
    /// <summary>
    /// The commands behind the POS routes (HTTP and WebSocket).
    /// </summary>
    internal static class ServiceCommand
    {
        /// <summary>
        /// This lock guards both setupMap and usbTerminals, so both are built at most once between
        /// reloads even when several requests arrive together.
        /// </summary>
        private static readonly object setupMapLock = new object();
        /// <summary>
        /// Holds the serialized map; it stays null until the first GetSetupMap call, and each call
        /// with reload set replaces it.
        /// </summary>
        private static string setupMap;
        private static CommonClasses.TerminalsData.Terminals usbTerminals;
        /// <summary>
        /// Maps a device id to the driver and the POSDeviceDTO it was built from; GetDriver
        /// compares the stored DTO with the current one to decide whether the driver is still
        /// valid.
        /// </summary>
        private static readonly Dictionary<string, (POSDeviceDTO device, POSInterfaceBase driver)> drivers = new Dictionary<string, (POSDeviceDTO, POSInterfaceBase)>();
        /// <summary>
        /// Created on first use through Storage; it is not opened if no operation ever records a
        /// request or reads a last result.
        /// </summary>
        private static DataStorage.DataStorage storage;

        /// <summary>
        /// The result store; opened on first use in the application folder.
        /// </summary>
        private static DataStorage.DataStorage Storage
        {
            get
            {
                // This uses the same monitor as the driver cache. Run reads Storage only outside
                // that lock, so the two never nest.
                lock (drivers)
                    return storage ??= new DataStorage.DataStorage(Program.applicationPath);
            }
        }

        /// <summary>
        /// The catalogue of the USB terminals (VID/PID) the USB search reports; read on first use.
        /// </summary>
        private static CommonClasses.TerminalsData.Terminals UsbTerminals
        {
            get
            {
                // The catalogue file is read once and then reused for both the search and the
                // model lookup of each USB device found.
                lock (setupMapLock)
                    return usbTerminals ??= new CommonClasses.TerminalsData.Terminals(Path.Combine(Program.applicationPath, "terminals.json"));
            }
        }

        /// <summary>
        /// Builds a failed Result from a status with Ukrainian texts. A non-empty detail is
        /// appended after " &gt; ", so Fail(ArgumentError, "request") gives the status description
        /// followed by " &gt; request".
        /// </summary>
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

        /// <summary>
        /// Turns any caught exception into a failed Result. The exception is logged as fatal, and
        /// its code, message and description are taken from its additional data.
        /// </summary>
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
                // Concurrent callers queue on the lock; the first one builds the map and the rest
                // receive the same string.
                if (reload || setupMap == null)
                {
                    BankTerminalConfigurationRegistry registry = new BankTerminalConfigurationRegistry();
                    // Adds one entry per bank of classic payment mode. Each model keeps only its
                    // non-null protocols, which are then passed through
                    // VerifyDriverProtocolInstalled.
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
                                Protocols = Terminals.GetProtocolType(bank, device.Value).Where(p => p != null).ToList().VerifyDriverProtocolInstalled()
                            }).ToList()
                        });
                    }
                    // Only this serialized string is cached, so a caller cannot change the cached
                    // map through the registry object.
                    setupMap = JsonConvert.SerializeObject(registry);
                }
                return setupMap;
            }
        }

        public static Result GetErrorsList()
        {
            // Enum.GetValues lists every name, including aliases that share a value; Distinct
            // keeps one entry per underlying value.
            return Result.Ok(Enum.GetValues<TerminalStatuses>().Distinct().Select(status => status.AdditionalData()).ToArray());
        }

        #region Search
        /// <summary>
        /// Searches the network (tcp) for hosts with a port of the protocols open, or the USB (COM) devices of the
        /// terminal catalogue, and offers each as a POS terminal to register. A cancelled search returns CanceledSearchTerminal.
        /// </summary>
        public static Result SearchTerminals(POSScanRequest request, CancellationToken token = default)
        {
            // This check sits outside the try, so the finally block, which reads request.ScanId,
            // never runs with a null request.
            if (request == null)
                return Fail(TerminalStatuses.ArgumentError, "request");
            try
            {
                // The protocols are resolved first because both the tcp port list and the protocol
                // guessed for each open port are taken from them.
                List<POSProtocolSchema> protocols = SearchProtocols(request);
                DeviceSearchManager manager = new DeviceSearchManager();
                // Only tcp scans the network; every other connect type falls through to the USB
                // scanner.
                if (request.ConnectType == TransportTypes.tcp)
                {
                    IEnumerable<IPAddress> addresses;
                    // An empty host scans the local addresses. Only an IPv4 literal is accepted,
                    // and any other text, such as a host name, fails with ArgumentError. That
                    // return is inside the try, so the scan id is still removed.
                    if (string.IsNullOrWhiteSpace(request.Host))
                        addresses = NetworkScanner.GetLocalAddresses();
                    else if (IPAddress.TryParse(request.Host, out IPAddress host) && host.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        addresses = new[] { host };
                    else
                        return Fail(TerminalStatuses.ArgumentError, "Host " + request.Host);

                    // An explicit port wins. Otherwise all TCP ports of the protocols are merged
                    // without duplicates, so ports {2000, 2000, 8080} become {2000, 8080}. The
                    // list can be empty when no protocol supports TCP.
                    int[] ports = request.Port > 0 ? new[] { (int)request.Port } : protocols.SelectMany(ProtocolPorts).Distinct().Select(port => (int)port).ToArray();
                    manager.AddBlock(0, new NetworkScanner(addresses, ports));
                }
                else
                    manager.AddBlock(0, new USBScanner(UsbTerminals));

                // Blocks the calling thread until every search block finishes or the token stops
                // it.
                List<FoundDevices> found = manager.SearchAllAsync(token).GetAwaiter().GetResult();
                // Cancellation is checked only after the search returns, so any devices found
                // before cancelling are discarded.
                if (token.IsCancellationRequested)
                    return Fail(TerminalStatuses.CanceledSearchTerminal, request.ScanId);

                // NetworkDevices stays null for a USB search; only the tcp branch below adds to
                // it.
                POSScanResponse response = new POSScanResponse
                {
                    ScanId = request.ScanId,
                    NetworkDevices = request.ConnectType == TransportTypes.tcp ? new List<NetworkDeviceInfo>() : null
                };
                // DeviceModel.none is reported as no model rather than as a model value.
                DeviceModel? model = request.DeviceModel == DeviceModel.none ? null : request.DeviceModel;
                // The devices of all search blocks are treated as one list.
                foreach (DeviceInfoBase info in found.SelectMany(f => f.Devices))
                {
                    if (info is NetworkDeviceInfo net)
                    {
                        response.NetworkDevices.Add(net);
                        // Each open port becomes its own candidate terminal. Its protocol is the
                        // first searched protocol whose ports include that port. For example, a
                        // port given in the request that no protocol lists falls back to
                        // request.ProtocolType.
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
                        // Looks up the model in the USB catalogue by vendor and device id. This
                        // model also decides the protocol below when the request names none.
                        DeviceModel usbModel = UsbTerminals.GetDeviceModel(usb.VendorId, usb.DeviceId);
                        // The COM port number defaults to 0 when it is unknown. The baud rate
                        // comes from the request when it is positive, otherwise 115200.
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
                // Any failure of the scanners or of the catalogue becomes a failed Result instead
                // of reaching the route.
                return Fail(ex);
            }
            finally
            {
                // The search ends here, so its id is free for the next one.
                CommonClasses.TaskProcessManager.TaskProcessManager.Remove(request.ScanId ?? "");
            }
        }

        /// <summary>
        /// The protocols searched: the one asked for, else those of the model, else those of every model of the bank.
        /// </summary>
        private static List<POSProtocolSchema> SearchProtocols(POSScanRequest request)
        {
            IEnumerable<POSProtocolSchema> protocols;
            // The more specific part of the request wins. A named protocol is used even if a model
            // is given, and with neither, the protocols of all the bank's models are merged.
            if (request.ProtocolType != ProtocolType.None)
                protocols = new[] { request.ProtocolType.GetProtocolInformation(request.DeviceType) };
            else if (request.DeviceModel != DeviceModel.none)
                protocols = Terminals.GetProtocolType(request.DeviceType, request.DeviceModel);
            else
                protocols = Terminals.GetBankDevices(request.DeviceType).SelectMany(device => Terminals.GetProtocolType(request.DeviceType, device.Value));
            // Null schemas are dropped. Duplicates can remain when several models share a
            // protocol, and that only changes which entry FirstOrDefault picks for a port.
            return protocols.Where(p => p != null).ToList();
        }

        private static IEnumerable<uint> ProtocolPorts(POSProtocolSchema protocol)
        {
            // A protocol without TCP support contributes no ports to a network scan.
            if (!protocol.SupportTCPConnection)
                return Enumerable.Empty<uint>();
            // A null extra-port list counts as empty. The default port is appended and zeros are
            // removed, so extra ports {2000} with default 0 give {2000}.
            return (protocol.SupportTCPPorts ?? new List<uint>()).Append(protocol.DefaultTCPPort).Where(port => port > 0);
        }
        #endregion

        /// <summary>
        /// Finds the device's IP by its MAC in the neighbour (ARP) table, after pinging the subnet of its last IP,
        /// and saves the new IP in the device configuration.
        /// </summary>
        public static Result UpdateDeviceIP(POSDeviceDTO device)
        {
            // The pattern also rejects a null device, because a null Properties never matches
            // TCPConnectPropertiesPOS.
            if (device?.Properties is not TCPConnectPropertiesPOS tcp)
                return Fail(TerminalStatuses.ArgumentError, "properties");
            if (string.IsNullOrWhiteSpace(tcp.MAC))
                return Fail(TerminalStatuses.ValueIsNullOrEmpty, "mac");
            try
            {
                MACHelper helper = new MACHelper();
                // Refreshes the neighbour table for the last known host and MAC before the lookup,
                // so the lookup below works on current entries.
                helper.RefreshArpForDevices(new[] { (tcp.Host, tcp.MAC) });
                // A null result means the MAC was not found, either at the old address or anywhere
                // else.
                string ip = helper.VerifyOrFindNewIp(tcp.Host, tcp.MAC);
                if (ip == null)
                    return Fail(TerminalStatuses.DeviceNotFound, "MAC " + tcp.MAC);

                // The configuration is written only when the address changed; an unchanged IP
                // returns the device without saving.
                if (ip != tcp.Host)
                {
                    Log.Information($"Device {device.Id} > IP {tcp.Host} -> {ip} (MAC {tcp.MAC})");
                    // The host is changed on the device object before the save, so it keeps the
                    // new IP in memory even when the save below fails.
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

        /// <summary>
        /// The driver of the device's protocol.
        /// </summary>
        private static POSInterfaceBase CreateDriver(POSDeviceDTO device)
        {
            // Each protocol logs under its own category path, named after the protocol.
            string pathToLogs = LogPathResolver.GetCategoryPathByDate(device.Protocol.ToString());
            switch (device.Protocol)
            {
                // Both Ingenico protocol values are served by the same driver class.
                case ProtocolType.IngenicoBPOS:
                case ProtocolType.BPOS1_NO_CONFIRM:
                    return new IngenicoBPOS(device, pathToLogs);
                case ProtocolType.PrivatJSON:
                    return new PrivatJSON(device, pathToLogs);
                case ProtocolType.SSIJson:
                    return new POSTerminals.SSI.JSON(device, pathToLogs);
                case ProtocolType.SSIECR:
                    return new ECR98(device, pathToLogs);
                case ProtocolType.VerifonePrintec:
                    return new VerifonePrintec(device, pathToLogs);
                case ProtocolType.KKM_2_0:
                    // Only the KKM driver receives the program's shared socket clients.
                    return new KKM20(device, Program.socketDeviceClients, pathToLogs);
                case ProtocolType.Asap_PEC:
                    return new Asap(device, null, pathToLogs);
                case ProtocolType.SmartOne_PEC:
                    return new SmartOnePayment(device, pathToLogs);
                default:
                    // An unsupported protocol throws here; Run catches the exception and returns
                    // it as a failed Result.
                    throw TerminalStatuses.ProtocolIsNotSupported.GetServiceCommandException(device.Protocol.ToString());
            }
        }

        /// <summary>
        /// The driver of a registered device, kept while its configuration stays the same, so that its lock holds
        /// across requests; a device that is not registered gets a driver of its own.
        /// </summary>
        private static POSInterfaceBase GetDriver(POSDeviceDTO device)
        {
            // A device with no id, or one that differs (by !=) from the registered entry, gets a
            // fresh driver that is never cached, so its device lock guards only the current call.
            if (string.IsNullOrEmpty(device.Id) || Program.POSDevicesConfig.GetDeviceById(device.Id) != device)
                return CreateDriver(device);
            // The lookup and the replacement happen under one lock, so two requests for the same
            // id cannot build two cached drivers.
            lock (drivers)
            {
                // A driver is kept for the configuration it was built from.
                if (!drivers.TryGetValue(device.Id, out var cached) || cached.device != device)
                    drivers[device.Id] = cached = (device, CreateDriver(device));
                return cached.driver;
            }
        }

        /// <summary>
        /// Runs one operation on the device's driver under the device lock, and stores its request and result.
        /// </summary>
        private static Result Run(POSDeviceDTO device, string idProcess, object request, Func<POSInterfaceBase, Result> operation)
        {
            // The id-based callers pass on whatever the configuration lookup returned, so an
            // unknown id arrives here as a null device.
            if (device == null)
                return Fail(TerminalStatuses.DeviceIdNotFound);

            POSInterfaceBase driver;
            try
            {
                // Creating the driver can throw, for example for an unsupported protocol; that
                // failure is returned before any lock is taken.
                driver = GetDriver(device);
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }

            // A call without a process id gets a new GUID, so the lock and unlock below use the
            // same id.
            idProcess = string.IsNullOrWhiteSpace(idProcess) ? Guid.NewGuid().ToString() : idProcess;
            // If the lock is refused, the operation is not run and nothing is stored.
            if (!driver.LockDevice(idProcess))
                return Fail(TerminalStatuses.DeviceBusy, device.Id);

            string idRequest = null;
            Result result;
            try
            {
                // A request is recorded only when there is a request object and a device id. Ping,
                // terminal info, acquirers and merchants pass no request, so they are never
                // stored.
                if (request != null && !string.IsNullOrEmpty(device.Id))
                    idRequest = Storage.AddRequest(device.Id, null, JsonConvert.SerializeObject(request));
                // lastOperationResult is set only for operations that carry a request, even when
                // no id allowed the request to be stored.
                result = operation(driver);
                if (request != null)
                    driver.lastOperationResult = result;
            }
            catch (Exception ex)
            {
                // Exceptions from the operation become a failed Result. The finally block below
                // still releases the device.
                result = Fail(ex);
            }
            finally
            {
                driver.UnlockDevice(idProcess);
            }
            // The response is stored after the device is unlocked, and only when the request was
            // stored first.
            if (idRequest != null)
                Storage.AddResponse(device.Id, idRequest, result);
            // Every run updates the device's connected state: Success on success and None on any
            // failure, including exceptions.
            Program.POSDevicesConfig.SetDeviceConnected(device.Id, result.Success ? TerminalStatuses.Success : TerminalStatuses.None);
            return result;
        }

        /// <summary>
        /// The answer of a terminal operation: its data, whether the terminal approved it or not.
        /// </summary>
        private static Result Answer(BaseResponseDTO response)
        {
            // A missing response is an error of its own. Otherwise the Result carries the
            // terminal's answer as its data, so a declined payment gives a failed Result that
            // still includes the response.
            return response == null
                ? Fail(TerminalStatuses.ResultCodeIsUnknown)
                : new Result<BaseResponseDTO>(response) { Success = response.success, ErrorCode = response.code, Error = response.error, Description = response.msg };
        }

        private static Result Operation(string deviceId, string idProcess, object request, Func<POSInterfaceBase, BaseResponseDTO> operation)
        {
            // The device is looked up by id; an unknown id reaches Run as a null device.
            return Run(Program.POSDevicesConfig.GetDeviceById(deviceId), idProcess, request, driver => Answer(operation(driver)));
        }

        public static Result GetDevices(string codeRegistration)
        {
            return Result.Ok(Program.POSDevicesConfig.DevicesInfo(codeRegistration));
        }

        public static Result DeviceRegister(POSDeviceDTO device)
        {
            if (device == null)
                return Fail(TerminalStatuses.ArgumentError, "device");
            // The cached driver is dropped after registration, so the next operation builds a
            // driver from the new DTO.
            Program.POSDevicesConfig.RegisterDevice(device);
            lock (drivers)
                drivers.Remove(device.Id);
            return Result.Ok(device);
        }

        public static Result DeviceDelete(string deviceId)
        {
            // Deleting an unknown id fails with DeviceIdNotFound, and the driver cache is left as
            // it is.
            if (!Program.POSDevicesConfig.Delete(deviceId))
                return Fail(TerminalStatuses.DeviceIdNotFound, deviceId);
            lock (drivers)
                drivers.Remove(deviceId);
            return Result.Ok(new BaseResponseDTO() { success = true, id = deviceId });
        }

        public static Result SaveConfig()
        {
            // On success the message holds the configuration file path, or an empty string when
            // there is none.
            return Program.POSDevicesConfig.Save()
                ? Result.Ok(new BaseResponseDTO() { success = true, msg = Program.POSDevicesConfig.ConfigFile ?? "" })
                : Fail(TerminalStatuses.DeviceConfigurationIsNotSaved);
        }

        public static Result Purchase(string deviceId, PerformPurchaseDTO value)
        {
            // The payment's own id is used as the process id for the device lock, and the payment
            // object is what gets stored as the request.
            return Operation(deviceId, value?.id, value, driver => driver.Purchase(value));
        }

        /// <summary>
        /// Cancels a payment: the driver refunds it, or voids it when the request names its invoice.
        /// </summary>
        public static Result Cancel(string deviceId, PerformVoidDTO value)
        {
            return Operation(deviceId, value?.id, value, driver => driver.Refund(value));
        }

        public static Result Ping(string deviceId)
        {
            // No request is passed, so a ping is not stored. On success the driver itself becomes
            // the data, with the ping's description.
            return Run(Program.POSDevicesConfig.GetDeviceById(deviceId), null, null, driver =>
            {
                Result ping = driver.Ping();
                return ping.Success ? new Result<POSInterfaceBase>(driver) { Success = true, Description = ping.Description } : ping;
            });
        }

        /// <summary>
        /// The result of the device's last operation, as the result store holds it.
        /// </summary>
        public static Result LastResultOperation(string deviceId)
        {
            // Unlike the other commands, this one throws for an unknown device or a missing
            // result, so its caller must handle the exceptions.
            if (!Program.POSDevicesConfig.DeviceExists(deviceId))
                throw TerminalStatuses.DeviceIdNotFound.GetServiceCommandException(deviceId);
            return Storage.GetLastResult(deviceId) ?? throw TerminalStatuses.ResponseNotFound.GetServiceCommandException(deviceId);
        }

        public static Result GetTerminalInfo(POSDeviceDTO device)
        {
            // The device is used as given, not looked up by id. A DTO equal to the registered one
            // reuses the cached driver; any other DTO gets a fresh driver.
            return Run(device, null, null, driver => driver.GetTerminalInfo());
        }

        /// <summary>
        /// Merchants whose id is not an integer are left out. Two ids that parse to the same
        /// number, such as "1" and "01", make ToDictionary throw, and Run returns that as a failed
        /// Result.
        /// </summary>
        public static Result GetAcquirers(string deviceId)
        {
            // Acquirers by their number, as the terminal lists its merchants.
            return Run(Program.POSDevicesConfig.GetDeviceById(deviceId), null, null, driver => Result.Ok(
                (driver.GetAcquirers()?.merchants ?? Array.Empty<Merchant>()).Where(m => int.TryParse(m.id, out _)).ToDictionary(m => int.Parse(m.id), m => m.name)));
        }

        public static Result GetMerchants(POSDeviceDTO device)
        {
            // Like GetTerminalInfo, this works on the device object passed in rather than on an id
            // lookup.
            return Run(device, null, null, driver => Result.Ok(driver.GetMerchants()));
        }

        public static Result GetBatchTotals(string deviceId, string merchantId)
        {
            // The anonymous object names the operation and the merchant, so each batch command is
            // stored and becomes lastOperationResult. A null merchant is passed to the driver as
            // "".
            return Operation(deviceId, null, new { operation = nameof(GetBatchTotals), merchantId }, driver => driver.GetBatchTotals(merchantId ?? ""));
        }

        public static Result PrintBatchTotals(string deviceId, string merchantId)
        {
            return Operation(deviceId, null, new { operation = nameof(PrintBatchTotals), merchantId }, driver => driver.PrintBatchTotals(merchantId ?? ""));
        }

        public static Result PrintBatchJournal(string deviceId, string merchantId)
        {
            return Operation(deviceId, null, new { operation = nameof(PrintBatchJournal), merchantId }, driver => driver.PrintBatchJournal(merchantId ?? ""));
        }

        public static Result Settlement(string deviceId, string merchantId)
        {
            return Operation(deviceId, null, new { operation = nameof(Settlement), merchantId }, driver => driver.Settlement(merchantId ?? ""));
        }

        public static Result PrintLastSettleCopy(string deviceId, string merchantId)
        {
            return Operation(deviceId, null, new { operation = nameof(PrintLastSettleCopy), merchantId }, driver => driver.PrintLastSettleCopy(merchantId ?? ""));
        }

        public static Result DriverProtocolInformation(ProtocolType protocol)
        {
            // The protocol information is always looked up under DeviceType.privatbank. A missing
            // schema or a schema without a driver description fails with ProtocolIsNotSupported.
            POSProtocolSchema schema = protocol.GetProtocolInformation(DeviceType.privatbank).VerifyDriverProtocolInstalled();
            return schema?.DriverProtocol == null ? Fail(TerminalStatuses.ProtocolIsNotSupported, protocol.ToString()) : Result.Ok(schema.DriverProtocol);
        }

        public static Result DriverProtocolInstall(ProtocolType protocol)
        {
            // The result of the install is returned unchanged.
            return POSProtocolSchemaExtensions.DriverProtocolInstall(protocol.GetProtocolInformation(DeviceType.privatbank));
        }
    }
}
