/*
 * Answers acquirer lookups over one WebSocket. The constructor accepts the upgrade and wraps the
 * socket in a WebSocketExternalClient, and RunAsync subscribes to the client's events before
 * awaiting its run. Each incoming message goes through ControllerExecution, then
 * ServiceCommand.GetAcquirers, then a type switch that serializes only the result payload to JSON.
 * Parse failures, unexpected result types, exceptions and blank output are all turned into an
 * ErrorResponse, and SendAsync writes the reply straight to the same socket.
 */
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using CommonClasses.Response;
using CommonClasses.TransportProtocol.ExternalClientConnect;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using POSServer.Controllers;
namespace POSServer.Servers.WebSocketServer.POSRouteHandlers
{
    internal class GetAcquirersRouteHandler : IDisposable
    {
        private readonly HttpContext _context;
        private CommonClasses.Devices.POSDeviceDTO _deviceDTO;
        private Language _language;
        private WebSocket _socket;
        private readonly WebSocketExternalClient _client;
        public WebSocketExternalClient Client { get { return _client; } }

        public GetAcquirersRouteHandler(HttpContext context, CommonClasses.Devices.POSDeviceDTO deviceDTO, Language language = Language.En)
        {
            _context = context;
            _deviceDTO = deviceDTO;
            _language = language;
            // Blocks until the handshake finishes, so the socket shared by _client and SendAsync
            // is already accepted when the constructor returns.
            _socket = _context.WebSockets.AcceptWebSocketAsync().Result;
            _client = new WebSocketExternalClient(_socket, null, null);
        }
        
        public async Task RunAsync()
        {
            _client.OnOpen += () => { Log.Information($"OnOpen > {_context.Connection.Id}"); };
            _client.OnClose += () => { Log.Information($"OnClose > {_context.Connection.Id}"); };
            _client.OnError += (err) => { Log.Error($"OnError > {_context.Connection.Id}: {err}"); };
            _client.OnMessage += (msg) => { HandleMessage(msg); };

            await _client.RunAsync();
        }

        protected void HandleMessage(string msg)
        {
            string _response = string.Empty;
            try
            {
                Result result;
                using (var executor = new ControllerExecution<CommonClasses.Devices.POSDeviceDTO>(msg))
                {
                    // bodyData is read only when isDataReading is set, and its Id, not the DTO
                    // passed to the constructor, selects the lookup. Otherwise the executor's
                    // errorResponse is wrapped as a failed result and answered through the same
                    // switch.
                    if (executor.isDataReading)
                    {
                        Log.Information($"GetAcquirers > {msg}");
                        result = ServiceCommand.GetAcquirers(executor.bodyData.Id);
                    }
                    else
                    {
                        result = Result.Fail<ErrorResponse>(executor.errorResponse);
                    }
                }

                // Type patterns are tested from top to bottom and the first matching Result<T>
                // wins. GetData supplies the payload, so the Result wrapper itself is not what
                // gets serialized.
                switch (result)
                {
                    // Integer keys become JSON property names, e.g. a dictionary mapping 1 to "A"
                    // is sent as {"1":"A"}.
                    case Result<Dictionary<int, string>> resultDictionary:
                        _response = JsonConvert.SerializeObject(resultDictionary.GetData());
                        break;
                    case Result<HTTPValidationError> resultHTTPValidationError:
                        _response = JsonConvert.SerializeObject(resultHTTPValidationError.GetData());
                        break;
                    case Result<ValidationError> resultValidationError:
                        _response = JsonConvert.SerializeObject(resultValidationError.GetData());
                        break;
                    case Result<ErrorResponse> resultErrorResponse:
                        _response = JsonConvert.SerializeObject(resultErrorResponse.GetData());
                        break;
                    // Also reached when result is null, because type patterns never match null.
                    default:
                        ErrorResponse notValidResp = new ErrorResponse()
                        {
                            success = false,
                            code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = TerminalStatuses.ResultCodeIsUnknown.Description(_language),
                            error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(_language)
                        };
                        // Appending the unexpected result as JSON lets the client see what came
                        // back; for null, only the localized text is sent.
                        if (result != null)
                            notValidResp.description += $" => {JsonConvert.SerializeObject(result)}";

                        _response = JsonConvert.SerializeObject(notValidResp);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                ExceptionAdditionalData exception = ex.AdditionalData();

                ErrorResponse errResp = new ErrorResponse()
                {
                    success = false,
                    code = exception.ErrorCode,
                    description = exception.ErrorMessage,
                    error = exception.ErrorDescription
                };
                _response = JsonConvert.SerializeObject(errResp);
            }

            // Fires only for an empty or whitespace string; a null payload serializes to the text
            // null and does not reach this branch.
            if (string.IsNullOrWhiteSpace(_response))
            {
                ErrorResponse errResp = new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                    description = TerminalStatuses.ResultCodeIsUnknown.Description(_language),
                    error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(_language)
                };
                _response = JsonConvert.SerializeObject(errResp);

                Log.Fatal($"Response object is null > {_response}");
            }
            // Wait holds the event callback until the frame is written or the send fails. Send
            // errors are caught inside SendAsync, so they are only logged.
            SendAsync(_response).Wait();
        }

        public async Task SendAsync(string message)
        {
            // A missing socket also takes this path, since null is not Open, and the reply is
            // dropped without logging.
            if (_socket?.State != WebSocketState.Open)
                return;
            byte[] msg = Encoding.UTF8.GetBytes(message);
            try
            {
                Log.Information($"Return : {message}");
                // BitConverter prints dash-separated hex pairs, e.g. the payload {} logs as 7B-7D.
                Log.Information($"HEX : {BitConverter.ToString(msg.Take(msg.Length).ToArray())}");
                await _socket.SendAsync(new ArraySegment<byte>(msg), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception > {ex.Message}");
            }
        }

        #region IDisposable

        public void Dispose()
        {
        }

        #endregion // IDisposable
    }
}
