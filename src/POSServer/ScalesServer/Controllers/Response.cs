/*
 * Turns a Result into a JSON HTTP reply. SetHttpResponse is an extension on ControllerContext. It
 * picks a status code from the Result's payload type, serializes the payload with Newtonsoft.Json,
 * writes the UTF-8 bytes straight to the response body and logs the status together with the body.
 * Typed success payloads map to 200, validation errors to 400 or 422, and error payloads to 503.
 * Untyped results fall back on their Success flag and a dictionary check. It returns false only
 * when an exception is caught while the body is being built.
 */
using CommonClasses;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.SwaggerSchemas.Devices.POS;
using CommonClasses.SwaggerSchemas.Devices.Scales;
using CommonClasses.TaskProcessManager;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using POSServer.Controllers;
using POSServer.ScalesServer;
using POSServer.ScalesServer.Schemas.Response;
using BaseResponseDTO = POSServer.ScalesServer.Schemas.Response.BaseResponseDTO;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;

namespace POSServer.ScalesServer.Controllers
{
    static class Response
    {
        /// <summary>
        /// The StatusCode argument is set first, but it survives only in the default branch for a
        /// successful result whose data is not a dictionary. Every typed case and every failure
        /// path overwrite it. For example, a Result&lt;CommonClasses.Response.Error&gt; passed with
        /// 404 is sent as 503.
        /// </summary>
        public static bool SetHttpResponse(this ControllerContext controller, Result res, int StatusCode = 200)
        {
            var status = true;
            HttpContext context = controller.HttpContext;
            context.Response.ContentType = "application/json";
            context.Response.StatusCode = StatusCode;

            // Every branch of the switch and the catch assign a serialized body to this before it
            // is written.
            string Res = string.Empty;
            try
            {

                // Type patterns are tested top to bottom, so the first Result<T> whose T matches
                // the runtime type wins. The null check sits in default because a null res matches
                // no type pattern.
                switch (res)
                {
                    case Result<BaseResponseDTO> r:
                        context.Response.StatusCode = 200;
                        Res = JsonConvert.SerializeObject(r.GetData());
                        break;
                    case Result<CommonClasses.Response.ResponseBase> r:
                        context.Response.StatusCode = 200;
                        Res = JsonConvert.SerializeObject(r.GetData());
                        break;
                    case Result<WeightResponse> r:
                        context.Response.StatusCode = 200;
                        Res = JsonConvert.SerializeObject(r.GetData());
                        break;
                    case Result<ScaleDeviceDTO[]> r:
                        context.Response.StatusCode = 200;
                        Res = JsonConvert.SerializeObject(r.GetData());
                        break;
                    case Result<ScaleDeviceDTO> r:
                        context.Response.StatusCode = 200;
                        Res = JsonConvert.SerializeObject(r.GetData());
                        break;
                    case Result<CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate.ScaleConfiguration[]> r:
                        context.Response.StatusCode = 200;
                        Res = JsonConvert.SerializeObject(r.GetData());
                        break;
                    case Result<CommonClasses.Devices.Scale.ScaleProtocolSchema[]> r:
                        context.Response.StatusCode = 200;
                        Res = JsonConvert.SerializeObject(r.GetData());
                        break;
                    // Validation payloads are client errors: HTTPValidationError is sent as 400
                    // and ValidationError as 422.
                    case Result<CommonClasses.Response.HTTPValidationError> r:
                        context.Response.StatusCode = 400;
                        Res = JsonConvert.SerializeObject(r.GetData());
                        break;
                    case Result<CommonClasses.Response.ValidationError> r:
                        context.Response.StatusCode = 422;
                        Res = JsonConvert.SerializeObject(r.GetData());
                        break;
                    // Both error payload types are sent as 503, whatever status the caller passed.
                    case Result<CommonClasses.ErrorResponse> r:
                        context.Response.StatusCode = 503;
                        Res = JsonConvert.SerializeObject(r.GetData());
                        break;
                    case Result<CommonClasses.Response.Error> r:
                        context.Response.StatusCode = 503;
                        Res = JsonConvert.SerializeObject(r.GetData());
                        break;
                    default:
                        // A null Result gets a minimal Error body with success false and status
                        // 503.
                        if (res == null)
                        {
                            context.Response.StatusCode = 503;
                            Res = JsonConvert.SerializeObject(new CommonClasses.Response.Error() { success = false });
                        }
                        else if (res.Success)
                        {
                            // For untyped results GetData is inspected. An array of dictionaries
                            // or a single dictionary is serialized as the body with 200. Any other
                            // data serializes the whole Result object instead of just its data,
                            // keeping the caller's status.
                            if (res.GetData() is Dictionary<string, object>[])
                            {
                                context.Response.StatusCode = 200;
                                Res = JsonConvert.SerializeObject(res.GetData() as Dictionary<string, object>[]);
                            }
                            else if (res.GetData() is Dictionary<string, object>)
                            {
                                context.Response.StatusCode = 200;
                                Res = JsonConvert.SerializeObject(res.GetData() as Dictionary<string, object>);
                            }
                            else
                            {
                                Res = JsonConvert.SerializeObject(res);
                            }
                        }
                        else
                        {
                            // A failed untyped Result is serialized whole and sent with 500.
                            context.Response.StatusCode = 500;
                            Res = JsonConvert.SerializeObject(res);
                        }
                        break;
                }

                // JsonConvert.SerializeObject(null) yields the text "null". So a typed Result
                // whose GetData returns null ends up here and is replaced by the 503 Error body.
                if (Res.Equals("null"))
                {
                    context.Response.StatusCode = 503;
                    Res = JsonConvert.SerializeObject(new CommonClasses.Response.Error() { success = false });
                }

            }
            catch (Exception ex)
            {
                // An exception from GetData or serialization is logged as fatal and turned into
                // the same 503 Error body. The false status tells the caller that the body is this
                // fallback.
                Log.Fatal($"{ex.Message}");
                context.Response.StatusCode = 503;
                Res = JsonConvert.SerializeObject(new CommonClasses.Response.Error() { success = false });
                status = false;
            }

            if (!String.IsNullOrEmpty(Res))
            {
                // The bytes go directly to the body stream rather than through an IActionResult,
                // so the calling action's own return value does not shape the reply.
                var responseData = Encoding.UTF8.GetBytes(Res);
                context.Response.Body.Write(responseData, 0, responseData.Length);
            }

            // The whole body goes into the log. Only status 200 is logged as information; any
            // other status is logged as an error.
            var log = $"Return: StatusCode {context.Response.StatusCode}; Content > {Res}";
            if (context.Response.StatusCode == 200)
                Log.Information(log);
            else
                Log.Error(log);

            return status;
        }
    }
}
