/*
 * Answers device list requests on a WebSocket without using BaseRouteHandler. The constructor
 * accepts the socket synchronously, and RunAsync attaches callbacks and runs the client loop. Each
 * message is read as a DevicesFilters value, its registration code is passed to
 * ServiceCommand.GetDevices, and the array of devices or an error is serialized to JSON. The reply
 * goes out once through this class's own SendAsync, which has no acknowledgement or retry, so send
 * failures are only logged.
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using CommonClasses.SwaggerSchemas.Devices;
using CommonClasses.TransportProtocol.ExternalClientConnect;
using Newtonsoft.Json;
using POSServer.Controllers;
using Serilog;

namespace POSServer.Servers.WebSocketServer.POSRouteHandlers
{
    internal class DevicesRouteHandler: IDisposable
    {
        private readonly Microsoft.AspNetCore.Http.HttpContext _context;
        private Language _language;
        private WebSocket _socket;
        private WebSocketExternalClient _client;

        public WebSocketExternalClient Client => _client;

        public DevicesRouteHandler(Microsoft.AspNetCore.Http.HttpContext context, Language language = Language.En)
        {
            _context = context;
            _language = language;
            // Blocks the constructing thread until the handshake finishes, so the object is usable
            // as soon as it is built.
            _socket = _context.WebSockets.AcceptWebSocketAsync().Result;
            _client = new WebSocketExternalClient(_socket, null, null);
        }

       
        public async  Task RunAsync()
        {
            
            _client.OnOpen += () => Log.Information("OnOpen > " + _context.Connection.Id);
            _client.OnClose += () => Log.Information("OnClose > " + _context.Connection.Id);
            _client.OnError += err => Log.Error("OnError > " + _context.Connection.Id + ": " + err);
            // HandleMessage is synchronous and blocks on the send, so each message callback
            // returns only after its reply has gone out or failed.
            _client.OnMessage += msg => HandleMessage(msg);
            
            await _client.RunAsync();

        }

        protected void HandleMessage(string msg)
        {
            
            var response = String.Empty;
            try
            {
                
                CommonClasses.Result res;
                using (var ce = new ControllerExecution<DevicesFilters>(msg))
                {
                    if (ce.isDataReading)
                    {
                        Log.Information("GetDevices > " + msg);
                        // A missing body gives a null filter, so null is passed to GetDevices as
                        // the code.
                        res = ServiceCommand.GetDevices(ce.bodyData?.CodeRegistration);
                    }
                    else
                        res = CommonClasses.Result.Fail<ErrorResponse>(ce.errorResponse);
                }

                switch (res)
                {
                    // Success here is an array of devices; a result of any other type goes to
                    // default.
                    case CommonClasses.Result<CommonClasses.Devices.POSDeviceDTO[]> r:
                        response = JsonConvert.SerializeObject(r.GetData());
                        break;
                    case CommonClasses.Result<CommonClasses.Response.HTTPValidationError> r:
                        response = JsonConvert.SerializeObject(r.GetData());
                        break;
                    case CommonClasses.Result<CommonClasses.Response.ValidationError> r:
                        response = JsonConvert.SerializeObject(r.GetData());
                        break;
                    case CommonClasses.Result<CommonClasses.ErrorResponse> r:
                        response = JsonConvert.SerializeObject(r.GetData());
                        break;
                    default:
                    {
                        var er = new CommonClasses.ErrorResponse();
                        er.success = false;
                        er.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                        er.description = TerminalStatuses.ResultCodeIsUnknown.Description(_language);
                        er.error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(_language);
                        // The serialized result is appended only when there is one, so a null
                        // result yields the plain unknown-code text.
                        if (res != null)
                            er.description +=  " => " + JsonConvert.SerializeObject(res);
                        response = JsonConvert.SerializeObject(er);
                        break;
                    }
                }
                
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception");
                // AdditionalData supplies the code and texts that are copied into the
                // ErrorResponse.
                var error = ex.AdditionalData();
                response = JsonConvert.SerializeObject(new ErrorResponse
                {
                    success = false,
                    code = error.ErrorCode,
                    description = error.ErrorMessage,
                    error = error.ErrorDescription
                });
            }

            // Covers a reply that came back blank; the client still gets a ResultCodeIsUnknown
            // error.
            if (String.IsNullOrWhiteSpace(response))
            {
                response = JsonConvert.SerializeObject(new ErrorResponse
                {
                    success = false,
                    code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                    description = TerminalStatuses.ResultCodeIsUnknown.Description(_language),
                    error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(_language)
                });
                Log.Fatal("Response object is null > " + response);
            }

            // Waits for the send to finish. Send errors inside SendAsync are caught there, so they
            // do not surface through Wait.
            SendAsync(response).Wait();
        }
        
        public async Task SendAsync(string message)
        {
            // Skips the reply without logging when the socket is missing or not open.
            if (_socket?.State != WebSocketState.Open) return;

            var buffer = System.Text.Encoding.UTF8.GetBytes(message);
            try
            {
                Log.Information("Return : " + message);
                // The hex dump covers every byte of the encoded message.
                Log.Information("HEX : " + BitConverter.ToString(buffer.Take(buffer.Length).ToArray()));
                    await _socket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
            }
            catch (Exception e)
            {
                // A failed send is logged and not retried.
                Log.Fatal("Exception > " + e.Message);
            }
        }

        public void Dispose()
        {
     
        }
    }

}
