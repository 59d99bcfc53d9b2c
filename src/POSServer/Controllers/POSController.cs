/*
 * An ASP.NET Core controller that exposes REST and WebSocket endpoints to list, register, search,
 * configure and operate POS terminals. Most actions log the request line and then take one of two
 * paths. A WebSocket upgrade is handed to a route handler that is disposed once its RunAsync
 * finishes. Any other request calls a ServiceCommand method and writes the Result through
 * PrepareData.SetResponse or ControllerExtensions.SetResponse, or as JSON written directly. The
 * shared state is the device registry in Program.POSDevicesConfig, where per-device socket
 * sessions register their client as an external client while they run, and TaskProcessManager,
 * which keeps cancellable terminal searches under their ScanId. Actions tied to a stored device
 * look the id up before checking for an upgrade.
 */
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.ClassesExtension.POSDevice;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Search.POS;
using CommonClasses.Devices.Transport;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Localization;
using CommonClasses.Response;
using CommonClasses.SwaggerSchemas;
using CommonClasses.SwaggerSchemas.Devices.POS;
using CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate;
using CommonClasses.TaskProcessManager;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using POSServer.POSTerminals;
using POSServer.Servers.WebSocketServer;
using POSServer.Servers.WebSocketServer.POSRouteHandlers;
using POSServer.Swagger;
using RestSharp;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using Swashbuckle.AspNetCore.Filters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Policy;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace POSServer.Controllers
{
    /// <summary>
    /// The [controller] token resolves to "POS", so a relative template such as "setup_map" becomes
    /// /api/POS/setup_map. Templates that begin with "/" ignore this prefix and are used as
    /// written, which is how several actions answer on both /api/POS/... and /api/....
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Produces("application/json")]
    public class POSController : Controller
    {
        /// <summary>
        /// Maps a Result to an HTTP status by its runtime generic type and writes the JSON body
        /// straight to the response stream. The three success payload types give 200,
        /// HTTPValidationError gives 400, ValidationError gives 422 and ErrorResponse gives 503.
        /// Any other non-null Result gives 500.
        /// </summary>
        bool SetResponse_old(Result res, ControllerContext controller, int? StatusCode = null)
        {
            // Stays true unless the catch block runs. A 4xx or 5xx mapping still returns true,
            // because the flag only reports whether a body could be produced.
            bool Success = true;

            HttpContext Context = controller.HttpContext;
            // Set before the switch so that both the normal path and the exception path send JSON
            // with the right content type.
            Context.Response.ContentType = "application/json";
            string body_string = string.Empty;

            try
            {
                // Type patterns are tried from top to bottom, and each matches only a Result of
                // that closed generic type. A Result<BaseResponseDTO> therefore stops at the first
                // case with 200 and never reaches the error cases.
                switch (res)
                {
                    case Result<BaseResponseDTO> v:
                        Context.Response.StatusCode = 200;
                        body_string = JsonConvert.SerializeObject(v.GetData());
                        break;
                    case Result<ResponseDTO> v:
                        Context.Response.StatusCode = 200;
                        body_string = JsonConvert.SerializeObject(v.GetData());
                        break;
                    case Result<Merchants> v:
                        Context.Response.StatusCode = 200;
                        body_string = JsonConvert.SerializeObject(v.GetData());
                        break;
                    case Result<HTTPValidationError> v:
                        Context.Response.StatusCode = 400;
                        body_string = JsonConvert.SerializeObject(v.GetData());
                        break;
                    case Result<ValidationError> v:
                        Context.Response.StatusCode = 422;
                        body_string = JsonConvert.SerializeObject(v.GetData());
                        break;
                    case Result<ErrorResponse> v:
                        Context.Response.StatusCode = 503;
                        body_string = JsonConvert.SerializeObject(v.GetData());
                        break;
                    // Covers a plain Result and any Result<T> not listed above. For a null res the
                    // status is left untouched, the serializer yields the text "null", and the
                    // check below turns that into a 503.
                    default:
                        if (res != null) { Context.Response.StatusCode = 500; }
                        body_string = JsonConvert.SerializeObject(res);
                        break;
                }

                // Catches a null payload from any branch. For example, a Result<ResponseDTO> whose
                // GetData returns null serializes to "null". Instead of a 200 with a bare null,
                // the client gets a 503 with an ErrorResponse carrying the TerminalStatuses.Error
                // code and the suffix "Result is null".
                if (body_string.Equals("null"))
                {
                    Context.Response.StatusCode = 503;
                    body_string = JsonConvert.SerializeObject(new ErrorResponse() { success = false, code = TerminalStatuses.Error.Code(), description = $"{TerminalStatuses.Error.Description(Language.Uk)} => Result is null", error = $"{TerminalStatuses.Error.DescriptionAdditional(Language.Uk)}" });
                }
            }
            catch (Exception ex)
            {
                // The null-coalescing guarantees Log.Fatal always receives a string. Only the
                // message is logged here, not the stack trace.
                Log.Fatal(ex.Message ?? "");

                // An exception while mapping or serializing overrides any status already set with
                // 503. The body becomes an ErrorResponse built from TerminalStatuses.Exception
                // texts plus the exception message.
                Context.Response.StatusCode = 503;
                body_string = JsonConvert.SerializeObject(new ErrorResponse() { success = false, code = TerminalStatuses.Exception.Code(), description = TerminalStatuses.Exception.Description(Language.Uk) + " => " + ex.Message, error = $"{TerminalStatuses.Exception.DescriptionAdditional(Language.Uk)}" });
                Success = false;
            }

            // Every branch above assigns serializer output, so this guard only skips the write
            // when that output is an empty string.
            if (!string.IsNullOrEmpty(body_string))
            {
                // The status code has to be set before this write, because the status line and
                // headers go out with the first body bytes. The text is encoded as UTF-8 and
                // written with the stream's Write method.
                byte[] resultBody = Encoding.UTF8.GetBytes(body_string);
                Context.Response.Body.Write(resultBody, 0, resultBody.Length);
            }

            // The log line records the final status and the exact body sent, so an error reply can
            // be read back in full from the log.
            string logResponse = $"Return: StatusCode {Context.Response.StatusCode}; Content > {body_string}";

            // Only a 200 is logged at information level. Every other status, including the 400 and
            // 422 validation replies, goes to the error log.
            if (Context.Response.StatusCode == 200)
                Log.Information(logResponse);
            else
                Log.Error(logResponse);

            return Success;
        }

        /// <summary>
        /// A diagnostic endpoint hidden from Swagger that answers a plain GET with fixed text, so a
        /// client can check that HTTP routing reaches this controller.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet("/api/test")]
        [ProducesResponseType(200)]
        public IActionResult Test()
        {
            // Most actions in this controller begin with this same request-line log of method,
            // scheme, host and path. The query string appears only where the format adds it
            // explicitly.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            return Ok("This is an HTTP GET request");
        }

        /// <summary>
        /// Shares the /api/test path with Test. Inside, an upgrade request goes to the WebSocket
        /// acceptor, and any other request gets a 400 status with no body.
        /// </summary>
        [Route("/api/test"), HttpGet, WebSocketRequest]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task TestWebSocket()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            if (HttpContext.WebSockets.IsWebSocketRequest)
            {
                // The raw HttpContext is handed to WebSocketHandler.Acceptor, which keeps the
                // connection until it returns. This action writes nothing of its own on that path.
                await Servers.WebSocketServer.WebSocketHandler.Acceptor(ControllerContext.HttpContext);
            }
            else
            {
                HttpContext.Response.StatusCode = 400;
            }
        }

        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet("/api/get")]
        public async Task Get()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;

            // An upgrade request is passed to the acceptor first. When the acceptor returns,
            // execution still continues below, so the 200 status and test body are written on
            // every call to this action.
            if (HttpContext.WebSockets.IsWebSocketRequest)
            {
                await Servers.WebSocketServer.WebSocketHandler.Acceptor(context);
            }

            context.Response.StatusCode = 200;
            // A fixed BaseResponseDTO with success true, serialized with Newtonsoft and written as
            // UTF-8.
            byte[] resultBody = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new BaseResponseDTO() { success = true, msg = "The test is completed" }));
            context.Response.Body.Write(resultBody, 0, resultBody.Length);
        }

        /// <summary>
        /// Shuts down the whole server process, but only when the device list in
        /// Program.POSDevicesConfig is empty.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet("/api/exit")]
        public string ExitApplication()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            string result = "Ok";
            try
            {
                int devices_isopens = Program.POSDevicesConfig.Devices.Count;

                // Environment.Exit(0) ends the process at once. On this branch the caller may
                // receive no HTTP reply at all.
                if (Program.POSDevicesConfig.Devices.Count == 0)
                {
                    Environment.Exit(0);
                }
                else
                {
                    // With at least one device configured, the server keeps running and the caller
                    // gets this text back with the default 200 status.
                    result = "Abnormal close POS server.";
                }
            }
            catch (Exception ex) { result = ex.Message; }
            // The result is "Ok" only if Exit did not run. It is the abnormal-close text when
            // devices exist, or the exception message if reading the device list threw.
            return result;
        }

        /// <summary>
        /// A hidden test endpoint. The raw body is passed as text to VerificationResponse on a
        /// handler constructed with a null argument, and the resulting Result is written like any
        /// other service reply.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost("/api/testprotocol/{protocol}")]
        public async Task testprotocol(ProtocolType protocol, [FromBody] dynamic protocolData)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            Result result = new PrivatJSON(null).VerificationResponse(protocolData.ToString());
            await PrepareData.SetResponse(result, HttpContext);
        }

        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet("/api/GetInfo/{id}"), ProducesResponseType(200)]
        public JsonResult GetInfo(string id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            return new JsonResult($"Test {id}");
        }

        /// <summary>
        /// A relative template, so the full path is /api/POS/setup_map. The reload flag is
        /// forwarded to ServiceCommand.GetSetupMap and is false when the query omits it.
        /// </summary>
        [HttpGet("setup_map")]
        [ProducesResponseType(typeof(BankTerminalConfigurationRegistry), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 500)]
        public IActionResult SetupMap([FromQuery] bool reload = false)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            string JsonResponse = ServiceCommand.GetSetupMap(reload);
            // The service already returns JSON text. Content sends it unchanged with an
            // application/json type, instead of serializing it again as a quoted string.
            return base.Content(JsonResponse, "application/json");
        }

        [HttpGet("errors"), ProducesResponseType(200), ProducesResponseType(typeof(ErrorResponse), 500)]
        public async Task GetErrorsList()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // Takes no input. Whatever Result the service builds, success or failure, is written
            // by PrepareData.SetResponse.
            Result result = ServiceCommand.GetErrorsList();
            await PrepareData.SetResponse(result, HttpContext);
        }

        /// <summary>
        /// Reads driver information for the protocol given in the route. POST on the same template
        /// installs the driver instead.
        /// </summary>
        [HttpGet("protocol/{protocol}"), ProducesResponseType(200), ProducesResponseType(typeof(ErrorResponse), 500)]
        public async Task ProtocolInformation(ProtocolType protocol)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            Result result = ServiceCommand.DriverProtocolInformation(protocol);
            await PrepareData.SetResponse(result, HttpContext);
        }

        /// <summary>
        /// Installs the driver for the route's protocol. The outcome, success or failure, is
        /// reported only through the returned Result.
        /// </summary>
        [HttpPost("protocol/{protocol}"), ProducesResponseType(200), ProducesResponseType(typeof(ErrorResponse), 500)]
        public async Task ProtocolInstall(ProtocolType protocol)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            Result result = ServiceCommand.DriverProtocolInstall(protocol);
            await PrepareData.SetResponse(result, HttpContext);
        }

        /// <summary>
        /// Answers on both /api/POS/devices and /api/devices. A WebSocket upgrade is served by
        /// DevicesRouteHandler, and any other GET returns the device list once.
        /// </summary>
        [HttpGet("/api/[controller]/devices"), HttpGet("/api/devices")]
        [ProducesResponseType(typeof(DeviceDTO), 200)]
        [SwaggerOperation(Summary = "Get all devices", Description = "Returns a list of all devices", OperationId = "GetAllValues", Tags = new[] { "Values" })]
        public async Task GetDevices([FromQuery] string CodeRegistration = null)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext context = ControllerContext.HttpContext;

            if (context.WebSockets.IsWebSocketRequest)
            {
                // The using block disposes the handler only after RunAsync completes, which ties
                // its lifetime to the socket session. The return right after keeps the HTTP path
                // below from writing to a response the socket has already taken over.
                using (DevicesRouteHandler routeHandler = new(context, Language.Uk))
                {
                    await routeHandler.RunAsync();
                }
                return;
            }

            // CodeRegistration is optional and is passed through as null when the query lacks it.
            // How it narrows the list is decided by ServiceCommand.GetDevices.
            Result result = ServiceCommand.GetDevices(CodeRegistration);
            // Failed and successful results both end up in PrepareData.SetResponse, so the status
            // code for a failure is chosen there, not in this action.
            if (result.Success == false)
            {
                await PrepareData.SetResponse(result, HttpContext);
                return;
            }
            await PrepareData.SetResponse(result, HttpContext);
        }

        /// <summary>
        /// Returns the stored configuration of one registered device from Program.POSDevicesConfig
        /// without contacting the terminal.
        /// </summary>
        [HttpGet("/api/[controller]/devices/{device_id}"), HttpGet("/api/devices/{device_id}")]
        [ProducesResponseType(typeof(DeviceDTO), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 404), ProducesResponseType(typeof(ErrorResponse), 500)]
        public IActionResult GetDeviceConfig(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            // An unknown id gives 404 with a ValidationError. For example, "42" with no such
            // device yields the message "POS terminal not found: Id 42".
            if (Program.POSDevicesConfig.TryGetDeviceById(device_id, out var deviceConfig) == false)
            {
                return NotFound(
                    new ValidationError()
                    {
                        ErrorMessage = "POS terminal not found: Id " + device_id,
                        ErrorType = "POS terminal"
                    }
                );
            }

            string JsonResponse = JsonConvert.SerializeObject(deviceConfig, Formatting.None,
                new JsonSerializerSettings { Converters = new List<JsonConverter>() { new Newtonsoft.Json.Converters.StringEnumConverter() } });

            // Ok hands the DTO to the MVC output formatter, so the body follows the application's
            // serializer settings.
            return Ok(deviceConfig);
        }

        /// <summary>
        /// A search driven only by query values. The ScanId is always taken from
        /// ConnectionContext.ConnectionId, and DeviceType and DeviceModel are not set on the
        /// request.
        /// </summary>
        [HttpGet("devices/search")]
        [ProducesResponseType(typeof(POSScanResponse), 200), ProducesResponseType(typeof(ErrorResponse), 500)]
        public async Task SearchDevices([FromQuery] ProtocolType Protocol, [FromQuery] CommonClasses.Devices.Transport.TransportTypes TypeConnect, [FromQuery] uint Port, [FromQuery] uint Baudrate)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            POSScanRequest Query = new POSScanRequest()
            {
                ScanId = ConnectionContext.ConnectionId,
                ProtocolType = Protocol,
                ConnectType = TypeConnect,
                Port = Port,
                Baudrate = Baudrate
            };

            HttpContext context = ControllerContext.HttpContext;

            // A WebSocket client receives the search through SearchRouteHandler, which is created
            // asynchronously with the prepared query. Any other request runs the scan inside this
            // request, and the scan's Result becomes the response.
            if (context.WebSockets.IsWebSocketRequest)
            {
                using (SearchRouteHandler routeHandler = await SearchRouteHandler.CreateAsync(context, Query, Language.Uk))
                {
                    await routeHandler.RunAsync();
                }
                return;
            }

            // Unlike the other two SearchDevices overloads, this call passes no cancellation token
            // and does not register the scan with TaskProcessManager.
            await PrepareData.SetResponse(ServiceCommand.SearchTerminals(Query), HttpContext);
        }

        /// <summary>
        /// Bank, model and transport are bound from path segments to their enums. The optional
        /// ProcessId query value lets the caller choose the id under which the scan is registered.
        /// </summary>
        [HttpGet("devices/{Bank}/{DeviceModel}/{TypeConnect}/search")]
        [ProducesResponseType(typeof(Result<POSScanResponse>), 200), ProducesResponseType(typeof(ErrorResponse), 500)]
        public async Task SearchDevices(DeviceType Bank, DeviceModel DeviceModel, CommonClasses.Devices.Transport.TransportTypes TypeConnect, [FromQuery] string ProcessId,
            [FromQuery] ProtocolType Protocol, [FromQuery] uint Port, [FromQuery] uint Baudrate)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            POSScanRequest Query = new POSScanRequest()
            {
                ScanId = string.IsNullOrWhiteSpace(ProcessId) ? ConnectionContext.ConnectionId : ProcessId,
                DeviceType = Bank,
                DeviceModel = DeviceModel,
                ProtocolType = Protocol,
                ConnectType = TypeConnect,
                Port = Port,
                Baudrate = Baudrate
            };

            HttpContext context = ControllerContext.HttpContext;

            if (context.WebSockets.IsWebSocketRequest)
            {
                using (SearchRouteHandler routeHandler = await SearchRouteHandler.CreateAsync(context, Query, Language.Uk))
                {
                    await routeHandler.RunAsync();
                }
                return;
            }

            // RequestAborted is signalled when the HTTP client disconnects before the response is
            // complete.
            CancellationToken cancellationToken = HttpContext.RequestAborted;

            // Register receives the scan's ScanId and the request-abort token, and returns the
            // source whose token the search observes. The same ScanId is the key that the DELETE
            // devices/search/{ProcessId} action passes to TaskProcessManager.Cancel and Remove.
            // The source is disposed once the response has been written.
            using (CancellationTokenSource cts = TaskProcessManager.Register(Query.ScanId, cancellationToken))
            {
                await PrepareData.SetResponse(ServiceCommand.SearchTerminals(Query, cts.Token), HttpContext);
            }
        }

        /// <summary>
        /// The same search with every field taken from the JSON body. The bound object itself is
        /// modified when its ScanId is blank.
        /// </summary>
        [HttpPost("devices/search")]
        [ProducesResponseType(typeof(Result<POSScanResponse>), 200), ProducesResponseType(typeof(ErrorResponse), 500)]
        public async Task SearchDevices([FromBody] POSScanRequest RequestQuery)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            // A blank ScanId is replaced before either branch runs, so the WebSocket handler and
            // the registered scan both get a non-empty id to work with.
            if (string.IsNullOrWhiteSpace(RequestQuery.ScanId))
            {
                RequestQuery.ScanId = ConnectionContext.ConnectionId;
            }

            HttpContext context = ControllerContext.HttpContext;

            if (context.WebSockets.IsWebSocketRequest)
            {
                using (SearchRouteHandler routeHandler = await SearchRouteHandler.CreateAsync(context, RequestQuery, Language.Uk))
                {
                    await routeHandler.RunAsync();
                }
                return;
            }

            CancellationToken cancellationToken = HttpContext.RequestAborted;

            using (CancellationTokenSource cts = TaskProcessManager.Register(RequestQuery.ScanId, cancellationToken))
            {
                await PrepareData.SetResponse(ServiceCommand.SearchTerminals(RequestQuery, cts.Token), HttpContext);
            }
        }

        /// <summary>
        /// Stops a scan by its id. Cancel returning true gives 200 with no body, and false gives
        /// 404. An exception gives 500 with an ErrorResponse whose code is 9999 and whose
        /// description is the exception message.
        /// </summary>
        [HttpDelete("devices/search/{ProcessId}")]
        [ProducesResponseType(typeof(POSDeviceSearchResultSchema), 200), ProducesResponseType(typeof(ErrorResponse), 500)]
        public IActionResult SearchDevicesStop(string ProcessId)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            try
            {
                if (TaskProcessManager.Cancel(ProcessId))
                    return Ok();
                else
                    return NotFound();
            }
            catch (Exception ex)
            {
                return StatusCode(500, new ErrorResponse() { code = 9999, error = "Exception", description = ex.Message });
            }
            finally
            {
                // Runs after the return value has been chosen, so the id is removed from
                // TaskProcessManager in all three outcomes, including when no scan was found.
                TaskProcessManager.Remove(ProcessId);
            }
        }

        /// <summary>
        /// Queries a terminal that does not have to be registered. Its connection parameters come
        /// from the request body and are placed on a temporary POSDeviceDTO whose Id and Name are
        /// empty.
        /// </summary>
        [HttpPost("/api/[controller]/device/{protocol}/information")]
        [HttpPost("/api/device/{protocol}/information")]
        [Produces(typeof(POSConnectPropertiesBase))]
        [SwaggerRequestExample(typeof(POSConnectPropertiesBase), typeof(ExampleConnectProperties))]
        [ProducesResponseType(typeof(BaseResponseDTO), 200)]
        [ProducesResponseType(typeof(HTTPValidationError), 400)]
        public async Task GetTerminalInfo(ProtocolType protocol, [SwaggerRequestBody("Connect parameters", Description = "Allowed JSON data types: TCPConnectProperties, RS232ConnectProperties, LinuxRS232ConnectProperties", Required = true)][FromBody] object connectParamsDTO)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;

            // The body is bound as object, so it is written back to JSON text with Newtonsoft and
            // then parsed with System.Text.Json into the JsonElement that SetConnectParamsFromJSON
            // takes. The text is also logged as "Body > ...".
            string JsonObjectSettings = JsonConvert.SerializeObject(connectParamsDTO);
            Log.Information($"Body > {JsonObjectSettings}");
            JsonElement jsonObject = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(JsonObjectSettings);

            // An Undefined element is answered with ArgumentError and the suffix " > Mode params
            // invalid" before model state is looked at.
            if (jsonObject.ValueKind == JsonValueKind.Undefined)
            {
                Result res = Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.ArgumentError.Code(),
                    description = TerminalStatuses.ArgumentError.Description(Language.Uk) + " > Mode params invalid",
                    error = $"{TerminalStatuses.ArgumentError.DescriptionAdditional(Language.Uk)}"
                });
                ControllerExtensions.SetResponse(controller: ControllerContext, res: res);
               return;
            }

            // An invalid ModelState is written as 400 with the serialized ModelState object as the
            // body, not wrapped in an ErrorResponse.
            if (!ModelState.IsValid)
            {
                context.Response.StatusCode = 400;
                byte[] resultBody = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ModelState));
                context.Response.Body.Write(resultBody, 0, resultBody.Length);
                return;
            }

            // Only Protocol is copied from the route. Type is not set here, whereas GetMerchants
            // also fills it from its bank segment.
            POSDeviceDTO posConfigDTO = new POSDeviceDTO() { Id = "", Name = "", Protocol = protocol };

            Result result;
            // When SetConnectParamsFromJSON returns false, the same ArgumentError as above is
            // produced and ServiceCommand.GetTerminalInfo is never called.
            if (posConfigDTO.SetConnectParamsFromJSON(jsonObject))
            {
                result = ServiceCommand.GetTerminalInfo(posConfigDTO);
            }
            else
            {
                result = Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.ArgumentError.Code(),
                    description = TerminalStatuses.ArgumentError.Description(Language.Uk) + " > Mode params invalid",
                    error = $"{TerminalStatuses.ArgumentError.DescriptionAdditional(Language.Uk)}"
                });
            }

            ControllerExtensions.SetResponse(controller: ControllerContext, res: result);
        }

        /// <summary>
        /// Reads information from a registered terminal chosen by the deviceId query value. This
        /// log line appends the query string.
        /// </summary>
        [HttpGet("/api/[controller]/device/information")]
        [ProducesResponseType(typeof(BaseResponseDTO), 200)]
        [ProducesResponseType(typeof(HTTPValidationError), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 500)]
        public async Task GetTerminalInfo([FromQuery] string deviceId)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}?{HttpContext.Request.QueryString}");
            HttpContext context = ControllerContext.HttpContext;

            // The lookup comes first, so an unknown id gets the 404 reply even on an upgrade
            // request, and no socket is accepted for it.
            if (Program.POSDevicesConfig.TryGetDeviceById(deviceId, out POSDeviceDTO? posDevice))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    // TerminalInformationRouteHandler receives the stored device and runs the
                    // exchange over the socket. Nothing is written to the HTTP response on this
                    // path.
                    using (TerminalInformationRouteHandler routeHandler = new(context, posDevice, Language.Uk))
                    {
                        await routeHandler.RunAsync();
                    }
                    return;
                }

                // The full stored device configuration is logged before the terminal is contacted,
                // which records the exact connection settings used.
                Log.Information($"Device config > {JsonConvert.SerializeObject(posDevice)}");
                Result result = ServiceCommand.GetTerminalInfo(posDevice);
                ControllerExtensions.SetResponse(controller: ControllerContext, res: result);
            }
            else
            {
                // An unknown id yields InvalidTerminalId with the id appended and an explicit 404.
                // For example, deviceId=7 with no such device gives a description ending in " > Id
                // 7".
                Result result = Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.InvalidTerminalId.Code(),
                    description = TerminalStatuses.InvalidTerminalId.Description(Language.Uk) + " > Id " + deviceId,
                    error = $"{TerminalStatuses.InvalidTerminalId.DescriptionAdditional(Language.Uk)}"
                });
                ControllerExtensions.SetResponse(controller: ControllerContext, res: result, statusCode: 404);
            }

        }

        /// <summary>
        /// A PATCH action with the same lookup and 404 handling as the GET information endpoint.
        /// Only its non-socket branch calls ServiceCommand.UpdateDeviceIP.
        /// </summary>
        [HttpPatch("/api/[controller]/device/ip")]
        [ProducesResponseType(typeof(BaseResponseDTO), 200)]
        [ProducesResponseType(typeof(HTTPValidationError), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 500)]
        public async Task UpdateDeviceIP([FromQuery] string deviceId)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}?{HttpContext.Request.QueryString}");
            HttpContext context = ControllerContext.HttpContext;

            if (Program.POSDevicesConfig.TryGetDeviceById(deviceId, out POSDeviceDTO? posDevice))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    // Upgrade requests here are served by TerminalInformationRouteHandler, the
                    // same handler the GET device/information action uses.
                    using (TerminalInformationRouteHandler routeHandler = new(context, posDevice, Language.Uk))
                    {
                        await routeHandler.RunAsync();
                    }
                    return;
                }

                Log.Information($"Device config > {JsonConvert.SerializeObject(posDevice)}");
                Result result = ServiceCommand.UpdateDeviceIP(posDevice);
                ControllerExtensions.SetResponse(controller: ControllerContext, res: result);
            }
            else
            {
                Result result = Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.InvalidTerminalId.Code(),
                    description = TerminalStatuses.InvalidTerminalId.Description(Language.Uk) + " > Id " + deviceId,
                    error = $"{TerminalStatuses.InvalidTerminalId.DescriptionAdditional(Language.Uk)}"
                });
                ControllerExtensions.SetResponse(controller: ControllerContext, res: result, statusCode: 404);
            }

        }

        /// <summary>
        /// Lists the acquirers of a registered terminal, either over a socket session or as one
        /// HTTP reply.
        /// </summary>
        [HttpGet("/api/[controller]/devices/{device_id}/acquirers")]
        [HttpGet("/api/devices/{device_id}/acquirers")]
        [ProducesResponseType(typeof(ErrorResponse), 400), ProducesResponseType(typeof(ErrorResponse), 500)]
        public async Task GetAcquirers(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext context = ControllerContext.HttpContext;

            bool websocket = context.WebSockets.IsWebSocketRequest;

            if (Program.POSDevicesConfig.TryGetDeviceById(device_id, out POSDeviceDTO? DeviceDTO))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    using (GetAcquirersRouteHandler routeHandler = new(context, DeviceDTO, Language.Uk))
                    {
                        // While the socket session runs, the handler's client is registered with
                        // Program.POSDevicesConfig as an external client of this device. It is
                        // unregistered once RunAsync returns, still inside the using block and
                        // before the handler is disposed.
                        Program.POSDevicesConfig.RegisterExternalClient(device_id, routeHandler.Client);
                        await routeHandler.RunAsync();
                        Program.POSDevicesConfig.UnregisterExternalClient(device_id, routeHandler.Client);
                    }
                    return;
                }

                // Only the id is passed to the service, not the DTO found by the lookup above.
                Result result = ServiceCommand.GetAcquirers(device_id);

                // Success maps to 200 and any failure to 422. The whole Result object is
                // serialized, not just its data, so clients see the Result wrapper in both
                // outcomes.
                context.Response.StatusCode = result.Success ? 200 : 422;

                byte[] resultBody = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
                context.Response.Body.Write(resultBody, 0, resultBody.Length);
            }
            else
            {
                Result result = Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.InvalidTerminalId.Code(),
                    description = TerminalStatuses.InvalidTerminalId.Description(Language.Uk) + " > Id " + device_id,
                    error = $"{TerminalStatuses.InvalidTerminalId.DescriptionAdditional(Language.Uk)}"
                });
                ControllerExtensions.SetResponse(controller: ControllerContext, res: result, statusCode: 404);
            }
        }

        /// <summary>
        /// Reads merchants from a terminal that does not have to be registered. The bank and
        /// protocol route values set Type and Protocol on a temporary device whose Id and Name are
        /// empty.
        /// </summary>
        [HttpPost("/api/[controller]/devices/{bank}/{protocol}/merchants")]
        [HttpPost("/api/devices/{bank}/{protocol}/merchants")]
        [Produces(typeof(ConnectProperties))]
        [SwaggerRequestExample(typeof(ConnectProperties), typeof(ExampleConnectProperties))]
        [ProducesResponseType(typeof(Merchants), 200), ProducesResponseType(typeof(ErrorResponse), 400), ProducesResponseType(typeof(ErrorResponse), 500)]
        [SwaggerOperation(Summary = "Get all merchants of a terminal.", Description = "Returns a list of all merchants associated with the specified terminal.", OperationId = "GetMerchants", Tags = new[] { "Merchants" })]
        public async Task GetMerchants(DeviceType bank, ProtocolType protocol, [SwaggerRequestBody("Connect parameters", Description = "Allowed JSON data types: TCPConnectProperties, RS232ConnectProperties, LinuxRS232ConnectProperties", Required = true)][FromBody] object connectParamsDTO)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;

            // Relies on the bound body's ToString returning its JSON text, which is then parsed
            // into a JsonElement. GetTerminalInfo serializes the body with Newtonsoft instead.
            string JsonObjectSettings = connectParamsDTO.ToString();
            Log.Information($"Body > {JsonObjectSettings}");
            JsonElement jsonObject = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(JsonObjectSettings);
            // An Undefined element is rejected through PrepareData.SetResponse. The model-state
            // and connection-parameter failures below write their 400 replies directly.
            if (jsonObject.ValueKind == JsonValueKind.Undefined)
            {
                await PrepareData.SetResponse(Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.ArgumentError.Code(),
                    description = TerminalStatuses.ArgumentError.Description(Language.Uk) + " > Mode params invalid",
                    error = $"{TerminalStatuses.ArgumentError.DescriptionAdditional(Language.Uk)}"
                }), HttpContext);
                return;
            }

            if (!ModelState.IsValid)
            {
                context.Response.StatusCode = 400;
                byte[] resultBody = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ModelState));
                context.Response.Body.Write(resultBody, 0, resultBody.Length);
                return;
            }

            POSDeviceDTO posConfigDTO = new POSDeviceDTO() { Id = "", Name = "", Type = bank, Protocol = protocol };

            if (posConfigDTO.SetConnectParamsFromJSON(jsonObject) == true)
            {
                await PrepareData.SetResponse(ServiceCommand.GetMerchants(posConfigDTO), HttpContext);
            }
            else
            {
                // A connection-parameter failure here is a direct 400 with a bare ErrorResponse
                // body. GetTerminalInfo sends the same error through
                // ControllerExtensions.SetResponse instead.
                context.Response.StatusCode = 400;
                byte[] resultBody = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.ArgumentError.Code(),
                    description = TerminalStatuses.ArgumentError.Description(Language.Uk) + " > Mode params invalid",
                    error = $"{TerminalStatuses.ArgumentError.DescriptionAdditional(Language.Uk)}"
                }));
                context.Response.Body.Write(resultBody, 0, resultBody.Length);
            }
        }

        /// <summary>
        /// GET on the register path serves only WebSocket clients. DeviceRegisterRouteHandler is
        /// created asynchronously and runs the session until the socket ends.
        /// </summary>
        [HttpGet("/api/[controller]/devices/register")]
        [HttpGet("/api/devices/register")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task DeviceRegisterSocket()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext context = ControllerContext.HttpContext;

            if (context.WebSockets.IsWebSocketRequest)
            {
                using (DeviceRegisterRouteHandler routeHandler = await DeviceRegisterRouteHandler.CreateAsync(context, Language.Uk))
                {
                    await routeHandler.RunAsync();
                }
                return;
            }

            // A plain GET, for example to /api/devices/register, gets 404 with success false and
            // the error text Method "/api/devices/register" not found, built from the request
            // path.
            context.Response.StatusCode = 404;
            byte[] resultBody = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new BaseResponseDTO() { success = false, error = $"Method \"{HttpContext.Request.Path}\" not found" }));
            context.Response.Body.Write(resultBody, 0, resultBody.Length);
            return;

        }

        /// <summary>
        /// Registers a device from a POSDeviceDTO body. A failed Result is returned with 422 as the
        /// whole Result object. On success, only the POSDeviceDTO held in the Result's data is
        /// returned, with 200.
        /// </summary>
        [HttpPost("/api/[controller]/devices/register")]
        [HttpPost("/api/devices/register")]
        [SwaggerRequestExample(typeof(DeviceDTO), typeof(ExampleDeviceDTO))]
        public IActionResult DeviceRegister([FromBody] POSDeviceDTO deviceDTO)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            Result result = ServiceCommand.DeviceRegister(deviceDTO);
            if (result.Success == false)
                return StatusCode(422, result);

            HttpContext context = ControllerContext.HttpContext;

           return Ok(result.GetData<POSDeviceDTO>());
        }

        [HttpDelete("/api/[controller]/devices/{device_id}")]
        [HttpDelete("/api/devices/{device_id}")]
        public async Task DeviceDelete(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // Existence of the id is not checked in this action. ServiceCommand.DeviceDelete
            // decides the outcome and reports it in its Result.
            Result result = ServiceCommand.DeviceDelete(device_id);

            HttpContext context = ControllerContext.HttpContext;
            await PrepareData.SetResponse(result, context);
        }

        [HttpPost("/api/[controller]/saveconfig")]
        public async Task SaveConfig()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext context = ControllerContext.HttpContext;
            // On success, the msg field carries ConfigFile, or an empty string when ConfigFile is
            // null.
            if (Program.POSDevicesConfig.Save())
            {
                await PrepareData.SetResponse(
                          Result.Ok<BaseResponseDTO>(new BaseResponseDTO()
                          {
                              success = true,
                              msg = Program.POSDevicesConfig.ConfigFile ?? ""
                          }),
                      HttpContext);
            }
            else
            {
                // A false from Save is reported as DeviceConfigurationIsNotSaved. No further
                // detail about the failure is available at this point.
                await PrepareData.SetResponse(
                          Result.Fail<ErrorResponse>(new ErrorResponse()
                          {
                              success = false,
                              code = TerminalStatuses.DeviceConfigurationIsNotSaved.Code(),
                              description = TerminalStatuses.DeviceConfigurationIsNotSaved.Description(Language.Uk),
                              error = $"{TerminalStatuses.DeviceConfigurationIsNotSaved.DescriptionAdditional(Language.Uk)}"
                          }),
                      HttpContext);
            }
        }

        /// <summary>
        /// The socket counterpart of SaveConfig, on the same path but with GET. A non-upgrade GET
        /// gets the same kind of 404 JSON as the register socket endpoint.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet("/api/[controller]/saveconfig")]
        public async Task SaveConfigWebsocket()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;

            if (context.WebSockets.IsWebSocketRequest)
            {
                using (SaveConfigRouteHandler routeHandler = await SaveConfigRouteHandler.CreateAsync(context, Language.Uk))
                {
                    await routeHandler.RunAsync();
                }
                return;
            }

            context.Response.StatusCode = 404;
            byte[] resultBody = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new BaseResponseDTO() { success = false, error = $"Method \"{HttpContext.Request.Path}\" not found" }));
            context.Response.Body.Write(resultBody, 0, resultBody.Length);
        }

        /// <summary>
        /// A purchase over a WebSocket for a device that must exist in Program.POSDevicesConfig.
        /// Existence is checked before the upgrade check.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet, Route("/api/[controller]/{device_id}/purchase")]
        public async Task PurchaseSocket(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;

            if (Program.POSDevicesConfig.DeviceExists(device_id))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    using (PurchaseRouteHandler routeHandler = await PurchaseRouteHandler.CreateAsync(context, device_id, Language.Uk))
                    {
                        // The handler's client is registered as an external client of the device
                        // for as long as RunAsync runs, and is unregistered before the handler is
                        // disposed.
                        Program.POSDevicesConfig.RegisterExternalClient(device_id, routeHandler.Client);
                        await routeHandler.RunAsync();
                        Program.POSDevicesConfig.UnregisterExternalClient(device_id, routeHandler.Client);
                    }
                    return;
                }
                // A known device reached by a plain GET gets an ArgumentError saying this GET
                // endpoint is for sockets. The HTTP purchase is the POST action on the same path.
                await PrepareData.SetResponse(
                    Result.Fail<ErrorResponse>(new ErrorResponse()
                    {
                        success = false,
                        code = TerminalStatuses.ArgumentError.Code(),
                        description = TerminalStatuses.ArgumentError.Description(Language.Uk) + " > This endpoint GET \"purchase\" is only available for socket connections.",
                        error = $"{TerminalStatuses.ArgumentError.DescriptionAdditional(Language.Uk)}"
                    }),
                  HttpContext);
            }
            else
            {
                Result result = Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.InvalidTerminalId.Code(),
                    description = TerminalStatuses.InvalidTerminalId.Description(Language.Uk) + " > Id " + device_id,
                    error = $"{TerminalStatuses.InvalidTerminalId.DescriptionAdditional(Language.Uk)}"
                });
                // An unknown device gives InvalidTerminalId with an explicit 404, whether or not
                // the request asked for an upgrade.
                ControllerExtensions.SetResponse(controller: ControllerContext, res: result, statusCode: 404);
            }
        }

        /// <summary>
        /// A socket cancel endpoint with the same structure as PurchaseSocket, served by
        /// CancelRouteHandler.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet, Route("/api/[controller]/{device_id}/cancel")]
        public async Task CancelSocket(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;

            if (Program.POSDevicesConfig.DeviceExists(device_id))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    using (CancelRouteHandler routeHandler = await CancelRouteHandler.CreateAsync(context, device_id, Language.Uk))
                    {
                        // The external-client registration brackets only the RunAsync call, in the
                        // same order as the purchase socket.
                        Program.POSDevicesConfig.RegisterExternalClient(device_id, routeHandler.Client);
                        await routeHandler.RunAsync();
                        Program.POSDevicesConfig.UnregisterExternalClient(device_id, routeHandler.Client);
                    }
                    return;
                }
                // A plain GET on a known device is refused with ArgumentError naming the
                // socket-only "cancel" endpoint.
                await PrepareData.SetResponse(
                    Result.Fail<ErrorResponse>(new ErrorResponse()
                    {
                        success = false,
                        code = TerminalStatuses.ArgumentError.Code(),
                        description = TerminalStatuses.ArgumentError.Description(Language.Uk) + " > This endpoint GET \"cancel\" is only available for socket connections.",
                        error = $"{TerminalStatuses.ArgumentError.DescriptionAdditional(Language.Uk)}"
                    }),
                  HttpContext);
            }
            else
            {
                Result result = Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.InvalidTerminalId.Code(),
                    description = TerminalStatuses.InvalidTerminalId.Description(Language.Uk) + " > Id " + device_id,
                    error = $"{TerminalStatuses.InvalidTerminalId.DescriptionAdditional(Language.Uk)}"
                });
                ControllerExtensions.SetResponse(controller: ControllerContext, res: result, statusCode: 404);
            }
        }

        /// <summary>
        /// An HTTP purchase on a device. The body is read through ControllerExecution, which
        /// exposes isDataReading and bodyData typed as PerformPurchaseDTO. The object parameter
        /// carries the Swagger request-body attributes.
        /// </summary>
        [HttpPost("/api/[controller]/{device_id}/purchase")]
        [Produces(typeof(PerformPurchaseDTO))]
        [SwaggerRequestExample(typeof(PerformPurchaseDTO), typeof(ExamplePerformPurchaseDTO))]
        [ProducesResponseType(typeof(BaseResponseDTO), 200),
         ProducesResponseType(typeof(HTTPValidationError), 400),
         SwaggerResponse(422, "Validation description", typeof(ValidationError)),
         ProducesResponseType(500),
         ProducesResponseType(typeof(ErrorResponse), 503),
        ]
        public async Task Purchase(string device_id, [SwaggerRequestBody("Purchase data"), FromBody, SwaggerRequestBodyWithModel(typeof(PerformPurchaseDTO))] object jsonPurchaseDTO)
        {
            HttpContext context = ControllerContext.HttpContext;

            // The using block disposes ControllerExecution only after the response has been
            // written at the end of the block.
            using (ControllerExecution<PerformPurchaseDTO> controller = new(httpContext: base.HttpContext))
            {
                Result result;
                if (controller.isDataReading)
                {
                    // A body with Confirm_Signature true and a blank id is refused. Confirm true
                    // with id "" fails with ArgumentError. Confirm true with an id, or confirm
                    // false or missing, goes on to ServiceCommand.Purchase.
                    if (controller.bodyData?.Confirm_Signature == true && string.IsNullOrWhiteSpace(controller.bodyData?.id))
                    {
                        result = Result.Fail<ErrorResponse>(new ErrorResponse()
                        {
                            success = false,
                            code = TerminalStatuses.ArgumentError.Code(),
                            description = TerminalStatuses.ArgumentError.Description(Language.Uk) + " > The \"confirm_signature\" parameter is only available for socket connections.",
                            error = $"{TerminalStatuses.ArgumentError.DescriptionAdditional(Language.Uk)}"
                        });
                    }
                    else
                    {
                        result = ServiceCommand.Purchase(device_id, controller.bodyData);
                    }
                }
                else
                {
                    // When ControllerExecution could not read a body, the reply is ArgumentError
                    // with " > Parameters is empty" and the service is not called.
                    result = Result.Fail<ErrorResponse>(new ErrorResponse()
                    {
                        success = false,
                        code = TerminalStatuses.ArgumentError.Code(),
                        description = TerminalStatuses.ArgumentError.Description(Language.Uk) + " > Parameters is empty",
                        error = $"{TerminalStatuses.ArgumentError.DescriptionAdditional(Language.Uk)}"
                    });
                }

                context = ControllerContext.HttpContext;
                // Every outcome, the two argument errors included, is written by
                // PrepareData.SetResponse.
                await PrepareData.SetResponse(result, context);
            }
        }

        /// <summary>
        /// An HTTP cancel. The PerformVoidDTO body and the device id go straight to
        /// ServiceCommand.Cancel, and device existence is not checked in this action.
        /// </summary>
        [HttpPost("/api/[controller]/{device_id}/cancel")]
        [ProducesResponseType(typeof(BaseResponseDTO), 200),
         ProducesResponseType(typeof(HTTPValidationError), 400),
         SwaggerResponse(422, "Validation description", typeof(ValidationError)),
         ProducesResponseType(500),
         ProducesResponseType(typeof(ErrorResponse), 503),
        ]
        public async Task Cancel(string device_id, [FromBody] PerformVoidDTO value)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext context = ControllerContext.HttpContext;

            Result result = ServiceCommand.Cancel(device_id, value);
            ControllerExtensions.SetResponse(controller: ControllerContext, res: result);
        }

        /// <summary>
        /// Ping answers on one path for both sockets and plain GETs. Unlike the purchase and cancel
        /// socket endpoints, a plain GET here runs ServiceCommand.Ping.
        /// </summary>
        [HttpGet, Route("/api/[controller]/{device_id}/ping")]
        public async Task Ping(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            HttpContext context = ControllerContext.HttpContext;

            // The upgrade flag is read once, before the device check, and then reused.
            bool websocket = context.WebSockets.IsWebSocketRequest;

            if (Program.POSDevicesConfig.DeviceExists(device_id))
            {
                if (websocket)
                {
                    // PingRouteHandler is built with new rather than an async factory. Its client
                    // is registered as an external client only for the length of the socket
                    // session.
                    using (PingRouteHandler routeHandler = new(context, device_id, Language.Uk))
                    {
                        Program.POSDevicesConfig.RegisterExternalClient(device_id, routeHandler.Client);
                        await routeHandler.RunAsync();
                        Program.POSDevicesConfig.UnregisterExternalClient(device_id, routeHandler.Client);
                    }
                    return;
                }
                await PrepareData.SetResponse(ServiceCommand.Ping(device_id), context);
            }
            else
            {
                Result result = Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.InvalidTerminalId.Code(),
                    description = TerminalStatuses.InvalidTerminalId.Description(Language.Uk) + " > Id " + device_id,
                    error = $"{TerminalStatuses.InvalidTerminalId.DescriptionAdditional(Language.Uk)}"
                });
                ControllerExtensions.SetResponse(controller: ControllerContext, res: result, statusCode: 404);
            }
        }

        /// <summary>
        /// Fetches the result of the terminal's last operation, either over a socket or as one HTTP
        /// reply.
        /// </summary>
        [HttpGet, Route("/api/[controller]/{device_id}/last-result")]
        [ProducesResponseType(typeof(BaseResponseDTO), 200),
         ProducesResponseType(typeof(HTTPValidationError), 400),
         SwaggerResponse(422, "Validation description", typeof(ValidationError)),
         ProducesResponseType(500),
         ProducesResponseType(typeof(ErrorResponse), 503),
        ]
        public async Task LastResultOperation(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext context = ControllerContext.HttpContext;

            if (Program.POSDevicesConfig.DeviceExists(device_id))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    using (LastResultRouteHandler routeHandler = await LastResultRouteHandler.CreateAsync(context, device_id, Language.Uk))
                    {
                        Program.POSDevicesConfig.RegisterExternalClient(device_id, routeHandler.Client);
                        await routeHandler.RunAsync();
                        Program.POSDevicesConfig.UnregisterExternalClient(device_id, routeHandler.Client);
                    }
                    return;
                }

                // Exceptions from the service are turned into a failed Result here, so the HTTP
                // path writes an ErrorResponse instead of letting the exception leave the action.
                Result result;
                try
                {
                    result = ServiceCommand.LastResultOperation(device_id);
                }
                catch (ServiceCommandsExceptions ex)
                {
                    // ServiceCommandsExceptions carry their own code, message and description, and
                    // a null message becomes an empty description. This catch must stay before the
                    // general one, because C# rejects a catch clause that an earlier clause
                    // already covers.
                    result = Result.Fail<ErrorResponse>(new ErrorResponse()
                    {
                        success = false,
                        code = ex.ErrorCode,
                        description = ex.ErrorMessage ?? "",
                        error = ex.ErrorDescription
                    });
                }
                catch (Exception ex)
                {
                    // Any other exception is mapped by the AdditionalData extension into the code,
                    // message and description placed in the ErrorResponse.
                    ExceptionAdditionalData ErrData = ex.AdditionalData();

                    result = Result.Fail<ErrorResponse>(new ErrorResponse()
                    {
                        success = false,
                        code = ErrData.ErrorCode,
                        description = ErrData.ErrorMessage,
                        error = ErrData.ErrorDescription
                    });
                }

                await PrepareData.SetResponse(result, context);
            }
            else
            {
                Result result = Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.InvalidTerminalId.Code(),
                    description = TerminalStatuses.InvalidTerminalId.Description(Language.Uk) + " > Id " + device_id,
                    error = $"{TerminalStatuses.InvalidTerminalId.DescriptionAdditional(Language.Uk)}"
                });
                ControllerExtensions.SetResponse(controller: ControllerContext, res: result, statusCode: 404);
            }
        }

        /// <summary>
        /// Two routes share one action. Without the merchant segment, merchant_id keeps its default
        /// "". So /api/POS/7/get_batch_totals calls the service with ("7", ""), and
        /// /api/POS/7/get_batch_totals/M1 calls it with ("7", "M1").
        /// </summary>
        [HttpPost, Route("/api/[controller]/{device_id}/get_batch_totals")]
        [HttpPost, Route("/api/[controller]/{device_id}/get_batch_totals/{merchant_id}")]
        public async Task GetBatchTotals(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext context = ControllerContext.HttpContext;
            // The device id is not checked in this action. An unknown id is left to ServiceCommand
            // and reported through its Result.
            Result result = ServiceCommand.GetBatchTotals(device_id, merchant_id);
            // Written through ControllerExtensions.SetResponse without a status override, unlike
            // the 404 replies for unknown devices.
            ControllerExtensions.SetResponse(controller: ControllerContext, res: result);

        }

        /// <summary>
        /// Uses the same two-route scheme as GetBatchTotals, so merchant_id is "" when the merchant
        /// segment is absent.
        /// </summary>
        [HttpPost, Route("/api/[controller]/{device_id}/print_batch_totals")]
        [HttpPost, Route("/api/[controller]/{device_id}/print_batch_totals/{merchant_id}")]
        public async Task PrintBatchTotals(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext context = ControllerContext.HttpContext;
            Result result = ServiceCommand.PrintBatchTotals(device_id, merchant_id);
            ControllerExtensions.SetResponse(controller: ControllerContext, res: result);
        }

        /// <summary>
        /// The journal print follows the same pattern. The optional merchant segment fills
        /// merchant_id, and the service's Result is written without a status override.
        /// </summary>
        [HttpPost, Route("/api/[controller]/{device_id}/print_batch_journal")]
        [HttpPost, Route("/api/[controller]/{device_id}/print_batch_journal/{merchant_id}")]
        public async Task PrintBatchJournal(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext context = ControllerContext.HttpContext;
            Result result = ServiceCommand.PrintBatchJournal(device_id, merchant_id);
            ControllerExtensions.SetResponse(controller: ControllerContext, res: result);
        }

        /// <summary>
        /// Settlement for the device, optionally for one merchant. For example,
        /// /api/POS/7/settlement/M1 passes ("7", "M1") and /api/POS/7/settlement passes ("7", "").
        /// </summary>
        [HttpPost, Route("/api/[controller]/{device_id}/settlement")]
        [HttpPost, Route("/api/[controller]/{device_id}/settlement/{merchant_id}")]
        public async Task Settlement(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext context = ControllerContext.HttpContext;
            Result result = ServiceCommand.Settlement(device_id, merchant_id);
            ControllerExtensions.SetResponse(controller: ControllerContext, res: result);
        }

        /// <summary>
        /// Reprints the last settlement copy. It uses the same optional merchant segment, and the
        /// service's Result decides the reply.
        /// </summary>
        [HttpPost, Route("/api/[controller]/{device_id}/print_last_settle_copy")]
        [HttpPost, Route("/api/[controller]/{device_id}/print_last_settle_copy/{merchant_id}")]
        public async Task PrintLastSettleCopy(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext context = ControllerContext.HttpContext;
            Result result = ServiceCommand.PrintLastSettleCopy(device_id, merchant_id);
            ControllerExtensions.SetResponse(controller: ControllerContext, res: result);
        }

    }
}
