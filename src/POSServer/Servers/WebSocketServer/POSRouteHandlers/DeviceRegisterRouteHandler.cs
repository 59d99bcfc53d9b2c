/*
 * Serves a device registration route. The factory accepts the socket, and RunAsync attaches
 * logging and message callbacks and runs the client loop until it ends. Each incoming text is read
 * as a POSDeviceDTO and given to ServiceCommand.DeviceRegister, and the outcome is turned into a
 * JSON reply sent without waiting for an acknowledgement. Unreadable input, exceptions and empty
 * replies each still produce an ErrorResponse.
 */
using System;
using System.Threading.Tasks;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using CommonClasses.TransportProtocol.ExternalClientConnect;
using Newtonsoft.Json;
using POSServer.Controllers;
using Serilog;

namespace POSServer.Servers.WebSocketServer.POSRouteHandlers
{
    internal class DeviceRegisterRouteHandler : BaseRouteHandler
    {
        public WebSocketExternalClient Client => _client;

        /// <summary>
        /// Private, so instances come only from CreateAsync, which awaits InitializeAsync before
        /// handing the handler out.
        /// </summary>
        private DeviceRegisterRouteHandler(Microsoft.AspNetCore.Http.HttpContext context, Language language)
            : base(context, language)
        {
        }

        public static async Task<DeviceRegisterRouteHandler> CreateAsync(
            Microsoft.AspNetCore.Http.HttpContext context,
            Language language = Language.En)
        {
            var handler = new DeviceRegisterRouteHandler(context, language);
            await handler.InitializeAsync();
            return handler;
        }

        public override async Task RunAsync()
        {
            _client.OnOpen += () => Log.Information("OnOpen > " + _context.Connection.Id);
            _client.OnClose += () => Log.Information("OnClose > " + _context.Connection.Id);
            _client.OnError += err => Log.Error("OnError > " + _context.Connection.Id + ": " + err);
            _client.OnMessage += async msg => await HandleMessage(msg);

            await _client.RunAsync();
        }

        private async Task HandleMessage(string msg)
        {
            var response = string.Empty;

            try
            {
                // When isDataReading is false, bodyData is not used and errorResponse is sent back
                // instead.
                using (var ce = new ControllerExecution<CommonClasses.Devices.POSDeviceDTO>(msg))
                {
                    if (ce.isDataReading)
                    {
                        Log.Information("DeviceRegister > " + msg);
                        var res = ServiceCommand.DeviceRegister(ce.bodyData);
                        response = BuildResponsePayload(res);
                    }
                    else
                    {
                        // The read error is wrapped as a failed Result so that it follows the same
                        // serialization path as a service result.
                        response = BuildResponsePayload(CommonClasses.Result.Fail<ErrorResponse>(ce.errorResponse));
                    }
                }
            }
            catch (Exception ex)
            {
                response = BuildErrorPayload(ex);
            }

            // Covers a reply that came back null or blank; the client still gets a
            // ResultCodeIsUnknown error.
            if (string.IsNullOrWhiteSpace(response))
            {
                response = BuildUnknownPayload();
                Log.Fatal("Response object is null > " + response);
            }

            // No acknowledgement is requested, so the base class returns after the first send that
            // does not throw.
            await SendAsync(response);
        }

        /// <summary>
        /// The success case here expects Result&lt;POSDeviceDTO&gt;. A result of any other type, or
        /// null, falls into default and becomes ResultCodeIsUnknown, with the serialized result
        /// appended when there is one.
        /// </summary>
        private string BuildResponsePayload(CommonClasses.Result res)
        {
            switch (res)
            {
                case CommonClasses.Result<CommonClasses.Devices.POSDeviceDTO> r:
                    return JsonConvert.SerializeObject(r.GetData());
                case CommonClasses.Result<CommonClasses.Response.HTTPValidationError> r:
                    return JsonConvert.SerializeObject(r.GetData());
                case CommonClasses.Result<CommonClasses.Response.ValidationError> r:
                    return JsonConvert.SerializeObject(r.GetData());
                case CommonClasses.Result<ErrorResponse> r:
                    return JsonConvert.SerializeObject(r.GetData());
                default:
                    {
                        var er = new ErrorResponse
                        {
                            success = false,
                            code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = TerminalStatuses.ResultCodeIsUnknown.Description(_language),
                            error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(_language)
                        };
                        if (res != null)
                            er.description += " => " + JsonConvert.SerializeObject(res);
                        return JsonConvert.SerializeObject(er);
                    }
            }
        }

        /// <summary>
        /// Logs the exception and builds the error reply from the code and texts that
        /// AdditionalData extracts.
        /// </summary>
        private string BuildErrorPayload(Exception ex)
        {
            Log.Fatal(ex, "Unhandled exception");
            var error = ex.AdditionalData();

            return JsonConvert.SerializeObject(new ErrorResponse
            {
                success = false,
                code = error.ErrorCode,
                description = error.ErrorMessage,
                error = error.ErrorDescription
            });
        }

        private string BuildUnknownPayload()
        {
            return JsonConvert.SerializeObject(new ErrorResponse
            {
                success = false,
                code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                description = TerminalStatuses.ResultCodeIsUnknown.Description(_language),
                error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(_language)
            });
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
