/*
 * Serves WebSocket connections under /api/devices and /api/pos for a POS terminal server. Acceptor
 * checks the request and accepts the socket, then wraps it in a WebSocketHandler. Based on the URL
 * segments, it hands the connection to a purchase route handler, replies with a device-not-found
 * error, or attaches an OnMessage callback that runs one ServiceCommand operation per incoming
 * text message. Each operation method turns the typed Result it gets back into JSON and sends it
 * through SendAsync. It falls back to an ErrorResponse for result types it does not recognise and
 * for thrown exceptions. When a reply needs an ack, SendAsync resends it every five seconds until
 * a Delivery ack, seen by the purchase or cancel message methods, completes the shared responseAck
 * task.
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.Search.Core;
using CommonClasses.Devices.Search.POS;
using CommonClasses.Localization;
using CommonClasses.TransportProtocol.ExternalClientConnect;
using Logger = CommonClasses.Logger;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

using Newtonsoft.Json;

using Serilog;

using POSServer.Controllers;
using POSServer.Servers.WebSocketServer.POSRouteHandlers;

#nullable enable
namespace POSServer.Servers.WebSocketServer
{
    /// <summary>
    /// Wraps one accepted WebSocket. The three callbacks start as empty delegates, so Run can
    /// invoke them and Acceptor can add to them with += without null checks.
    /// </summary>
    internal class WebSocketHandler(WebSocket socket)
    {
        /// <summary>
        /// 10 * 1024 = 10240 bytes. It sizes the receive buffer, so one ReceiveAsync call yields at
        /// most this many bytes, and Map passes it to the WebSocket middleware as
        /// ReceiveBufferSize.
        /// </summary>
        public const int BufferSize = 1024 * 10;

        /// <summary>
        /// The socket every send and receive in this instance goes through; the instance never
        /// closes or replaces it.
        /// </summary>
        private readonly WebSocket _socket = socket;

        /// <summary>
        /// Stays null when only the primary constructor runs. The string and HttpContext
        /// constructors set it, and Acceptor reads its AbsolutePath and Segments for routing, which
        /// is why Acceptor uses the string constructor.
        /// </summary>
        private readonly Uri? Uri;

        /// <summary>
        /// Called by Run before the first receive.
        /// </summary>
        public Action<WebSocket> OnOpen { get; set; } = new((webSocket) => { });

        /// <summary>
        /// Called by Run when a Close frame arrives, and also when receiving throws, so it can fire
        /// from either path.
        /// </summary>
        public Action<WebSocket> OnClose { get; set; } = new((webSocket) => { });

        /// <summary>
        /// Gets the decoded text of each Text frame. The lambdas Acceptor adds are async but stored
        /// as an Action, so they run as async void, and an exception escaping one of them does not
        /// reach Run's catch.
        /// </summary>
        public Action<WebSocket, string> OnMessage { get; set; } = new((webSocket, message) => { });

        public WebSocketHandler(WebSocket socket, string uri) : this(socket)
        {
            // The text must be an absolute URI, otherwise the Uri constructor throws
            // UriFormatException and no handler is created.
            Uri = new Uri(uri);
        }

        public WebSocketHandler(WebSocket socket, HttpContext context) : this(socket,
            string.Format("{0}://{1}{2}{3}", context.Request.Scheme, context.Request.Host, context.Request.PathBase, context.Request.Path).ToLower()
        )
        { }


        /// <summary>
        /// Completed with true by PurchaseTerminalMessage or CancelledTerminalMessage when the
        /// client sends a Delivery ack. SendAsync waits on it when a reply needs an ack.
        /// </summary>
        private TaskCompletionSource<bool> responseAck = new TaskCompletionSource<bool>();
        /// <summary>
        /// Sends message as one UTF-8 text frame. With requireAck it repeats the send every 5
        /// seconds while the socket stays open until responseAck completes with true; without it,
        /// one send that does not throw ends the call.
        /// </summary>
        public async Task SendAsync(string message, bool requireAck = false)
        {
            // Nothing is sent when the socket is not open; because of the null-conditional, a null
            // socket also returns here.
            if (_socket?.State != WebSocketState.Open)
            {
                return;
            }

            // The bytes are encoded once and the same array is resent on every retry.
            byte[] buffer = Encoding.UTF8.GetBytes(message);
            // The full message and hex dump are logged only on the first pass; retries log just a
            // short note.
            bool firstAttempt = true;

            bool ackReceived = false;
            // Loops until the reply counts as delivered or the socket leaves the Open state, for
            // example after the peer closes.
            while(_socket?.State == WebSocketState.Open && !ackReceived)
            {
                try
                {
                    if (firstAttempt)
                    {
                        Log.Information("Return : " + message);
                        // Logs every byte as two hex digits joined by hyphens, such as "7B-22",
                        // for comparing against what the client receives.
                        Log.Information("HEX : " + BitConverter.ToString(buffer.Take(buffer.Length).ToArray()));
                        firstAttempt = false;
                    }
                    else
                    {
                        Log.Information("Repeat send answer ...");
                    }

                    // endOfMessage is true, so the whole message goes out as a single complete
                    // text frame; no cancellation token is used.
                    await _socket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, CancellationToken.None);

                    if (requireAck)
                    {
                        // Caps the wait for the ack at 5000 ms per attempt.
                        var delayTask = Task.Delay(5000);
                        // Whichever task finishes first decides the outcome. If the client acks 7
                        // s after the first send, the first wait times out at 5 s, the message is
                        // resent, and the second wait sees responseAck completed.
                        var task = await Task.WhenAny(responseAck.Task, delayTask);
                        // Delivery counts only when the ack task won the race and its result is
                        // true; a timeout leaves ackReceived false, so the loop sends again.
                        ackReceived = (task == responseAck.Task) && responseAck.Task.Result;
                    }
                    else
                    {
                        // Without an ack request, a send that completes ends the loop.
                        ackReceived = true;
                    }
                }
                catch (Exception ex)
                {
                    // A failed send is only logged; ackReceived stays false, so the loop tries
                    // again as long as the socket is still open.
                    Log.Fatal("Exception > " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Raises OnOpen, then runs the receive loop and dispatches each received chunk by frame
        /// type until the socket stops being open or receiving throws.
        /// </summary>
        private async Task Run()
        {
            var buffer = new byte[BufferSize];
            OnOpen(_socket);
            try
            {
                await Receive(_socket, (result, _buffer) =>
                {
                    switch (result.MessageType)
                    {
                        case WebSocketMessageType.Text:
                            // _buffer holds exactly the received bytes, so decoding it does not
                            // pick up stale data from an earlier, longer receive.
                            string message = Encoding.UTF8.GetString(_buffer);
                            OnMessage(_socket, message.Substring(0, result.Count));
                            break;
                        // Once a Close frame has been received the socket is no longer Open, so
                        // Receive's loop ends after this callback.
                        case WebSocketMessageType.Close:
                            OnClose(_socket);
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                // Any exception from receiving, or from the synchronous part of a callback, is
                // logged and treated as a closed connection.
                Log.Fatal(ex, "Unhandled exception");
                OnClose(_socket);
            }
        }

        /// <summary>
        /// Reads frames while the socket is Open. It copies each result into a new array of exactly
        /// result.Count bytes, so the handler never sees leftover bytes and the shared buffer can
        /// be reused. EndOfMessage is not checked, so a text message longer than 10240 bytes
        /// reaches the handler as several separate chunks.
        /// </summary>
        private async Task Receive(WebSocket socket, Action<WebSocketReceiveResult, byte[]> handler)
        {
            var buffer = new byte[BufferSize];
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                var _buffer = new byte[result.Count];
                Array.Copy(buffer, _buffer, result.Count);
                handler(result, _buffer);
            }
        }

        /// <summary>
        /// Entry point for an incoming HTTP request. It accepts the WebSocket only for /api/devices
        /// and /api/pos paths, then picks the behaviour from the path segments. RequestQuery is
        /// fixed for the whole connection and is only used by the search endpoints.
        /// </summary>
        public static async Task Acceptor(HttpContext context, ScanRequestBase RequestQuery = null)
        {
            // Plain HTTP requests return here without anything being written to the response.
            if (!context.WebSockets.IsWebSocketRequest) { return; }

            string requestPath = context.Request.Path.HasValue ? context.Request.Path.Value : string.Empty;
            // The prefix test ignores case, so /API/POS passes here; the switch below still
            // matches because the handler's URI is lower-cased.
            if (!requestPath.StartsWith("/api/devices", StringComparison.OrdinalIgnoreCase) &&
                !requestPath.StartsWith("/api/pos", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var segments = context.Request.Path.Value.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // From this point the connection is a WebSocket, and every later failure is reported
            // to the client as a JSON message.
            WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();

            // Request.Path does not include PathBase, so the AbsolutePath switched on below is the
            // same path tested above, lower-cased.
            WebSocketHandler handler = new WebSocketHandler(socket, string.Format("{0}://{1}{2}", context.Request.Scheme, context.Request.Host, context.Request.Path).ToLower());
            handler.OnOpen += (_socket) =>
            {
                Log.Information("OnOpen > " + ConnectionContext.ConnectionId);
            };

            handler.OnClose += (_socket) =>
            {
                Log.Information("OnClose > " + ConnectionContext.ConnectionId);
            };

            var uri = handler.Uri;

            // Every path that passed the prefix test lands in one of these two cases, because
            // lower-casing keeps the "/api/devices" or "/api/pos" prefix.
            switch (uri.AbsolutePath)
            {
                case string absPath when absPath.StartsWith("/api/devices"):
                    // Uri.Segments keeps trailing slashes. "/api/devices/search" gives ["/",
                    // "api/", "devices/", "search"], which has length 4, so the action is
                    // "search". "/api/devices" gives 3 segments and any deeper path gives 5 or
                    // more, and both fall back to "info".
                    switch (uri.Segments.Length == 4 ? uri.Segments[3].Replace("/", "") : "info")
                    {
                        case "search":
                            // Each message reruns the same search with the RequestQuery given at
                            // connect time; the message text is not used.
                            handler.OnMessage += async (_socket, message) =>
                            {
                                handler.SearchTerminalMessage(RequestQuery, message);
                            };
                            break;

                        case "register":
                            // The message text is the JSON of the device to register.
                            handler.OnMessage += async (_socket, message) =>
                            {
                                handler.RegisterTerminalMessage(message);
                            };
                            break;


                        case "info":
                            // Every message triggers a device listing with an empty filter; the
                            // message text itself is ignored.
                            handler.OnMessage += async (_socket, message) =>
                            {
                                handler.GetTerminalMessage("");
                            };
                            break;


                        default:
                            // Unknown actions echo each message back prefixed with "Echo: ".
                            handler.OnMessage += async (_socket, message) =>
                            {
                                Logger.Console.Log("OnMessage " + message, Logger.LogType.Info);

                                await handler.SendAsync("Echo: " + message);
                            };
                            break;

                    }
                    break;

                case string absPath when absPath.StartsWith("/api/pos"):
                    // "/api/pos/dev1/purchase" gives ["/", "api/", "pos/", "dev1/", "purchase"]:
                    // with 5 segments the endpoint is the last one. "/api/pos/search" gives 4
                    // segments and endpoint "search"; any other count gives "" and falls to the
                    // echo default.
                    string endpoint =
                        uri.Segments.Length == 5 ? uri.Segments[4].Replace("/", "") :
                        uri.Segments.Length == 4 ? uri.Segments[3].Replace("/", "") : "";

                    // A device id exists only in the 5-segment form; the 4-segment form leaves it
                    // "", and the device-specific endpoints then check that empty id with
                    // DeviceExists.
                    string device_id =
                        uri.Segments.Length == 5 ? uri.Segments[3].Replace("/", "") : "";

                    switch (endpoint)
                    {
                        case "search":
                            handler.OnMessage += async (_socket, message) =>
                            {
                                handler.SearchTerminalMessage(RequestQuery, message);
                            };
                            break;

                        case "saveconfig":
                            handler.OnMessage += async (_socket, message) =>
                            {
                                // Saving takes no input, so the message content only acts as the
                                // trigger.
                                handler.SaveConfigMessage();
                            };
                            break;

                        case "purchase":
                            // Purchase does not use this handler's OnMessage. The connection is
                            // passed to PurchaseRouteHandler and this method awaits it for as long
                            // as it runs.
                            if (Program.POSDevicesConfig.DeviceExists(device_id))
                            {
                                PurchaseRouteHandler purchaseHandler = await PurchaseRouteHandler.CreateAsync(context, device_id, WebSocketHandler.Language);

                                using(purchaseHandler)
                                {
                                    // The route handler's client is registered for the device only
                                    // while RunAsync is being awaited, and it is unregistered
                                    // after RunAsync returns normally.
                                    Program.POSDevicesConfig.RegisterExternalClient(device_id, purchaseHandler.Client);
                                    await purchaseHandler.RunAsync();
                                    Program.POSDevicesConfig.UnregisterExternalClient(device_id, purchaseHandler.Client);
                                }
                            }
                            else
                            {
                                // The error text uses the process-wide Language setting; the reply
                                // is sent once without waiting for an ack.
                                ErrorResponse errorResponse = new ErrorResponse()
                                {
                                    success = false,
                                    code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.DeviceIdNotFound.Code(),
                                    description = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.DeviceIdNotFound.Description(WebSocketHandler.Language),
                                    error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.DeviceIdNotFound.DescriptionAdditional(WebSocketHandler.Language)
                                };

                                await handler.SendAsync(JsonConvert.SerializeObject(errorResponse));
                            }
                            break;

                        case "cancel":
                            if (Program.POSDevicesConfig.DeviceExists(device_id))
                            {
                                // The raw socket is wrapped and registered under the device before
                                // any message arrives, so the device side can reach this client.
                                WebSocketExternalClient cancelClient = new WebSocketExternalClient(socket, null, null);
                                Program.POSDevicesConfig.RegisterExternalClient(device_id, cancelClient);


                                // Each message is treated as either a Delivery ack or a void
                                // request for this device.
                                handler.OnMessage += async (_socket, message) =>
                                {
                                    handler.CancelledTerminalMessage(device_id, message);
                                };
                            }
                            else
                            {
                                ErrorResponse errorResponse = new ErrorResponse()
                                {
                                    success = false,
                                    code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.DeviceIdNotFound.Code(),
                                    description = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.DeviceIdNotFound.Description(WebSocketHandler.Language),
                                    error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.DeviceIdNotFound.DescriptionAdditional(WebSocketHandler.Language)
                                };

                                await handler.SendAsync(JsonConvert.SerializeObject(errorResponse));
                            }
                            break;

                        case "last-result":
                            if (Program.POSDevicesConfig.DeviceExists(device_id))
                            {
                                // Registered in the same way as for cancel, before the message
                                // callback is attached.
                                WebSocketExternalClient lastResultClient = new WebSocketExternalClient(socket, null, null);
                                Program.POSDevicesConfig.RegisterExternalClient(device_id, lastResultClient);

                                // Every message asks for the device's last operation result.
                                handler.OnMessage += async (_socket, message) =>
                                {
                                    handler.LastResultTerminalMessage(device_id, message);
                                };
                            }
                            else
                            {
                                ErrorResponse errorResponse = new ErrorResponse()
                                {
                                    success = false,
                                    code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.DeviceIdNotFound.Code(),
                                    description = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.DeviceIdNotFound.Description(WebSocketHandler.Language),
                                    error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.DeviceIdNotFound.DescriptionAdditional(WebSocketHandler.Language)
                                };

                                await handler.SendAsync(JsonConvert.SerializeObject(errorResponse));
                            }
                            break;

                        default:
                            // This also covers an empty endpoint, such as a bare "/api/pos" or a
                            // path with six or more segments.
                            handler.OnMessage += async (_socket, message) =>
                            {
                                Logger.Console.Log("OnMessage " + message, Logger.LogType.Info);

                                await handler.SendAsync("Echo: " + message);
                            };
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Registers the ASP.NET Core WebSocket middleware with 60-second keep-alive pings and the
        /// same buffer size the handler receives with; it maps no path itself.
        /// </summary>
        public static void Map(IApplicationBuilder app)
        {
            app.UseWebSockets(new WebSocketOptions()
            {
                KeepAliveInterval = TimeSpan.FromSeconds(60),
                ReceiveBufferSize = WebSocketHandler.BufferSize
            });
        }



        /// <summary>
        /// Static, so it is shared by every handler and connection; changing it switches the
        /// language of the status texts in all later error replies. The default is Uk.
        /// </summary>
        public static Language Language { get; set; } = Language.Uk;


        /// <summary>
        /// Lists devices using data as the filter and sends back either the DTO array or whatever
        /// error result the service returned. SendAsync is not awaited, so the reply goes out in
        /// the background and its own failures are only logged inside SendAsync.
        /// </summary>
        protected void GetTerminalMessage(string data)
        {
            try
            {
                var result = ServiceCommand.GetDevices(data);
                switch (result)
                {
                    // Each case matches a specific closed generic Result type, and only the
                    // payload from GetData is serialized, not the Result wrapper.
                    case Result<CommonClasses.Devices.POSDeviceDTO[]> rDeviceDTOArray:
                        SendAsync(JsonConvert.SerializeObject(rDeviceDTOArray.GetData()));
                        break;
                    case Result<CommonClasses.Response.HTTPValidationError> rHTTPValidationError:
                        SendAsync(JsonConvert.SerializeObject(rHTTPValidationError.GetData()));
                        break;
                    case Result<CommonClasses.Response.ValidationError> rValidationError:
                        SendAsync(JsonConvert.SerializeObject(rValidationError.GetData()));
                        break;
                    case Result<ErrorResponse> rErrorResponse:
                        SendAsync(JsonConvert.SerializeObject(rErrorResponse.GetData()));
                        break;
                    // A result type not listed above becomes a ResultCodeIsUnknown error. When the
                    // result is non-null its JSON is appended, for example "<description> =>
                    // {...}", so the unexpected value can still be seen by the client.
                    default:
                        ErrorResponse errorResponse = new ErrorResponse()
                        {
                            success = false,
                            code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Description(WebSocketHandler.Language),
                            error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(WebSocketHandler.Language)
                        };
                        if (result != null)
                        {
                            errorResponse.description += " => " + JsonConvert.SerializeObject(result);
                        }

                        SendAsync(JsonConvert.SerializeObject(errorResponse));
                        break;
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Fatal(exception, "Unhandled exception");

                // The exception is turned into a code, message and description through the
                // AdditionalData extension, and the client receives those fields.
                ExceptionAdditionalData exceptionAdditionalData = exception.AdditionalData();

                ErrorResponse errorResponse = new ErrorResponse()
                {
                    success = false,
                    code = exceptionAdditionalData.ErrorCode,
                    description = exceptionAdditionalData.ErrorMessage,
                    error = exceptionAdditionalData.ErrorDescription
                };

                SendAsync(JsonConvert.SerializeObject(errorResponse));
            }
        }

        /// <summary>
        /// Runs a terminal search only for a POSScanRequest; data is accepted but not used. Any
        /// other request type, including null, ends in the exception branch and an error reply.
        /// </summary>
        protected void SearchTerminalMessage(ScanRequestBase RequestQuery, string data)
        {
            try
            {
                if (RequestQuery is POSScanRequest request)
                {
                    var result = ServiceCommand.SearchTerminals(request);
                    switch (result)
                    {
                        case Result<POSScanResponse> rDeviceDTO:
                            SendAsync(JsonConvert.SerializeObject(rDeviceDTO.GetData()));
                            break;
                        case Result<CommonClasses.Response.HTTPValidationError> rHTTPValidationError:
                            SendAsync(JsonConvert.SerializeObject(rHTTPValidationError.GetData()));
                            break;
                        case Result<CommonClasses.Response.ValidationError> rValidationError:
                            SendAsync(JsonConvert.SerializeObject(rValidationError.GetData()));
                            break;
                        case Result<ErrorResponse> rErrorResponse:
                            SendAsync(JsonConvert.SerializeObject(rErrorResponse.GetData()));
                            break;
                        // IP addresses are turned into their text form, so the client gets a plain
                        // JSON array of strings.
                        case Result<System.Net.IPAddress[]> rIPAddressArray:
                            SendAsync(JsonConvert.SerializeObject(rIPAddressArray.GetData()?.Select(ip => ip.ToString()).ToArray()));
                            break;
                        case Result<CommonClasses.TerminalsData.DeviceDataUSB[]> rDeviceDataUSBArray:
                            SendAsync(JsonConvert.SerializeObject(rDeviceDataUSBArray.GetData()));
                            break;
                        default:
                            ErrorResponse errorResponse = new ErrorResponse()
                            {
                                success = false,
                                code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Code(),
                                description = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Description(WebSocketHandler.Language),
                                error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(WebSocketHandler.Language)
                            };
                            if (result != null)
                            {
                                errorResponse.description += " => " + JsonConvert.SerializeObject(result);
                            }

                            SendAsync(JsonConvert.SerializeObject(errorResponse));
                            break;
                    }
                }
                else
                {
                    // This throw is caught by the catch below, so the client receives an
                    // ErrorResponse built from this exception rather than losing the connection.
                    throw new InvalidOperationException("SearchTerminals підтримує тільки POSScanRequest");
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Fatal(exception, "Unhandled exception");

                ExceptionAdditionalData exceptionAdditionalData = exception.AdditionalData();

                ErrorResponse errorResponse = new ErrorResponse()
                {
                    success = false,
                    code = exceptionAdditionalData.ErrorCode,
                    description = exceptionAdditionalData.ErrorMessage,
                    error = exceptionAdditionalData.ErrorDescription
                };

                SendAsync(JsonConvert.SerializeObject(errorResponse));
            }
        }


        /// <summary>
        /// Registers the device described by the JSON in data and sends back the registered DTO or
        /// the error result.
        /// </summary>
        protected void RegisterTerminalMessage(string data)
        {
            try
            {
                // The untyped parse is done first, so text that is not valid JSON throws here and
                // is reported through the catch before any registration is attempted.
                JsonConvert.DeserializeObject(data);
                // A literal JSON null deserializes to a null DTO, which is then passed on to
                // DeviceRegister as is.
                var result = ServiceCommand.DeviceRegister(JsonConvert.DeserializeObject<CommonClasses.Devices.POSDeviceDTO>(data));
                switch (result)
                {
                    case Result<CommonClasses.Devices.POSDeviceDTO> rDeviceDTO:
                        SendAsync(JsonConvert.SerializeObject(rDeviceDTO.GetData()));
                        break;
                    case Result<CommonClasses.Response.HTTPValidationError> rHTTPValidationError:
                        SendAsync(JsonConvert.SerializeObject(rHTTPValidationError.GetData()));
                        break;
                    case Result<CommonClasses.Response.ValidationError> rValidationError:
                        SendAsync(JsonConvert.SerializeObject(rValidationError.GetData()));
                        break;
                    case Result<ErrorResponse> rErrorResponse:
                        SendAsync(JsonConvert.SerializeObject(rErrorResponse.GetData()));
                        break;
                    default:
                        ErrorResponse errorResponse = new ErrorResponse()
                        {
                            success = false,
                            code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Description(WebSocketHandler.Language),
                            error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(WebSocketHandler.Language)
                        };
                        if (result != null)
                        {
                            errorResponse.description += " => " + JsonConvert.SerializeObject(result);
                        }

                        SendAsync(JsonConvert.SerializeObject(errorResponse));
                        break;
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Fatal(exception, "Unhandled exception");

                ExceptionAdditionalData exceptionAdditionalData = exception.AdditionalData();

                ErrorResponse errorResponse = new ErrorResponse()
                {
                    success = false,
                    code = exceptionAdditionalData.ErrorCode,
                    description = exceptionAdditionalData.ErrorMessage,
                    error = exceptionAdditionalData.ErrorDescription
                };

                SendAsync(JsonConvert.SerializeObject(errorResponse));
            }
        }


        /// <summary>
        /// Asks the service to save the configuration and sends back the BaseResponseDTO or the
        /// error result; it reads no client input.
        /// </summary>
        protected void SaveConfigMessage()
        {
            try
            {
                var result = ServiceCommand.SaveConfig();
                switch (result)
                {
                    case Result<BaseResponseDTO> rBaseResponseDTO:
                        SendAsync(JsonConvert.SerializeObject(rBaseResponseDTO.GetData()));
                        break;
                    case Result<CommonClasses.Response.HTTPValidationError> rHTTPValidationError:
                        SendAsync(JsonConvert.SerializeObject(rHTTPValidationError.GetData()));
                        break;
                    case Result<CommonClasses.Response.ValidationError> rValidationError:
                        SendAsync(JsonConvert.SerializeObject(rValidationError.GetData()));
                        break;
                    case Result<ErrorResponse> rErrorResponse:
                        SendAsync(JsonConvert.SerializeObject(rErrorResponse.GetData()));
                        break;
                    default:
                        ErrorResponse errorResponse = new ErrorResponse()
                        {
                            success = false,
                            code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Description(WebSocketHandler.Language),
                            error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(WebSocketHandler.Language)
                        };
                        if (result != null)
                        {
                            errorResponse.description += " => " + JsonConvert.SerializeObject(result);
                        }

                        SendAsync(JsonConvert.SerializeObject(errorResponse));
                        break;
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Fatal(exception, "Unhandled exception");

                ExceptionAdditionalData exceptionAdditionalData = exception.AdditionalData();

                ErrorResponse errorResponse = new ErrorResponse()
                {
                    success = false,
                    code = exceptionAdditionalData.ErrorCode,
                    description = exceptionAdditionalData.ErrorMessage,
                    error = exceptionAdditionalData.ErrorDescription
                };

                SendAsync(JsonConvert.SerializeObject(errorResponse));
            }
        }

        /// <summary>
        /// Handles one message for a purchase. An ack message only completes responseAck and sends
        /// nothing. Any other message is read as a PerformPurchaseDTO, run through
        /// ServiceCommand.Purchase, and the resulting JSON is sent with the ack requirement taken
        /// from the request.
        /// </summary>
        protected void PurchaseTerminalMessage(string device_id, string data)
        {
            // Every branch below only fills in result; a single SendAsync at the end sends
            // whatever was chosen.
            string result = string.Empty;
            // Stays false unless a purchase request was read, so error replies are sent once
            // without waiting for an ack.
            bool requireAck = false;

            try
            {
                using (ControllerExecution<AckMessage> controllerExecution = new ControllerExecution<AckMessage>(data))
                {
                    // The ack check comes first, so an ack sent while a reply is waiting completes
                    // that wait instead of being treated as a new purchase.
                    if (controllerExecution.isDataReading)
                    {
                        AckMessage? requestData = controllerExecution.bodyData;
                        if (requestData != null)
                        {
                            if (requestData.type_ack == TypeAck.Delivery)
                            {
                                // This is what lets a pending SendAsync with requireAck stop
                                // resending.
                                responseAck.SetResult(true);
                            }
                            // Any readable ack ends the method here, even if it is not a Delivery
                            // ack, and no reply is sent for it.
                            return;
                        }
                    }
                }

                Result operationResult;

                using (ControllerExecution<PerformPurchaseDTO> controllerExecution = new ControllerExecution<PerformPurchaseDTO>(data))
                {
                    if (controllerExecution.isDataReading)
                    {
                        Log.Information("Purchase > " + data);
                        operationResult = ServiceCommand.Purchase(device_id, controllerExecution.bodyData);
                        requireAck = controllerExecution.bodyData.RequireAck;
                    }
                    else
                    {
                        // A body that cannot be read becomes a failed Result carrying
                        // ControllerExecution's own error response, and the switch below sends it
                        // like any other error.
                        operationResult = Result.Fail<ErrorResponse>(controllerExecution.errorResponse);
                    }
                }

                switch (operationResult)
                {
                    case Result<BaseResponseDTO> rBaseResponseDTO:
                        result = JsonConvert.SerializeObject(rBaseResponseDTO.GetData());
                        break;
                    case Result<CommonClasses.Response.HTTPValidationError> rHTTPValidationError:
                        result = JsonConvert.SerializeObject(rHTTPValidationError.GetData());
                        break;
                    case Result<CommonClasses.Response.ValidationError> rValidationError:
                        result = JsonConvert.SerializeObject(rValidationError.GetData());
                        break;
                    case Result<ErrorResponse> rErrorResponse:
                        result = JsonConvert.SerializeObject(rErrorResponse.GetData());
                        break;
                    default:
                        ErrorResponse errorResponse = new ErrorResponse()
                        {
                            success = false,
                            code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Description(WebSocketHandler.Language),
                            error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(WebSocketHandler.Language)
                        };
                        if (operationResult != null)
                        {
                            errorResponse.description += " => " + JsonConvert.SerializeObject(operationResult);
                        }

                        result = JsonConvert.SerializeObject(errorResponse);
                        break;
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Fatal(exception, "Unhandled exception");

                ExceptionAdditionalData exceptionAdditionalData = exception.AdditionalData();

                ErrorResponse errorResponse = new ErrorResponse()
                {
                    success = false,
                    code = exceptionAdditionalData.ErrorCode,
                    description = exceptionAdditionalData.ErrorMessage,
                    error = exceptionAdditionalData.ErrorDescription
                };

                result = JsonConvert.SerializeObject(errorResponse);
            }

            // If no branch produced text, the client still receives a JSON error instead of an
            // empty frame.
            if (string.IsNullOrWhiteSpace(result))
            {
                ErrorResponse errorResponse = new ErrorResponse()
                {
                    success = false,
                    code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Code(),
                    description = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Description(WebSocketHandler.Language),
                    error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(WebSocketHandler.Language)
                };

                result = JsonConvert.SerializeObject(errorResponse);

                Serilog.Log.Fatal("Response object is null > " + result);
            }

            // The task is not awaited, so this method returns once the send has started; the
            // receive loop can then pass on the client's ack while SendAsync is waiting for it.
            SendAsync(result, requireAck);
        }


        /// <summary>
        /// Same ack handling as PurchaseTerminalMessage. Any other message is taken as a void or
        /// refund request for the device, and every reply, including error replies, is sent with
        /// the request's ack setting.
        /// </summary>
        protected void CancelledTerminalMessage(string device_id, string data)
        {
            bool requireAck = false;
            try
            {
                using (ControllerExecution<AckMessage> controllerExecution = new ControllerExecution<AckMessage>(data))
                {
                    if (controllerExecution.isDataReading)
                    {
                        AckMessage? requestData = controllerExecution.bodyData;
                        if (requestData != null)
                        {
                            if (requestData.type_ack == TypeAck.Delivery)
                            {
                                responseAck.SetResult(true);
                            }
                            return;
                        }
                    }
                }

                Log.Information("Cancel/Refund > " + data);

                // Unlike purchase, the body is read directly with JsonConvert, so text that is not
                // valid JSON ends in the catch below.
                PerformVoidDTO? cancelData = JsonConvert.DeserializeObject<PerformVoidDTO>(data);

                var operationResult = ServiceCommand.Cancel(device_id, cancelData);
                // This runs only after Cancel returns. An exception thrown before this line leaves
                // requireAck false, so the error reply is sent once without waiting for an ack.
                requireAck = cancelData.RequireAck;
                switch (operationResult)
                {
                    case Result<BaseResponseDTO> rBaseResponseDTO:
                        SendAsync(JsonConvert.SerializeObject(rBaseResponseDTO.GetData()), requireAck);
                        break;
                    case Result<CommonClasses.Response.HTTPValidationError> rHTTPValidationError:
                        SendAsync(JsonConvert.SerializeObject(rHTTPValidationError.GetData()), requireAck);
                        break;
                    case Result<CommonClasses.Response.ValidationError> rValidationError:
                        SendAsync(JsonConvert.SerializeObject(rValidationError.GetData()), requireAck);
                        break;
                    case Result<ErrorResponse> rErrorResponse:
                        SendAsync(JsonConvert.SerializeObject(rErrorResponse.GetData()), requireAck);
                        break;
                    default:
                        ErrorResponse errorResponse = new ErrorResponse()
                        {
                            success = false,
                            code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Description(WebSocketHandler.Language),
                            error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(WebSocketHandler.Language)
                        };
                        if (operationResult != null)
                        {
                            errorResponse.description += " => " + JsonConvert.SerializeObject(operationResult);
                        }

                        SendAsync(JsonConvert.SerializeObject(errorResponse), requireAck);
                        break;
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Fatal(exception, "Unhandled exception");

                ExceptionAdditionalData exceptionAdditionalData = exception.AdditionalData();

                ErrorResponse errorResponse = new ErrorResponse()
                {
                    success = false,
                    code = exceptionAdditionalData.ErrorCode,
                    description = exceptionAdditionalData.ErrorMessage,
                    error = exceptionAdditionalData.ErrorDescription
                };

                SendAsync(JsonConvert.SerializeObject(errorResponse), requireAck);
            }
        }

        /// <summary>
        /// Sends the device's last operation result; data is only logged and does not affect the
        /// query. Replies never wait for an ack.
        /// </summary>
        protected void LastResultTerminalMessage(string device_id, string data)
        {
            try
            {
                Log.Information("Last result > " + data);
                var operationResult = ServiceCommand.LastResultOperation(device_id);

                switch (operationResult)
                {
                    case Result<BaseResponseDTO> rBaseResponseDTO:
                        SendAsync(JsonConvert.SerializeObject(rBaseResponseDTO.GetData()));
                        break;
                    case Result<CommonClasses.Response.HTTPValidationError> rHTTPValidationError:
                        SendAsync(JsonConvert.SerializeObject(rHTTPValidationError.GetData()));
                        break;
                    case Result<CommonClasses.Response.ValidationError> rValidationError:
                        SendAsync(JsonConvert.SerializeObject(rValidationError.GetData()));
                        break;
                    case Result<ErrorResponse> rErrorResponse:
                        SendAsync(JsonConvert.SerializeObject(rErrorResponse.GetData()));
                        break;
                    default:
                        ErrorResponse errorResponse = new ErrorResponse()
                        {
                            success = false,
                            code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Code(),
                            description = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.Description(WebSocketHandler.Language),
                            error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(WebSocketHandler.Language)
                        };
                        if (operationResult != null)
                        {
                            errorResponse.description += " => " + JsonConvert.SerializeObject(operationResult);
                        }

                        SendAsync(JsonConvert.SerializeObject(errorResponse));
                        break;
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Fatal(exception, "Unhandled exception");

                ExceptionAdditionalData exceptionAdditionalData = exception.AdditionalData();

                ErrorResponse errorResponse = new ErrorResponse()
                {
                    success = false,
                    code = exceptionAdditionalData.ErrorCode,
                    description = exceptionAdditionalData.ErrorMessage,
                    error = exceptionAdditionalData.ErrorDescription
                };

                SendAsync(JsonConvert.SerializeObject(errorResponse));
            }
        }
    }
}
