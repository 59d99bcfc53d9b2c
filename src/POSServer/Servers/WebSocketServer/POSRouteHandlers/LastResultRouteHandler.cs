/*
 * Serves the last operation result for one device over a WebSocket, taking the device id from the
 * route rather than from messages. CreateAsync builds the handler and awaits the base class's
 * InitializeAsync, and RunAsync subscribes to the client's events before awaiting its run. The
 * result is pushed once when the connection opens and again for each readable message. Both paths
 * share BuildResponsePayload, BuildErrorPayload and BuildUnknownPayload, so replies and errors
 * have the same JSON shape either way.
 */
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Localization;
using CommonClasses.Response;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Net.WebSockets;
using System.Threading.Tasks;
using POSServer.Controllers;
using CommonClasses.TransportProtocol.ExternalClientConnect;
using CommonClasses.Devices.POSTerminal.Statuses;
namespace POSServer.Servers.WebSocketServer.POSRouteHandlers
{
    internal class LastResultRouteHandler : BaseRouteHandler
    {
        private readonly string _deviceID;

        public WebSocketExternalClient Client { get { return _client; } }

        /// <summary>
        /// Private so callers must go through CreateAsync, which ensures InitializeAsync has
        /// completed before the handler is returned.
        /// </summary>
        private LastResultRouteHandler(HttpContext context, string deviceId, Language language)
            : base(context, language)
        {
            _deviceID = deviceId;
        }

        public static async Task<LastResultRouteHandler> CreateAsync(HttpContext context, string deviceId, Language language = Language.En)
        {
            var handler = new LastResultRouteHandler(context, deviceId, language);
            await handler.InitializeAsync();
            return handler;
        }

        public override async Task RunAsync()
        {
            // Sends the current last result as soon as the connection opens, before the client has
            // asked for anything.
            _client.OnOpen += async () =>
            {
                Log.Information($"OnOpen > {_context.Connection.Id}");
                await SendLastResultAsync();
            };
            _client.OnClose += () => { Log.Information($"OnClose > {_context.Connection.Id}"); };
            _client.OnError += (err) => { Log.Error($"OnError > {_context.Connection.Id}: {err}"); };
            // The async lambda lets HandleMessage await the send instead of blocking the event
            // callback.
            _client.OnMessage += async (msg) => { await HandleMessage(msg); };

            await _client.RunAsync();
        }

        private async Task HandleMessage(string msg)
        {
            string _response = string.Empty;

            try
            {
                using (var executor = new ControllerExecution<CommonClasses.Devices.POSDeviceDTO>(msg))
                {
                    // The parsed body only acts as a gate: a readable message triggers the lookup,
                    // and an unreadable one returns the executor's errorResponse.
                    if (executor.isDataReading)
                    {
                        Log.Information($"LastResult > {msg}");
                        // Always looks up the device id given at creation, whatever the message
                        // body contains.
                        var result = ServiceCommand.LastResultOperation(_deviceID);
                        _response = BuildResponsePayload(result);
                    }
                    else
                    {
                        _response = BuildResponsePayload(Result.Fail<ErrorResponse>(executor.errorResponse));
                    }
                }
            }
            catch (Exception ex)
            {
                _response = BuildErrorPayload(ex);
            }

            if (string.IsNullOrWhiteSpace(_response))
            {
                _response = BuildUnknownPayload();
                Log.Fatal($"Response object is null > {_response}");
            }

            await SendAsync(_response);
        }

        /// <summary>
        /// Has its own try block so that a failure during the opening push is answered with an
        /// error payload rather than escaping the OnOpen handler.
        /// </summary>
        private async Task SendLastResultAsync()
        {
            try
            {
                var result = ServiceCommand.LastResultOperation(_deviceID);
                string response = BuildResponsePayload(result);

                if (string.IsNullOrWhiteSpace(response))
                    response = BuildUnknownPayload();

                await SendAsync(response);
            }
            catch (Exception ex)
            {
                await SendAsync(BuildErrorPayload(ex));
            }
        }
        
        private string BuildResponsePayload(Result res)
        {
            // The first matching Result<T> type wins; anything else, including null, falls through
            // to the unknown-result error.
            switch (res)
            {
                case Result<CommonClasses.BaseResponseDTO> resultData:
                    return JsonConvert.SerializeObject(resultData.GetData());
                case Result<HTTPValidationError> resultHttpValidationError:
                    return JsonConvert.SerializeObject(resultHttpValidationError.GetData());
                case Result<ValidationError> resultValidationError:
                    return JsonConvert.SerializeObject(resultValidationError.GetData());
                case Result<ErrorResponse> resultErrorResponse:
                    return JsonConvert.SerializeObject(resultErrorResponse.GetData());
                default:
                    var notValidResp = new ErrorResponse
                    {
                        success = false,
                        code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                        description = TerminalStatuses.ResultCodeIsUnknown.Description(_language),
                        error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(_language)
                    };
                    // The unexpected result is appended as JSON so its content reaches the client;
                    // null leaves the localized description as is.
                    if (res != null)
                        notValidResp.description += $" => {JsonConvert.SerializeObject(res)}";

                    return JsonConvert.SerializeObject(notValidResp);
            }
        }

        private string BuildErrorPayload(Exception ex)
        {
            // Logs at fatal level on every call, so each caught exception is recorded once before
            // it is turned into a reply.
            Log.Fatal(ex, "Unhandled exception");
            var exception = ex.AdditionalData();
            var errorResponse = new ErrorResponse
            {
                success = false,
                code = exception.ErrorCode,
                description = exception.ErrorMessage,
                error = exception.ErrorDescription
            };
            return JsonConvert.SerializeObject(errorResponse);
        }

        /// <summary>
        /// Used when a payload comes out empty or whitespace, in both HandleMessage and
        /// SendLastResultAsync.
        /// </summary>
        private string BuildUnknownPayload()
        {
            var unknownResponse = new ErrorResponse
            {
                success = false,
                code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                description = TerminalStatuses.ResultCodeIsUnknown.Description(_language),
                error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(_language)
            };
            return JsonConvert.SerializeObject(unknownResponse);
        }

        #region IDisposable

        public override void Dispose()
        {
            base.Dispose();
        }

        #endregion // IDisposable
    }
}
