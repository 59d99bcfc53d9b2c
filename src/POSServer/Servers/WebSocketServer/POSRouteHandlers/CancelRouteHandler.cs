/*
 * Serves a cancel route for one device id. The factory accepts the socket before returning, and
 * RunAsync hooks logging and message callbacks onto the client and then runs its loop. Each
 * incoming text is first tried as a delivery acknowledgement for the previous reply. If it is not
 * one, it is read as a cancel request and passed with the device id to ServiceCommand.Cancel, and
 * the result is turned into JSON and sent back. The request's RequireAck flag decides whether the
 * reply is resent until acknowledged, while parse failures and exceptions still produce an
 * ErrorResponse reply.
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
    internal class CancelRouteHandler : BaseRouteHandler
    {
        /// <summary>
        /// Device id fixed at creation and passed to every cancel call on this connection.
        /// </summary>
        private readonly string _deviceId;

        public WebSocketExternalClient Client => _client;

        /// <summary>
        /// Private, so instances come only from CreateAsync, which awaits InitializeAsync and so
        /// ensures _socket and _client are set.
        /// </summary>
        private CancelRouteHandler(Microsoft.AspNetCore.Http.HttpContext context, string deviceId, Language language)
            : base(context, language)
        {
            _deviceId = deviceId;
        }

        public static async Task<CancelRouteHandler> CreateAsync(Microsoft.AspNetCore.Http.HttpContext context, string deviceId, Language language = Language.En)
        {
            var handler = new CancelRouteHandler(context, deviceId, language);
            await handler.InitializeAsync();
            return handler;
        }

        public override async Task RunAsync()
        {
            _client.OnOpen += () => Log.Information("OnOpen > " + _context.Connection.Id);
            _client.OnClose += () => Log.Information("OnClose > " + _context.Connection.Id);
            _client.OnError += err => Log.Error("OnError > " + _context.Connection.Id + ": " + err);
            // Passes the stored device id, so every message on this connection is cancelled
            // against the device the connection was opened for.
            _client.OnMessage += async msg => await HandleMessage(_deviceId, msg);

            await _client.RunAsync();
        }

        private async Task HandleMessage(string deviceId, string msg)
        {
            var response = string.Empty;
            var requireAck = false;

            try
            {
                // The ack check runs first. A message consumed as an acknowledgement gets no reply
                // and is not read as a cancel request.
                using (var ceAck = new ControllerExecution<AckMessage>(msg))
                {
                    if (ceAck.isDataReading && ceAck.bodyData != null && TryHandleAck(ceAck.bodyData))
                        return;
                }

                using (var ce = new ControllerExecution<CommonClasses.PerformVoidDTO>(msg))
                {
                    if (ce.isDataReading)
                    {
                        Log.Information("Cancel > " + msg);
                        var res = ServiceCommand.Cancel(deviceId, ce.bodyData);
                        // Only a request that was read successfully can ask for an acknowledged
                        // reply. Parse failures and exceptions leave requireAck false, so those
                        // replies are sent without waiting.
                        requireAck = ce.bodyData.RequireAck;
                        response = BuildResponsePayload(res);
                    }
                    else
                    {
                        // The reader's own error description becomes the reply, going through the
                        // ErrorResponse case of BuildResponsePayload.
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

            await SendAsync(response, requireAck);
        }

        /// <summary>
        /// Serializes the payload of a recognised Result type as it is. Anything else, null
        /// included, becomes a ResultCodeIsUnknown error, and when a result exists its serialized
        /// form is appended to the description.
        /// </summary>
        private string BuildResponsePayload(CommonClasses.Result res)
        {
            switch (res)
            {
                case CommonClasses.Result<CommonClasses.BaseResponseDTO> r:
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
