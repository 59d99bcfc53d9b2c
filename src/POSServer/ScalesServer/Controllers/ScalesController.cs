/*
 * Exposes the scale-device HTTP API under api/Scales: listing, searching, registering and deleting
 * scales, saving the device configuration and reading weight. Every action except Connect first
 * logs the request method and URL. Several actions then either accept a WebSocket upgrade and hand
 * the socket to WebSocketHandler, or call ServiceCommands with the Scale entry of
 * Program.ScalesDevicesConfig and pass the Result to SetHttpResponse, which writes the JSON body
 * itself. A device search is registered in TaskProcessManager under a process id, so the DELETE
 * search endpoint can cancel it from another request. Both the search and the stop endpoint remove
 * that id afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Threading.Tasks;
using CommonClasses;
using CommonClasses.Devices;
using CommonClasses.Devices.Transport;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.SwaggerSchemas;
using CommonClasses.SwaggerSchemas.Devices.POS;
using CommonClasses.SwaggerSchemas.Devices.Scales;
using CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate;
using CommonClasses.TaskProcessManager;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using POSServer.Controllers;
using POSServer.ScalesServer.Schemas.Response;
using Serilog;
using RestSharp;
using System.Collections.Concurrent;
using CommonClasses.Devices.Scale;
using System.Net;
using System.Text;
using POSServer.ScalesServer;

namespace POSServer.ScalesServer.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Produces("application/json")]
    public class ScalesController : ControllerBase
    {
        private readonly ScalesService _scaleService;

        public ScalesController(ScalesService scaleService)
        {
            _scaleService = scaleService;
        }

        /// <summary>
        /// Only reports whether the request is a WebSocket upgrade. It returns a bare 101 status
        /// without accepting the socket, and 400 with a text message for plain HTTP.
        /// </summary>
        [HttpGet("connect")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Connect()
        {
            if (HttpContext.WebSockets.IsWebSocketRequest)
            {
                return new StatusCodeResult(101);
            }
            return BadRequest("Підтримується тільки WebSocket протокол.");
        }

      
        [HttpGet("setup_map")]
        [ProducesResponseType(200)]
        public async Task SetupMap()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            var results = ServiceCommands.GetSetupMap();
            // 200 is passed as the default, but the final code comes from the Result's payload
            // type in SetHttpResponse.
            this.ControllerContext.SetHttpResponse(results, (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// Serves two protocols on one route. A WebSocket upgrade is handed to WebSocketHandler,
        /// and the socket is disposed as soon as that handler returns. A plain GET passes
        /// CodeRegistration through to ServiceCommands.GetDevices.
        /// </summary>
        [HttpGet("devices")]
        [ProducesResponseType(typeof(ScaleDeviceDTO), 200)]
        [SwaggerOperation(Summary = "Get all devices", Description = "Returns a list of all devices", OperationId = "GetAllValues", Tags = new[] { "Values" })]
        public async Task GetDevices([FromQuery] string CodeRegistration)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            if (this.ControllerContext.HttpContext.WebSockets.IsWebSocketRequest)
            {
                using (WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync())
                {
                    await WebSocketHandler.HandleWebSocketCommunication(webSocket);
                }
            }
            else
            {
                Result stat;

                // Guards against an empty configuration, or one with no Scale category, before
                // indexing it. The other actions here index the Scale entry directly, so they rely
                // on it being present.
                if (Program.ScalesDevicesConfig.Count == 0 || Program.ScalesDevicesConfig.ContainsKey(DeviceCategory.Scale) is false)
                {
                    // DeviceNotSupported texts are taken in the "ua" locale. Description may be
                    // null, so error falls back to an empty string.
                    stat = Result.Fail(new CommonClasses.Response.Error()
                    {
                        success = false,
                        code = ScaleStatuses.DeviceNotSupported.Code(),
                        error = ScaleStatuses.DeviceNotSupported.Description("ua") ?? "",
                        description = ScaleStatuses.DeviceNotSupported.DescriptionAdditional("ua")
                    });
                }
                else
                    stat = ServiceCommands.GetDevices(Program.ScalesDevicesConfig[DeviceCategory.Scale], CodeRegistration);

                this.ControllerContext.SetHttpResponse(stat, (int)HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Searches for scales of one model over one transport. The route and query values are
        /// packed into a dictionary keyed by parameter name for ServiceCommands.SearchScales.
        /// ProcessId is not part of that dictionary; it is used only to register the search for
        /// cancellation. The request is held until PrepareData.SetResponse completes and writes the
        /// reply.
        /// </summary>
        [HttpGet("devices/{DeviceModel}/{TypeConnect}/search")]
        [ProducesResponseType(typeof(ScaleDeviceSearchResultSchema), 200)]
        public async Task SearchDevices(ScaleModels DeviceModel, TransportTypes TypeConnect,
            [FromQuery] string ProcessId, [FromQuery] ScaleProtocolTypes Protocol,
            [FromQuery] int Port, [FromQuery] int Baudrate)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            Dictionary<string, object> queryParams = new()
            {
                { "DeviceModel", DeviceModel },
                { "TypeConnect", TypeConnect },
                { "Protocol", Protocol },
                { "Port", Port },
                { "Baudrate", Baudrate }
            };

            if (this.ControllerContext.HttpContext.WebSockets.IsWebSocketRequest)
            {
                using (WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync())
                {
                    await WebSocketHandler.HandleWebSocketCommunication(webSocket);
                }
            }
            else
            {
                {
                    var cancel_tokken = HttpContext.RequestAborted;
                    // A blank ProcessId falls back to the current ConnectionContext.ConnectionId.
                    // A client that wants to stop the search through DELETE
                    // devices/search/{ProcessId} must therefore know which id was used.
                    var ID = string.IsNullOrWhiteSpace(ProcessId) ? CommonClasses.ConnectionContext.ConnectionId : ProcessId;

                    // Registering ties the search to the client's abort token, so a dropped
                    // request cancels it; at the end the id is removed, so it can be used again.
                    using (var cts = CommonClasses.TaskProcessManager.TaskProcessManager.Register(ID, cancel_tokken))
                    {
                        // The 30-second limit applies on top of the abort token, so the search
                        // stops at whichever comes first.
                        cts.CancelAfter(TimeSpan.FromSeconds(30));
                        // Messages are produced in the "ua" locale. SetResponse writes the reply
                        // itself, which is why the action returns nothing.
                        await PrepareData.SetResponse(ServiceCommands.SearchScales(queryParams, cts), HttpContext, "ua");
                        CommonClasses.TaskProcessManager.TaskProcessManager.Remove(ID);
                    }
                }
            }
        }

        /// <summary>
        /// Cancels a running search by its process id. It returns 200 when
        /// TaskProcessManager.Cancel returns true and 404 when it returns false. If cancelling
        /// throws, it returns 500 with error code 9999 and the exception message.
        /// </summary>
        [HttpDelete("devices/search/{ProcessId}")]
        [ProducesResponseType(typeof(POSDeviceSearchResultSchema), 200)]
        [ProducesResponseType(typeof(CommonClasses.ErrorResponse), 500)]
        public IActionResult SearchDevicesStop(string ProcessId)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            try
            {
                return CommonClasses.TaskProcessManager.TaskProcessManager.Cancel(ProcessId)
                ? Ok() : NotFound();
            }
            catch (Exception ex)
            {
                return StatusCode(500, new CommonClasses.ErrorResponse() { code = 9999, error = "Exception", description = ex.Message });
            }
            finally
            {
                // The id is removed in every case, including 404 and 500, so the same ProcessId
                // can be registered again. SearchDevices also removes it once its own search ends.
                CommonClasses.TaskProcessManager.TaskProcessManager.Remove(ProcessId);
            }

        }

        /// <summary>
        /// On GET, a WebSocket upgrade goes to WebSocketHandler and a plain request gets a
        /// CommandExecutionError that names the request path.
        /// </summary>
        [HttpGet("devices/register")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task DeviceRegisterSocket()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var _context = this.ControllerContext.HttpContext;

            if (HttpContext.Request.Method.Equals("GET"))
            {
                if (_context.WebSockets.IsWebSocketRequest)
                {
                    using (WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync())
                    {
                        await WebSocketHandler.HandleWebSocketCommunication(webSocket);
                    }
                }
                else
                {
                    // The 404 passed here is replaced in SetHttpResponse, because a
                    // Result<CommonClasses.Response.Error> is sent as 503.
                    this.ControllerContext.SetHttpResponse(new Result<CommonClasses.Response.Error>(
                        new CommonClasses.Response.Error()
                        {
                            success = false,
                            code = ScaleStatuses.CommandExecutionError.Code(),
                            error = ScaleStatuses.CommandExecutionError.Description("ua") + $" => Method \"{HttpContext.Request.Path}\" not found",
                            description = ScaleStatuses.CommandExecutionError.DescriptionAdditional("ua")
                        }), (int)HttpStatusCode.NotFound);
                    return;
                }
            }
            else
            {
                // For a non-GET method, an empty ScaleDeviceDTO is registered. The Result's
                // ToString text is then written with 422 on failure or 200 on success.
                ScaleDeviceDTO device = new ScaleDeviceDTO();
                Result result = ServiceCommands.DeviceRegister(Program.ScalesDevicesConfig[DeviceCategory.Scale], device);
                if (result.Success is false)
                {
                    _context.Response.StatusCode = 422;
                    byte[] buff = Encoding.UTF8.GetBytes(result.ToString());
                    _context.Response.Body.Write(buff, 0, buff.Length);
                    return;
                }

                _context.Response.StatusCode = 200;
                byte[] responseData = Encoding.UTF8.GetBytes(result.ToString());
                _context.Response.Body.Write(responseData, 0, responseData.Length);
            }
        }

        /// <summary>
        /// Registers the posted device through ServiceCommands.DeviceRegister, which receives this
        /// same deviceDTO instance. The reply serializes that instance with enums written as names
        /// by StringEnumConverter, so fields DeviceRegister sets on it appear in the reply. A
        /// failed Result is returned with 422 and serialized by MVC's formatter rather than by
        /// SetHttpResponse.
        /// </summary>
        [HttpPost("devices/register")]
        public IActionResult DeviceRegister([FromBody] ScaleDeviceDTO deviceDTO)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            var stat = ServiceCommands.DeviceRegister(Program.ScalesDevicesConfig[DeviceCategory.Scale], deviceDTO);
            if (stat.Success is false)
                return StatusCode(422, stat);
            var res = JsonConvert.SerializeObject(deviceDTO, Formatting.None, new JsonSerializerSettings() { Converters = new List<JsonConverter>() { new Newtonsoft.Json.Converters.StringEnumConverter() } });
            return Content(res, "application/json");
        }

        [HttpDelete("devices/{device_id}")]
        public async Task DeviceDelete(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            // The status code depends on the payload type of DeviceDelete's Result, as mapped in
            // SetHttpResponse.
            var results = ServiceCommands.DeviceDelete(Program.ScalesDevicesConfig[DeviceCategory.Scale], device_id);
            this.ControllerContext.SetHttpResponse(results, (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// The leading slash makes this an absolute route, equal to api/Scales/saveconfig. This
        /// action takes POST on that path, and SaveConfigWebsocket takes GET.
        /// </summary>
        [HttpPost("/api/[controller]/saveconfig")]
        public async Task SaveConfig()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;

            if (HttpContext.Request.Method.Equals("GET"))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    using (WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync())
                    {
                        await WebSocketHandler.HandleWebSocketCommunication(webSocket);
                    }
                }
                else
                {
                    this.ControllerContext.SetHttpResponse(new Result<CommonClasses.Response.Error>(
                        new CommonClasses.Response.Error()
                        {
                            success = false,
                            code = ScaleStatuses.CommandExecutionError.Code(),
                            error = ScaleStatuses.CommandExecutionError.Description("ua") + $" => Method \"{HttpContext.Request.Path}\" not found",
                            description = ScaleStatuses.CommandExecutionError.DescriptionAdditional("ua")
                        }), (int)HttpStatusCode.NotFound);
                    return;
                }
            }
            else if (Program.ScalesDevicesConfig[DeviceCategory.Scale].SaveConfig())
            {
                // SaveConfig returned true, so a ResponseBase with Success true is sent, which
                // SetHttpResponse maps to 200.
                this.ControllerContext.SetHttpResponse(Result.Ok(new CommonClasses.Response.ResponseBase() { Success = true }), (int)HttpStatusCode.OK);
            }
            else
            {
                // SaveConfig returned false, so the DeviceConfigurationIsNotSaved Error is sent
                // with whatever status SetHttpResponse picks for the Result type that Result.Fail
                // produces.
                this.ControllerContext.SetHttpResponse(Result.Fail(new CommonClasses.Response.Error()
                {
                    success = false,
                    code = ScaleStatuses.DeviceConfigurationIsNotSaved.Code(),
                    description = ScaleStatuses.DeviceConfigurationIsNotSaved.Description("ua"),
                    error = ScaleStatuses.DeviceConfigurationIsNotSaved.DescriptionAdditional("ua")
                }), (int)HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// On GET, a WebSocket upgrade goes to WebSocketHandler, and a plain request gets the
        /// CommandExecutionError reply that SetHttpResponse sends as 503.
        /// </summary>
        [HttpGet("/api/[controller]/saveconfig")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task SaveConfigWebsocket()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;

            if (HttpContext.Request.Method.Equals("GET"))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    using (WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync())
                    {
                        await WebSocketHandler.HandleWebSocketCommunication(webSocket);
                    }
                }
                else
                {
                    this.ControllerContext.SetHttpResponse(new Result<CommonClasses.Response.Error>(
                        new CommonClasses.Response.Error()
                        {
                            success = false,
                            code = ScaleStatuses.CommandExecutionError.Code(),
                            error = ScaleStatuses.CommandExecutionError.Description("ua") + $" => Method \"{HttpContext.Request.Path}\" not found",
                            description = ScaleStatuses.CommandExecutionError.DescriptionAdditional("ua")
                        }), (int)HttpStatusCode.NotFound);
                    return;
                }
            }
            else
            {
                // For other methods the Scale configuration is saved. On failure, a one-element
                // ValidationError array is written with 400.
                if (Program.ScalesDevicesConfig[DeviceCategory.Scale].SaveConfig() is false)
                {
                    var listError = Enumerable.Empty<CommonClasses.Response.ValidationError>().ToList();
                    listError.Add(new CommonClasses.Response.ValidationError() { ErrorMessage = "Current config don`t save", ErrorType = "Exception path" });
                    context.Response.StatusCode = 400;
                    var responseData1 = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(listError.ToArray()));
                    context.Response.Body.Write(responseData1, 0, responseData1.Length);
                    return;
                }
                context.Response.StatusCode = 200;
                // The saved FileConfig is wrapped in a JsonResult before serializing. Newtonsoft
                // therefore writes the JsonResult's own properties, and the config appears under
                // its Value property rather than at the top level.
                var responseData2 = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new JsonResult(Program.ScalesDevicesConfig[DeviceCategory.Scale].FileConfig)));
                context.Response.Body.Write(responseData2, 0, responseData2.Length);
            }
        }

        /// <summary>
        /// Reads weight from one configured device. IsFind looks the id up in the Scale
        /// configuration and yields its DTO. A WebSocket client is handed to the WebSocketHandler
        /// overload that takes that DTO, and a plain GET gets the Result of
        /// ServiceCommands.GetWeight.
        /// </summary>
        [HttpGet("{device_id}/get_weight")]
        public async Task GetWeight(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            if (Program.ScalesDevicesConfig[DeviceCategory.Scale].IsFind(device_id, out var deviceDTO))
            {
                if (HttpContext.WebSockets.IsWebSocketRequest)
                {
                    using (WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync())
                    {
                        await WebSocketHandler.HandleWebSocketCommunication(deviceDTO, webSocket);
                    }
                }
                else
                {
                    var results = ServiceCommands.GetWeight(device_id);
                    this.ControllerContext.SetHttpResponse(results, (int)HttpStatusCode.OK);
                }
            }
            else
            {
                // An unknown device_id gets a DeviceIdNotFound Error. SetHttpResponse overrides
                // the 404 argument to 503 for this payload type.
                this.ControllerContext.SetHttpResponse(new Result<CommonClasses.Response.Error>(
                    new CommonClasses.Response.Error()
                    {
                        success = false,
                        code = ScaleStatuses.DeviceIdNotFound.Code(),
                        error = ScaleStatuses.DeviceIdNotFound.Description("ua") + $" => Method \"{HttpContext.Request.Path}\" not found",
                        description = ScaleStatuses.DeviceIdNotFound.DescriptionAdditional("ua")
                    }), (int)HttpStatusCode.NotFound);
            }
        }
    }
}
