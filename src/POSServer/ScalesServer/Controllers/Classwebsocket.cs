/*
 * Streams scale weight readings to WebSocket clients and adds request-validation and Swagger
 * helpers for the scales API. A WebSocketHandler is built by one of the static
 * HandleWebSocketCommunication overloads, which attach logging and request-parsing callbacks and
 * then call Run. Run starts a once-per-second polling task that calls GetWeight with the last
 * WeightRequest the client sent, while the receive loop dispatches incoming frames to OnMessage
 * and OnClose; both stop once the socket leaves the Open state. GetWeight creates the scale driver
 * on its first tick and afterwards sends each reading, or an error built from the exception, back
 * through SendAsync. The validation filter rejects non-JSON POST and PUT bodies, and the two
 * Swagger filters put a usage description on the ScalesSocket tag.
 */
using Newtonsoft.Json;
using POSServer.ScalesServer.Exceptions;
using POSServer.ScalesServer.Schemas.Request;
using Serilog;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using POSServer.ScalesServer.Schemas.Response;
using System.Runtime;
using POSServer.ScalesServer.Protocols;
using POSServer.ScalesServer.Protocols.Obrilia;
using CommonClasses.Serialization;
using Microsoft.AspNetCore.Http;
using CommonClasses.ScalesServer.Devices;
using POSServer.ScalesServer.Interfaces;
using POSServer.ScalesServer.Configs;
using CommonClasses;

namespace POSServer.ScalesServer.Controllers
{
    class WebSocketHandler
    {
        /// <summary>
        /// Receive buffer size of 10240 bytes; frames are not reassembled, so each ReceiveAsync
        /// result is handed on as its own message.
        /// </summary>
        public const int BufferSize = 1024 * 10;

        /// <summary>
        /// Callbacks start as no-ops so they can be invoked without null checks; the static
        /// factories add handlers with +=.
        /// </summary>
        public Action<WebSocket> OnOpen { get; set; } = (WebSocket webSocket) => { };
        public Action<WebSocket> OnClose { get; set; } = (WebSocket webSocket) => { };
        public Action<WebSocket, string> OnMessage { get; set; } = (WebSocket webSocket, string message) => { };

        private readonly WebSocket _socket;
        private readonly Uri Uri;

        private ScaleDeviceDTO _deviceDTO;
        /// <summary>
        /// Scale driver; while null, the next GetWeight tick creates it from _deviceDTO instead of
        /// reading.
        /// </summary>
        public ScaleInterfaceBase handler;
        /// <summary>
        /// Last request parsed from the client; null until the first text message arrives.
        /// </summary>
        public WeightRequest weightRequest;

        public WebSocketHandler(WebSocket socket)
        {
            _socket = socket;
        }

        public WebSocketHandler(WebSocket socket, string uri)
        {
            _socket = socket;
            Uri = new Uri(uri);
        }

        /// <summary>
        /// Builds a lower-cased URL from scheme, host, path base and path; the query string is not
        /// included.
        /// </summary>
        public WebSocketHandler(WebSocket socket, HttpContext context) {
            _socket = socket;
            Uri = new Uri($"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}{context.Request.Path}".ToLower());
        }

        /// <summary>
        /// No driver yet: GetWeight creates one from deviceDTO on the first polling tick.
        /// </summary>
        public WebSocketHandler(WebSocket socket, ScaleDeviceDTO deviceDTO)
        {
            _socket = socket;
            _deviceDTO = deviceDTO;
        }

        /// <summary>
        /// Takes an existing driver, so readings start on the first tick.
        /// </summary>
        public WebSocketHandler(WebSocket socket, ScaleInterfaceBase scalesManager)
        {
            _socket = socket;
            _deviceDTO = scalesManager.ScaleDevice;
            handler = scalesManager;
        }

        public static string Language { get; set; } = "ua";

        // Метод для мониторинга состояния соединения
        private async Task MonitorConnectionAsync(WebSocket webSocket, CancellationToken cancellationToken)
        {
            // Checks the socket state every 100 ms; a cancelled token makes Task.Delay throw
            // OperationCanceledException to the caller rather than ending the loop quietly.
            while (!cancellationToken.IsCancellationRequested)
            {
                // Проверяем состояние WebSocket
                if (webSocket.State != WebSocketState.Open)
                {
                    Console.WriteLine("WebSocket-з'єднання закрито.");
                    break; // Выходим из цикла, если соединение закрыто
                }

                // Пауза между проверками состояния
                await Task.Delay(100, cancellationToken);
            }
        }
        
        #region Run

        /// <summary>
        /// OnOpen fires before polling starts. Run completes when the receive loop ends, while the
        /// polling task, which is not awaited, stops on its own once the socket is no longer Open.
        /// </summary>
        async Task Run()
        {
            OnOpen(_socket);

            Task.Run(async () => {
                while (_socket.State == WebSocketState.Open)
                {
                    // Called once per second with whatever request is current; with a device-only
                    // handler the first tick only creates the driver, so the first reading arrives
                    // about a second later.
                    GetWeight(weightRequest);
                    await Task.Delay(1000);
                }
            });

            try
            {
                await Receive(_socket, (result, _buffer) =>
                {
                    switch (result.MessageType)
                    {
                        case WebSocketMessageType.Text:
                            string message = Encoding.UTF8.GetString(_buffer);
                            OnMessage(_socket, message.Substring(0, result.Count));
                            break;

                        // A close frame only triggers OnClose; the loop then ends because
                        // ReceiveAsync has moved the state out of Open.
                        case WebSocketMessageType.Close:
                            OnClose(_socket);
                            break;
                    }
                });
            }
            catch (Exception e)
            {
                // A failed receive, such as an aborted connection, is logged and still reported
                // through OnClose.
                Log.Fatal(e, "Unhandled exception");
                OnClose(_socket);
            }
        }

        /// <summary>
        /// Waits without a timeout for each frame and passes it on with the shared buffer, which
        /// the next receive overwrites.
        /// </summary>
        async Task Receive(WebSocket socket, Action<WebSocketReceiveResult, byte[]> handler)
        {
            var buffer = new byte[BufferSize];

            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                handler(result, buffer);
            }
        }

        #endregion

        /// <summary>
        /// Serializes result.GetData() once and sends it as one text frame. If sending throws while
        /// the socket stays Open, the loop tries again; it ends after one successful send, or as
        /// soon as the socket is not Open, in which case nothing is sent.
        /// </summary>
        public async Task SendAsync(WebSocket socket, CommonClasses.Result result)
        {
            bool sendAnswer = true;

            string message = JsonConvert.SerializeObject(result.GetData());
            byte[] data = Encoding.UTF8.GetBytes(message);

            while (sendAnswer)
            {
                if (socket.State == WebSocketState.Open)
                {
                    try
                    {
                        await socket.SendAsync(new ArraySegment<byte>(data, 0, data.Length), WebSocketMessageType.Text, true, CancellationToken.None);
                        // Successful results log at Information and failures at Error, each with
                        // the payload and its bytes as hyphenated hex, so "{}" logs 7B-7D.
                        if (result.Success)
                        {
                            Log.Information($"Return : {message}");
                            Log.Information($"HEX : {BitConverter.ToString(data.Take(data.Length).ToArray())}");
                        }
                        else
                        {
                            Log.Error($"Return : {message}");
                            Log.Error($"HEX : {BitConverter.ToString(data.Take(data.Length).ToArray())}");
                        }

                        sendAnswer = false;
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal(ex, ex.Message ?? "");
                    }
                }
                else
                {
                    sendAnswer = false;
                }
            }
        }

        /// <summary>
        /// Runs on every polling tick. The first tick without a driver only creates it; later ticks
        /// read the scale and send the result. Any exception, including one from CreateDriver, is
        /// turned into an Error payload with the code and texts from AdditionalData and sent
        /// instead. Sends are not awaited, so a tick does not wait for delivery.
        /// </summary>
        protected void GetWeight( WeightRequest weightRequest)
        {
            try
            {
                if(handler == null)
                {
                    handler = ServiceCommands.CreateDriver(_deviceDTO);
                }
                else
                {
                    // The same driver reads every tick with the client's last request, so it
                    // remembers the price already sent to the scale.
                    CommonClasses.Result model = handler.GetWeight(weightRequest);
                    SendAsync(_socket, model);
                }
            }
            catch (Exception ex)
            {
                var error = ex.AdditionalData();

                var errorData = new CommonClasses.Response.Error()
                {
                    success = false,
                    code = error.ErrorCode,
                    description = error.ErrorMessage,
                    error = error.ErrorDescription
                };
                SendAsync(_socket, CommonClasses.Result.Fail(errorData));
            }
        }

        

        // Основний метод для обробки WebSocket
        public static async Task HandleWebSocketCommunication(WebSocket webSocket)
        {
            // Only supplies the token for the error sends below; it is cancelled and disposed in
            // finally.
            var cts = new CancellationTokenSource();

            try
            {
                // No device is known on these routes: the driver refuses the null device, and
                // the client gets that error below.
                CasAp handler = new CasAp((ScaleDeviceDTO)null);
                // Polls every 500 ms while the socket is Open; an exception from a reading or a
                // send ends the loop without a reply, unlike exceptions thrown before the loop,
                // which reach the outer handlers.
                while (webSocket.State == WebSocketState.Open)
                {
                    try
                    {
                        await Task.Delay(500);
                        var result = handler.GetWeight(null);

                        string jsonResponse = JsonConvert.SerializeObject(result);
                        await SendWebSocketMessage(webSocket, jsonResponse);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Операцію перервано.");
            }
            catch (ScaleException ex)
            {
                // Scale errors keep their own code and description; any other exception is
                // reported as CommandExecutionError with the exception message as its description.
                var errorData = CommonClasses.Result.Fail(new CommonClasses.Response.Error()
                {
                    success = false,
                    code = ex.ErrorCode,
                    error = ex.Message,
                    description = ex.ErrorDescription
                });
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(errorData));
                await webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Помилка: {ex.Message}");

                var errorData = CommonClasses.Result.Fail(new CommonClasses.Response.Error()
                {
                    success = false,
                    code = ScaleStatuses.CommandExecutionError.Code(),
                    error = ScaleStatuses.CommandExecutionError.Description(),
                    description = ex.Message
                });
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(errorData));
                await webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token);
            }
            finally
            {
                cts.Cancel();
                cts.Dispose();
            }
        }

        /// <summary>
        /// Per-device route: closing the connection drops the driver, so any later tick would build
        /// a fresh one from the device record.
        /// </summary>
        public static async Task HandleWebSocketCommunication(ScaleDeviceDTO deviceDTO, WebSocket webSocket)
        {
            WebSocketHandler webSocketHandler = new WebSocketHandler(webSocket, deviceDTO);
            webSocketHandler.OnOpen += (WebSocket _socket) =>
            {
                Log.Information($"OnOpen");
            };
            webSocketHandler.OnClose += (WebSocket _socket) => {
                Log.Information($"OnClose");
                webSocketHandler.handler = null;
            };
            webSocketHandler.OnMessage += async (WebSocket _socket, string message) => {
                // Each text message replaces the whole request; fields left out of it are not
                // carried over from the previous one.
                webSocketHandler.weightRequest = JsonConvert.DeserializeObject<WeightRequest>(message);
            };

            await webSocketHandler.Run();
        }

        /// <summary>
        /// Shared-driver route: the driver is supplied by the caller and kept on close, so it
        /// outlives this connection.
        /// </summary>
        public static async Task HandleWebSocketCommunication(ScaleInterfaceBase scalesManager ,WebSocket webSocket)
        {
            WebSocketHandler webSocketHandler = new WebSocketHandler(socket: webSocket, scalesManager: scalesManager);
            webSocketHandler.OnOpen += (WebSocket _socket) =>
            {
                Log.Information($"OnOpen");
            };
            webSocketHandler.OnClose += (WebSocket _socket) => {
                Log.Information($"OnClose");
            };
            webSocketHandler.OnMessage += async (WebSocket _socket, string message) => {
                webSocketHandler.weightRequest = JsonConvert.DeserializeObject<WeightRequest>(message);
            };

            await webSocketHandler.Run();
        }

        // Оголошуємо метод для відправки повідомлення
        private static async Task SendWebSocketMessage(WebSocket webSocket, string message)
        {
            // Перетворюємо повідомлення в масив байтів
            var messageBytes = Encoding.UTF8.GetBytes(message);

            // Відправляємо дані на WebSocket
            var segment = new ArraySegment<byte>(messageBytes);
            // Sends the whole message as one final text frame with no cancellation.
            await webSocket.SendAsync(segment, WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }

    namespace WebSocketControllers
    {
        static class GetWeight
        {
            /// <summary>
            /// Waits two seconds and returns a fixed string; a cancelled token ends the wait with
            /// OperationCanceledException.
            /// </summary>
            public static async Task<string> GetWeightAsync(CancellationToken cancellationToken)
            {
                // Лог та імітація отримання ваги
                Console.WriteLine("Опитування стану вагів...");
                await Task.Delay(2000, cancellationToken);

                // Отримано вагу
                return "WeightRequest: 5kg";
            }
        }
    }

}

namespace POSServer.ScalesServer.Controllers.Verifications
{
    static class Request
    {
        /// <summary>
        /// Get body request
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        internal static string getBodyRequest(this Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            // Copies the request body into memory and rewinds the original stream when it can
            // seek, so later readers start from the beginning.
            MemoryStream requestBody = new MemoryStream();
            httpContext.Request.Body.CopyToAsync(requestBody);
            if (httpContext.Request.Body.CanSeek)
            {
                httpContext.Request.Body.Seek(0, System.IO.SeekOrigin.Begin);
            }
            requestBody.Seek(0, SeekOrigin.Begin);

            string bodyString = string.Empty;
            using (StreamReader streamReader = new StreamReader(requestBody))
            {
                bodyString = streamReader.ReadToEnd();
            }

            return bodyString;
        }

        /// <summary>
        /// Get body request
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        internal static string? getBodyRequest(this Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext context)
        {
            // Reads the raw body first. When that is null, empty or whitespace, it falls back to
            // serializing the bound action argument whose binding source Id is "Body", ignoring
            // case; if there are several, the last one wins.
            string? bodyString = ((Microsoft.AspNetCore.Mvc.ControllerBase?)context?.Controller)?.HttpContext.getBodyRequest();
            if (string.IsNullOrWhiteSpace(bodyString))
            {
                if (context.ActionDescriptor is Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor controllerActionDescriptor)
                {
                    foreach (var parameter in controllerActionDescriptor.Parameters)
                    {
                        Microsoft.AspNetCore.Mvc.ModelBinding.BindingSource? bindingSource = parameter.BindingInfo?.BindingSource;
                        if ((bindingSource != null) && (!string.IsNullOrEmpty(bindingSource.Id)) && (bindingSource.Id.Equals("Body", StringComparison.OrdinalIgnoreCase)))
                        {
                            if (context.ActionArguments.TryGetValue(parameter.Name, out object parameterValue))
                            {
                                bodyString = Newtonsoft.Json.JsonConvert.SerializeObject(parameterValue);
                            }
                        }
                    }
                }
            }

            return bodyString;
        }

        internal static bool IsValidationRequest(this Microsoft.AspNetCore.Routing.RouteData routeData, string requestBody)
        {
            bool valid = true;

            return valid;
        }
    }
}

namespace POSServer.ScalesServer.Controllers.Filters.Validations
{
    using POSServer.ScalesServer.Controllers.Verifications;

    class Attribute : Microsoft.AspNetCore.Mvc.Filters.ActionFilterAttribute
    {
        public override void OnActionExecuting(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext context)
        {
            // WebSocket upgrade requests skip all checks.
            if (context.HttpContext.WebSockets.IsWebSocketRequest) return;

            Microsoft.AspNetCore.Http.HttpRequest request = context.HttpContext.Request;
            if (request.Method == Microsoft.AspNetCore.Http.HttpMethods.Post || request.Method == Microsoft.AspNetCore.Http.HttpMethods.Put)
            {
                // Only POST and PUT with a positive Content-Length are checked; a missing
                // Content-Length compares as false and is let through.
                if(request.ContentLength > 0)
                {
                    // A missing Content-Type is accepted; any other type not containing
                    // application/json short-circuits the action with 415.
                    if (request.ContentType?.Contains("application/json") ?? true)
                    {
                        // body request
                        if(context.RouteData != null)
                        {
                            Request.getBodyRequest(context);
                        }
                       
                    }
                    else
                    {
                        context.Result = new Microsoft.AspNetCore.Mvc.ContentResult() { StatusCode = 415, Content = "Content type must be application/json" };
                    }
                }
            }

            // Invalid model state is only logged here; this filter does not set a response for it.
            if (!context.ModelState.IsValid)
            {
                if (context.Result is Microsoft.AspNetCore.Mvc.BadRequestObjectResult badRequestObjectResult)
                {
                    Log.Error(JsonConvert.SerializeObject(badRequestObjectResult.Value));
                }
                else
                {
                    Log.Error($"{context.Result}");
                }
            }

            base.OnActionExecuting(context);
        }
    }
}

namespace POSServer.ScalesServer.Controllers.Filters.Operations
{
    /// <summary>
    /// Adds a markdown usage example to an operation's ScalesSocket tag, only when the tag has no
    /// description yet.
    /// </summary>
    public class ScalesSocket : Swashbuckle.AspNetCore.SwaggerGen.IOperationFilter
    {
        public void Apply(Microsoft.OpenApi.Models.OpenApiOperation operation, Swashbuckle.AspNetCore.SwaggerGen.OperationFilterContext context)
        {
            // Поиск контроллера по тегу (или другому атрибуту)
            var controllerTag = operation.Tags.FirstOrDefault(t => t.Name == "ScalesSocket");
            if (controllerTag != null && controllerTag.Description == null)
            {
                controllerTag.Description = @"
            ### Загальний приклад використання:
            ```csharp
            var ob = new socket(""ws://example.com"", 8080);
            ob.connect();
            ```
            ";
            }
        }
    }
}

namespace POSServer.ScalesServer.Controllers.Filters.Documents
{
    /// <summary>
    /// Sets the same usage example on the document-level ScalesSocket tag, replacing any existing
    /// description.
    /// </summary>
    public class ControllerExample : Swashbuckle.AspNetCore.SwaggerGen.IDocumentFilter
    {
        // Этот метод будет вызываться при каждой генерации документа
        public void Apply(Microsoft.OpenApi.Models.OpenApiDocument swaggerDoc, Swashbuckle.AspNetCore.SwaggerGen.DocumentFilterContext context)
        {
            // Поиск контроллера по тегу (или другому атрибуту)
            var controllerTag = swaggerDoc.Tags.FirstOrDefault(t => t.Name == "ScalesSocket");
            if (controllerTag != null)
            {
                controllerTag.Description = @"
            ### Загальний приклад використання:
            ```csharp
            var ob = new socket(""ws://example.com"", 8080);
            ob.connect();
            ```
            ";
            }
        }
    }
}
