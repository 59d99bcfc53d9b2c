/*
 * Turns a Result produced by controller code into the HTTP response. The concrete generic Result
 * type picks the status code and what is serialized to JSON, the body is written to the response,
 * and the outcome is logged. Failed results of unlisted types become 404 error objects. An
 * exception during serialization becomes a 503 error built from the exception's additional data.
 * The return value tells the caller whether the response was produced without such an exception.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using CommonClasses;
using CommonClasses.Devices;
using CommonClasses.Devices.Search.POS;
using CommonClasses.SwaggerSchemas;
using CommonClasses.SwaggerSchemas.Devices.POS;
using CommonClasses.SwaggerSchemas.Devices.Scales;
using CommonClasses.SwaggerSchemas.Drivers.Protocol;
using CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate;

namespace POSServer.Controllers
{
  internal static class PrepareData
  {
    /// <summary>
    /// Content type is set before serialization, so even the exception path answers as JSON.
    /// Returns false only when the try block throws, and the body is still written in that case.
    /// </summary>
    public static async Task<bool> SetResponse(Result res, HttpContext context, string lang = "ua")
    {
      bool setResponse = true;
      context.Response.ContentType = "application/json";

      string jsonResult = string.Empty;
      try
      {
        // Cases are tested top to bottom and the first matching Result<T> wins; any other Result
        // type falls to default.
        switch (res)
        {
          case Result<BaseResponseDTO> result1:
            context.Response.StatusCode = 200;
            jsonResult = JsonConvert.SerializeObject(result1.GetData());
            break;
          case Result<ResponseDTO> result2:
            context.Response.StatusCode = 200;
            jsonResult = JsonConvert.SerializeObject(result2.GetData());
            break;
          case Result<Merchants> result3:
            context.Response.StatusCode = 200;
            jsonResult = JsonConvert.SerializeObject(result3.GetData());
            break;
          case Result<CommonClasses.Response.HTTPValidationError> result4:
            context.Response.StatusCode = 400;
            jsonResult = JsonConvert.SerializeObject(result4.GetData());
            break;
          case Result<CommonClasses.Response.ValidationError> result5:
            context.Response.StatusCode = 422;
            jsonResult = JsonConvert.SerializeObject(result5.GetData());
            break;
          case Result<ErrorResponse> result6:
            context.Response.StatusCode = 503;
            jsonResult = JsonConvert.SerializeObject(result6.GetData());
            break;
          // Device arrays are serialized with enums written as their names rather than numbers.
          case Result<POSDeviceDTO[]> result7:
            context.Response.StatusCode = 200;
            jsonResult = JsonConvert.SerializeObject(result7.GetData(), Formatting.None, new JsonSerializerSettings
            {
              Converters = new List<JsonConverter>() { new Newtonsoft.Json.Converters.StringEnumConverter() }
            });
            break;
          // From here down the whole Result wrapper is serialized rather than only its data, so
          // the JSON holds the wrapper's public members.
          case Result<DriverProtocolSchema> result8:
            context.Response.StatusCode = 200;
            jsonResult = JsonConvert.SerializeObject(result8);
            break;
          case Result<POSTerminalSchema[]> result9:
            context.Response.StatusCode = 200;
            jsonResult = JsonConvert.SerializeObject(result9);
            break;
          case Result<POSDeviceSearchResultSchema> result10:
            context.Response.StatusCode = 200;
            jsonResult = JsonConvert.SerializeObject(result10);
            break;
          case Result<ScaleDeviceSearchResultSchema> result11:
            context.Response.StatusCode = 200;
            jsonResult = JsonConvert.SerializeObject(result11);
            break;
          case Result<BankTerminalConfigurationRegistry> result12:
            context.Response.StatusCode = 200;
            jsonResult = JsonConvert.SerializeObject(result12);
            break;
          case Result<ExceptionAdditionalData[]> result13:
            context.Response.StatusCode = 200;
            jsonResult = JsonConvert.SerializeObject(result13);
            break;
          case Result<POSScanResponse> result14:
            context.Response.StatusCode = 200;
            jsonResult = JsonConvert.SerializeObject(result14);
            break;
          // Reached only when res is null; serializing null yields the text null, and the status
          // code is left as it was.
          case null:
            if (res != null)
              context.Response.StatusCode = 500;
            jsonResult = JsonConvert.SerializeObject(res);
            break;
          default:
            Result result15 = res;
            if (result15.Success)
            {
              // A successful result whose data is an array of dictionaries is sent as that array;
              // otherwise a success object carrying the Description text is sent.
              if (result15.GetData() is Dictionary<string, object>[] data)
                jsonResult = JsonConvert.SerializeObject(data);
              else
                jsonResult = JsonConvert.SerializeObject(new BaseResponseDTO()
                {
                  success = true,
                  msg = result15.Description
                });
              context.Response.StatusCode = 200;
              break;
            }
            // Failures of unlisted result types answer 404, and a missing ErrorCode is replaced by
            // 9999.
            ErrorResponse errorResponse = new ErrorResponse()
            {
              success = false,
              code = result15.ErrorCode ?? 9999,
              description = result15.Error
            };
            context.Response.StatusCode = 404;
            jsonResult = JsonConvert.SerializeObject(errorResponse);
            break;
        }
      }
      catch (Exception ex)
      {
        // Any exception from the serialization above is logged as fatal and replaced by a 503
        // error whose code and texts come from the exception's additional data.
        Log.Fatal(ex.Message ?? "");
        context.Response.StatusCode = 503;

        ExceptionAdditionalData exad = ex.AdditionalData();
        jsonResult = JsonConvert.SerializeObject(new ErrorResponse
        {
          success = false,
          code = exad.ErrorCode,
          description = exad.ErrorMessage,
          error = exad.ErrorDescription
        });
        setResponse = false;
      }

      // Guarantees the body is never empty; an empty result is sent as {}.
      if (string.IsNullOrEmpty(jsonResult))
        jsonResult = "{}";

      await context.Response.WriteAsync(jsonResult);
      string info = string.Format("Return: StatusCode {0}; Content > {1}", context.Response.StatusCode, jsonResult);
      // Only status 200 is logged as information; every other code, including 400, 422 and 503, is
      // logged as an error.
      if (context.Response.StatusCode == 200)
        Log.Information(info);
      else
        Log.Error(info);

      return setResponse;
    }
  }
}
