/*
 * Turns each scale request into a Result. Listing, registering and deleting go to the
 * ScaleDevicesConfig passed in. Searching and weighing build a driver per call through
 * CreateDriver, use it and dispose it. Failures, whether a status picked here or an exception a
 * driver throws, go through Fail, which turns them into a ScaleException and copies its code,
 * message and description into the error of a failed Result. Nothing is kept between calls;
 * GetWeight reads the registered scales from Program.ScalesDevicesConfig, which Program.Initialize
 * fills at start.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.Scale;
using CommonClasses.Devices.Transport;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using CommonClasses.SwaggerSchemas.Devices.Scales;
using CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate;
using POSServer.ScalesServer.Configs;
using POSServer.ScalesServer.Exceptions;
using POSServer.ScalesServer.Interfaces;
using POSServer.ScalesServer.Protocols.Obrilia;
using BaseResponseDTO = POSServer.ScalesServer.Schemas.Response.BaseResponseDTO;

namespace POSServer.ScalesServer
{
    /// <summary>
    /// The commands behind the scale routes (HTTP and WebSocket).
    /// </summary>
    internal static class ServiceCommands
    {
        /// <summary>
        /// The details text travels inside the ScaleException, so a caller sees, for example, the
        /// device id that was not found.
        /// </summary>
        private static Result Fail(ScaleStatuses status, string details = null) => Fail(status.ToScaleException(details));

        private static Result Fail(Exception ex)
        {
            ScaleException se = ex.ToScaleException();
            // The error is built only from the ScaleException, so any exception, typed or not,
            // reaches the client as a code, a message and a description.
            return Result.Fail(new CommonClasses.Response.Error() { success = false, code = se.ErrorCode, error = se.ErrorMessage, description = se.ErrorDescription });
        }

        /// <summary>
        /// The driver of the device's protocol.
        /// </summary>
        public static ScaleInterfaceBase CreateDriver(ScaleDeviceDTO device)
        {
            // An unsupported protocol throws rather than returning a Result; the callers in this
            // class call it inside try blocks, so it ends up as a failed Result.
            return device.Protocol switch
            {
                ScaleProtocolTypes.CAS_AP => new CasAp(device),
                ScaleProtocolTypes.MettlerToledoTigerE => new MettlerToledoTigerE(device),
                _ => throw ScaleStatuses.ProtocolIsNotSupported.ToScaleException(device.Protocol.ToString())
            };
        }

        /// <summary>
        /// The protocols a model speaks: CAS and Mettler Toledo their own, the other models any the server has.
        /// </summary>
        private static ScaleProtocolTypes[] ModelProtocols(ScaleModels model) => model switch
        {
            ScaleModels.CAS => new[] { ScaleProtocolTypes.CAS_AP },
            ScaleModels.MettlerToledo => new[] { ScaleProtocolTypes.MettlerToledoTigerE },
            _ => Enum.GetValues<ScaleProtocolTypes>()
        };

        /// <summary>
        /// The text a member has in JSON (EnumMember).
        /// </summary>
        private static string JsonValue(Enum value)
            => value.GetType().GetField(value.ToString())?.GetCustomAttribute<EnumMemberAttribute>()?.Value ?? value.ToString();

        /// <summary>
        /// Scale models and the protocols of each.
        /// </summary>
        public static Result GetSetupMap()
        {
            // One entry per ScaleModels member, with its protocols from ModelProtocols; values use
            // the EnumMember text, so they match what clients send in JSON.
            return Result.Ok(Enum.GetValues<ScaleModels>().Select(model => new ScaleConfiguration
            {
                Value = JsonValue(model),
                Description = model.GetDescription(),
                Protocols = ModelProtocols(model).Select(protocol => new ScaleProtocolSchema { Value = JsonValue(protocol), Description = protocol.GetDescription() }).ToList()
            }).ToArray());
        }

        public static Result GetDevices(ScaleDevicesConfig config, string codeRegistration)
        {
            // The registration code is passed on unchanged; which devices it selects is up to the
            // config.
            return Result.Ok(config.DevicesInfo(codeRegistration));
        }

        public static Result DeviceRegister(ScaleDevicesConfig config, ScaleDeviceDTO device)
        {
            if (device == null)
                return Fail(ScaleStatuses.ArgumentError, "device");
            // The same object is registered and returned, so the reply echoes what was stored.
            config.RegisterDevice(device);
            return Result.Ok(device);
        }

        public static Result DeviceDelete(ScaleDevicesConfig config, string deviceId)
        {
            // Delete runs only when IsFind succeeds; an unknown id and a failed delete give the
            // same DeviceIdNotFound reply.
            if (!config.IsFind(deviceId, out _) || !config.Delete(deviceId))
                return Fail(ScaleStatuses.DeviceIdNotFound, deviceId);
            return Result.Ok(new CommonClasses.Response.ResponseBase() { Success = true });
        }

        /// <summary>
        /// Asks each serial port (the one given, else every COMn of the system) with the driver of the
        /// protocol; a port whose scale gives a weighing is offered as a scale to register. A cancelled
        /// search returns what it found until then.
        /// </summary>
        public static Result SearchScales(Dictionary<string, object> query, CancellationTokenSource cts)
        {
            try
            {
                // Every key read from query must be present and hold a value of the type it is
                // cast to; otherwise the cast or lookup throws and the outer catch returns it as a
                // failure.
                if ((TransportTypes)query["TypeConnect"] != TransportTypes.rs232)
                    return Fail(ScaleStatuses.TypeOfConnectIsNotSupported, query["TypeConnect"].ToString());

                int port = (int)query["Port"], baudrate = (int)query["Baudrate"];
                // With port 0 or below, every system port name starting with "COM" is parsed:
                // "COM3" gives 3, while a name whose rest is not a number gives 0 and is dropped.
                IEnumerable<uint> ports = port > 0 ? new[] { (uint)port }
                    : SerialPort.GetPortNames().Where(name => name.StartsWith("COM")).Select(name => uint.TryParse(name.Substring(3), out uint n) ? n : 0).Where(n => n > 0);

                ScaleDeviceSearchResultSchema result = new ScaleDeviceSearchResultSchema();
                foreach (uint number in ports)
                {
                    // Cancellation is checked only between ports, so a probe already running
                    // finishes, and the scales found so far are still returned.
                    if (cts.IsCancellationRequested)
                        break;
                    // A baudrate of 0 or below takes the default of a new ScaleRS232.
                    ScaleDeviceDTO device = new ScaleDeviceDTO
                    {
                        Name = $"{query["DeviceModel"]} COM{number}",
                        Model = (ScaleModels)query["DeviceModel"],
                        Protocol = (ScaleProtocolTypes)query["Protocol"],
                        Properties = new ScaleRS232 { port = number, baudrate = baudrate > 0 ? (uint)baudrate : new ScaleRS232().baudrate }
                    };
                    try
                    {
                        ScaleInterfaceBase driver = CreateDriver(device);
                        // A scale counts as found only when the weighing succeeds and carries a
                        // BaseResponseDTO. The driver is disposed after each probe, so the next
                        // port starts fresh.
                        using (driver as IDisposable)
                            if (driver.GetWeight(null) is Result answer && answer.Success && answer.GetData() is BaseResponseDTO)
                                result.ScaleDevices.Add(device);
                    }
                    catch (Exception ex)
                    {
                        // An error on one port is logged and the search moves on to the next port.
                        Serilog.Log.Information($"Search COM{number} > {ex.Message}");
                    }
                }
                return Result.Ok(result);
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }

        /// <summary>
        /// One weighing of a registered scale by the driver of its protocol.
        /// </summary>
        public static Result GetWeight(string deviceId)
        {
            // The dictionary entry is filled by Program.Initialize; a device id with no
            // registration gives DeviceIdNotFound before any driver is built.
            ScaleDeviceDTO device = Program.ScalesDevicesConfig[DeviceCategory.Scale].GetDeviceConfig(deviceId);
            if (device == null)
                return Fail(ScaleStatuses.DeviceIdNotFound, deviceId);
            try
            {
                ScaleInterfaceBase driver = CreateDriver(device);
                // The driver's own Result is returned unchanged, and the driver is disposed once
                // the weighing is done.
                using (driver as IDisposable)
                    return driver.GetWeight(null);
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }
    }
}
