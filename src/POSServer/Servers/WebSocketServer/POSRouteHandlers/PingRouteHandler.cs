/*
 * Answers ping requests for a POS terminal over one WebSocket. The constructor accepts the upgrade
 * and wraps the socket in a WebSocketExternalClient, and RunAsync subscribes to the client's
 * events before awaiting its run. Each message is parsed by ControllerExecution, and the device id
 * is taken from the body or else from the route. ServiceCommand.Ping then returns a Result whose
 * payload is serialized to JSON by a type switch. Parse failures, unexpected results, exceptions
 * and blank output become an ErrorResponse, and the reply is written directly to the same socket.
 */
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using CommonClasses.Response;
using CommonClasses.TransportProtocol.ExternalClientConnect;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using POSServer.POSTerminals;
using Serilog;
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using POSServer.Controllers;

namespace POSServer.Servers.WebSocketServer.POSRouteHandlers
{
    internal class PingRouteHandler : IDisposable
    {
        private readonly HttpContext _context;
        private readonly string _deviceID;
        private Language _language;
        private WebSocket _socket;
        private readonly WebSocketExternalClient _client;
        public WebSocketExternalClient Client { get { return _client; } }

        public PingRouteHandler(HttpContext context, string device_id, Language language = Language.En)
        {
            _context = context;
            _deviceID = device_id;
            _language = language;
            // Blocks until the handshake completes, so the socket is already accepted when the
            // constructor returns.
            _socket = _context.WebSockets.AcceptWebSocketAsync().Result;
            _client = new WebSocketExternalClient(_socket, null, null);
        }

        public async Task RunAsync()
        {
            _client.OnOpen += () => { Log.Information($"OnOpen > {_context.Connection.Id}"); };
            _client.OnClose += () => { Log.Information($"OnClose > {_context.Connection.Id}"); };
            _client.OnError += (err) => { Log.Error($"OnError > {_context.Connection.Id}: {err}"); };
            // The message is handled synchronously in the callback, and HandleMessage blocks until
            // its reply has been sent or has failed.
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
                    if (executor.isDataReading)
                    {
                        Log.Information($"Ping > {msg}");
                        // The route's device id is the fallback: if bodyData is null or its Id is
                        // null, _deviceID is pinged instead, while a readable message with an Id
                        // overrides the route id.
                        result = ServiceCommand.Ping(executor.bodyData?.Id ?? _deviceID);
                    }
                    else
                    {
                        result = Result.Fail<ErrorResponse>(executor.errorResponse);
                    }
                }

                // The first matching Result<T> type decides which payload is serialized; only the
                // value from GetData is sent, not the Result itself.
                switch (result)
                {
                    // A successful ping sends the whole terminal object as serialized by Json.NET.
                    case Result<POSInterfaceBase> resultPOSInterfaceBase:
                        _response = JsonConvert.SerializeObject(resultPOSInterfaceBase.GetData());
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
                    // Covers other Result types and also a null result, which no type pattern
                    // matches.
                    default:
                        ErrorResponse notValidResp = new ErrorResponse()
                        {
                            success = false,
                            code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = TerminalStatuses.ResultCodeIsUnknown.Description(_language),
                            error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(_language)
                        };
                        // A non-null unexpected result is appended as JSON to the localized
                        // description.
                        if (result != null)
                            notValidResp.description += $" => {JsonConvert.SerializeObject(result)}";

                        _response = JsonConvert.SerializeObject(notValidResp);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                // AdditionalData supplies the code, message and description for the reply, so the
                // exception is answered instead of leaving the event callback.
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

            // Only an empty or whitespace string triggers this; serializing a null payload
            // produces the text null, which passes.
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
            // Send failures are caught and logged inside SendAsync, so this Wait does not throw
            // for them.
            SendAsync(_response).Wait();
        }

        public async Task SendAsync(string message)
        {
            // With no socket, or a socket in any state other than Open, the reply is dropped
            // silently.
            if (_socket?.State != WebSocketState.Open)
                return;
            byte[] msg = Encoding.UTF8.GetBytes(message);
            try
            {
                Log.Information($"Return : {message}");
                Log.Information($"HEX : {BitConverter.ToString(msg.Take(msg.Length).ToArray())}");
                // endOfMessage is true, so the reply goes out as one complete UTF-8 text message.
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
