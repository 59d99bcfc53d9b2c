/*
 * Serves the DMS HTTP API that fronts two device back ends: POS devices through ServiceCommand and
 * Program.POSDevicesConfig, and scales through POSServer.ScalesServer.ServiceCommands and the
 * Scale entry of Program.ScalesDevicesConfig. Listing, registering, deleting and saving
 * configuration each dispatch to one or both back ends, then merge or pick the outcome. Several
 * GET routes instead upgrade WebSocket requests and hand the socket to WebSocketHandler. Most
 * actions write their reply through the scales server's Response.SetHttpResponse helper rather
 * than returning an action result. Error bodies are built from ScaleStatuses codes, with texts
 * requested for "ua".
 */
using CommonClasses;
using CommonClasses.AppEnvironment;
using CommonClasses.Devices;
using CommonClasses.Response;
using CommonClasses.ScalesServer.Devices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using POSServer.ScalesServer;
using POSServer.ScalesServer.Controllers;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace POSServer.DMS.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Produces("application/json")]
    public class DMSController : ControllerBase
    {
        /// <summary>
        /// Hidden from the generated API description; a bare GET on the controller root sends the
        /// browser to the Swagger UI.
        /// </summary>
        [HttpGet]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Get()
        {
            return Redirect("/swagger");
        }

        [ProducesResponseType(typeof(List<IAppEnvironment>), 200)]
        [HttpGet("info")]
        public IActionResult Info()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            // Sends the environment JSON text as is instead of letting MVC serialize an object.
            // The AppEnvironmentSchema document filter rewrites the documented 200 response of
            // /api/dms/info to point at its per-environment component.
            return new ContentResult
            {
                Content = AppEnvironment.GetDataJSON(),
                ContentType = "application/json"
            };
        }

        [HttpGet("launch_parameters")]
        public IActionResult LaunchParameters()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            // ContentResult writes its own content type, so the help text goes out as text/cmd
            // rather than JSON, despite the controller-wide Produces attribute.
            return new ContentResult
            {
                Content = AppEnvironment.GenerateHelp(),
                ContentType = "text/cmd"
            };
        }


        /// <summary>
        /// Request available devices ( for COM port on server side ) as POS and Scales 
        /// </summary>
        /// <param name="CodeRegistration">if CodeRegistration != null then try registered device</param>
        /// <returns></returns>
        [HttpGet("devices")]
        [SwaggerOperation(
            Summary = "Get all devices",
            Description = "Returns a list of all devices",
            OperationId = "GetAllValues",
            Tags = new[] { "Values" }
        )]
        public async Task GetDevices([FromQuery] string CodeRegistration)
        {
            // Logs method, scheme, host and path only; the query string, CodeRegistration
            // included, is not part of Request.Path and so is not logged.
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            // A WebSocket upgrade on this route bypasses the device listing. The socket is
            // accepted, WebSocketHandler owns the conversation, and the using declaration disposes
            // the socket once the handler's task completes.
            if (ControllerContext.HttpContext.WebSockets.IsWebSocketRequest)
            {
                using WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync();
                await WebSocketHandler.HandleWebSocketCommunication(webSocket);
            }
            else
            {
                // CodeRegistration goes to both back ends. A failed POS query becomes an empty
                // array, so the scales part is still reported.
                var resultPOS = ServiceCommand.GetDevices(CodeRegistration);
                POSDeviceDTO[] pos_devices = resultPOS.Success ? resultPOS.GetData<POSDeviceDTO[]>() : new POSDeviceDTO[] { };

                // If there is no scales configuration, or no Scale entry in it, a
                // DeviceNotSupported failure is built instead of calling the scales server. The
                // next step maps that failure, like any failed scales result, to an empty array,
                // so its error text never reaches the client.
                Result resultSC = Program.ScalesDevicesConfig.Count == 0 || (Program.ScalesDevicesConfig.ContainsKey(DeviceCategory.Scale) == false)
                    ? Result.Fail<Error>(new Error()
                    {
                        success = false,
                        code = ScaleStatuses.DeviceNotSupported.Code(),
                        error = ScaleStatuses.DeviceNotSupported.Description("ua") ?? "",
                        description = ScaleStatuses.DeviceNotSupported.DescriptionAdditional("ua")
                    })
                    : POSServer.ScalesServer.ServiceCommands.GetDevices(Program.ScalesDevicesConfig[DeviceCategory.Scale], CodeRegistration);

                ScaleDeviceDTO[] scale_devices = resultSC.Success ? resultSC.GetData<ScaleDeviceDTO[]>() : new ScaleDeviceDTO[] { };

                // Example: two POS devices and a failed scales query give {"pos": [two items],
                // "scale": []}. The status is 200 whenever this branch runs, and both keys are
                // always present.
                Dictionary<string, object> data = new Dictionary<string, object>() { { "pos" , pos_devices }, { "scale" , scale_devices } };
                POSServer.ScalesServer.Controllers.Response.SetHttpResponse(ControllerContext, Result.Ok<Dictionary<string, object>>(data), 200);
            }
        }

        /// <summary>
        /// GET on the registration route exists only for WebSocket clients; a plain GET is answered
        /// with 404 and a CommandExecutionError body that names the requested path.
        /// </summary>
        [HttpGet("devices/register")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task DeviceRegisterSocket()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext httpContext = ControllerContext.HttpContext;
            if (HttpContext.Request.Method.Equals("GET"))
            {
                if (httpContext.WebSockets.IsWebSocketRequest)
                {
                    using WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync();
                    await WebSocketHandler.HandleWebSocketCommunication(webSocket);
                }
                else
                {
                    POSServer.ScalesServer.Controllers.Response.SetHttpResponse(ControllerContext,
                        new Result<Error>(new Error
                        {
                            success = false,
                            code = ScaleStatuses.CommandExecutionError.Code(),
                            error = $"{ScaleStatuses.CommandExecutionError.Description("ua")} => Method \"{HttpContext.Request.Path}\" not found",
                            description = ScaleStatuses.CommandExecutionError.DescriptionAdditional("ua")
                        }), 404);
                }
                return;
            }           
        }

        /// <summary>
        /// Dispatches on DeviceCategory: Scale goes to the scales server with the Scale
        /// configuration, while POS and every other category go to the POS service. The 'as' casts
        /// give null when the bound object is not of the matching DTO type, and that null is what
        /// the service receives.
        /// </summary>
        [HttpPost("devices/register")]        
        public IActionResult DeviceRegister([FromBody] IDevice deviceDTO)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            
            Result result;
            try
            {
                switch (deviceDTO.DeviceCategory)
                {
                    case DeviceCategory.POS:
                        {
                            result = ServiceCommand.DeviceRegister(deviceDTO as POSDeviceDTO);
                        }
                        break;
                    case DeviceCategory.Scale:
                        {
                            result = POSServer.ScalesServer.ServiceCommands.DeviceRegister(Program.ScalesDevicesConfig[DeviceCategory.Scale], deviceDTO as ScaleDeviceDTO);
                        }
                        break;
                    default:
                        {
                            result = ServiceCommand.DeviceRegister(deviceDTO as POSDeviceDTO);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from either registration path is converted through AdditionalData
                // into an ErrorResponse. It then ends as a 422 like an ordinary failed result
                // instead of escaping the action.
                var exAdditional = ex.AdditionalData();
                result = Result.Fail<ErrorResponse>(new ErrorResponse() { success = false, code = exAdditional.ErrorCode, description = exAdditional.ErrorMessage, error = exAdditional.ErrorDescription });
            }

            // Failed results, whether returned by a service or built from an exception, are sent
            // as 422 with the Result object as body.
            if (!result.Success)
            {
                return StatusCode(422, result);
            }

            // On success the submitted DTO is echoed back as JSON text, with enum members written
            // by name through StringEnumConverter instead of as numbers.
            string data = JsonConvert.SerializeObject(deviceDTO, Newtonsoft.Json.Formatting.None,
                new JsonSerializerSettings() { Converters = new List<JsonConverter> { new Newtonsoft.Json.Converters.StringEnumConverter() } }
            );
            return Ok(data);
        }

        /// <summary>
        /// The id is first looked up among POS devices. Any id not found there, unknown ones
        /// included, is sent to the scales back end with its Scale configuration. Both branches
        /// answer 200 and carry the service's Result, so success or failure is read from the body,
        /// not the status.
        /// </summary>
        [HttpDelete("devices/{device_id}")]
        public async Task DeviceDelete(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            if (Program.POSDevicesConfig.GetDeviceById(device_id) is null)
                POSServer.ScalesServer.Controllers.Response.SetHttpResponse(ControllerContext, POSServer.ScalesServer.ServiceCommands.DeviceDelete(Program.ScalesDevicesConfig[DeviceCategory.Scale], device_id), 200);
            else 
                POSServer.ScalesServer.Controllers.Response.SetHttpResponse(ControllerContext, ServiceCommand.DeviceDelete(device_id), 200);
        }

        [HttpPost("saveconfig")]        
        public async Task SaveConfig()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext httpContext = ControllerContext.HttpContext;
            if (HttpContext.Request.Method.Equals("GET"))
            {
                if (httpContext.WebSockets.IsWebSocketRequest)
                {
                    using WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync();
                    await WebSocketHandler.HandleWebSocketCommunication(webSocket);
                }
                else
                {
                    POSServer.ScalesServer.Controllers.Response.SetHttpResponse(ControllerContext,
                        new Result<Error>(new Error
                        {
                            success = false,
                            code = ScaleStatuses.CommandExecutionError.Code(),
                            error = $"{ScaleStatuses.CommandExecutionError.Description("ua")} => Method \"{HttpContext.Request.Path}\" not found",
                            description = ScaleStatuses.CommandExecutionError.DescriptionAdditional("ua")
                        }), 404);
                }
                return;
            }

            // Because && short-circuits, the scales configuration is saved only after the POS save
            // succeeds. A scales failure after a POS success still reports
            // DeviceConfigurationIsNotSaved, although the POS save has already run. Either way the
            // status is 200.
            if (ServiceCommand.SaveConfig().Success && Program.ScalesDevicesConfig[DeviceCategory.Scale].SaveConfig(null))
                POSServer.ScalesServer.Controllers.Response.SetHttpResponse(ControllerContext, Result.Ok<ResponseBase>(new ResponseBase { Success = true }), 200);
            else
                POSServer.ScalesServer.Controllers.Response.SetHttpResponse(ControllerContext, Result.Fail<Error>(new Error
                {
                    success = false,
                    code = ScaleStatuses.DeviceConfigurationIsNotSaved.Code(),
                    description = ScaleStatuses.DeviceConfigurationIsNotSaved.Description("ua"),
                    error = ScaleStatuses.DeviceConfigurationIsNotSaved.DescriptionAdditional("ua")
                }), 200);
        }

        /// <summary>
        /// GET on saveconfig is a WebSocket entry point; a non-WebSocket GET gets the same 404
        /// CommandExecutionError body as the registration route.
        /// </summary>
        [HttpGet("saveconfig")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task SaveConfigWebsocket()
        {

            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            HttpContext httpContext = ControllerContext.HttpContext;
            if (HttpContext.Request.Method.Equals("GET"))
            {
                if (httpContext.WebSockets.IsWebSocketRequest)
                {
                    using WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync();
                    await WebSocketHandler.HandleWebSocketCommunication(webSocket);
                }
                else
                {
                    POSServer.ScalesServer.Controllers.Response.SetHttpResponse(ControllerContext,
                        new Result<Error>(new Error
                        {
                            success = false,
                            code = ScaleStatuses.CommandExecutionError.Code(),
                            error = $"{ScaleStatuses.CommandExecutionError.Description("ua")} => Method \"{HttpContext.Request.Path}\" not found",
                            description = ScaleStatuses.CommandExecutionError.DescriptionAdditional("ua")
                        }), 404);
                }
                return;
            }

            // Only GET reaches this action, so this save branch does not run; a plain GET gets the
            // not-found error body above.
            if (!ServiceCommand.SaveConfig().Success || !Program.ScalesDevicesConfig[DeviceCategory.Scale].SaveConfig(null))
            {
                List<ValidationError> validationErrors = new List<ValidationError>();
                validationErrors.Add(new ValidationError { ErrorMessage = "Current config don`t save", ErrorType = "Exception path" });

                httpContext.Response.StatusCode = 400;
                var resultJSONAValidationError = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(validationErrors.ToArray()));
                httpContext.Response.Body.Write(resultJSONAValidationError, 0, resultJSONAValidationError.Length);
            }
            else
            {
                httpContext.Response.StatusCode = 200;
                var resultJSONA = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(
                    new JsonResult(new string[] { Program.POSDevicesConfig.ConfigFile, Program.ScalesDevicesConfig[DeviceCategory.Scale].FileConfig })
                ));
                httpContext.Response.Body.Write(resultJSONA, 0, resultJSONA.Length);
            }
        }
    }
}
