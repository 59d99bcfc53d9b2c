/*
 * Helpers that read the raw request body and check it against the DTO expected by selected POS
 * controller actions. The action filter calls getBodyRequest for the text and IsValidationRequest
 * for the verdict. PaymentRequest validates a purchase payload on its own and turns exceptions
 * into a failed result.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Serilog;
using System;
using System.IO;
using System.Text;

using CommonClasses;
using CommonClasses.ClassesExtension;


namespace POSServer.Controllers
{
  internal static class VerificationRequest
  {
    internal static string getBodyRequest(this HttpContext httpContext)
    {
      // Buffering lets the body be read here and again by model binding; the position is reset
      // before and after reading, and the reader leaves the stream open.
      httpContext.Request.EnableBuffering();

      httpContext.Request.Body.Position = 0;
      using (StreamReader stream = new StreamReader(httpContext.Request.Body, Encoding.UTF8, false, 1024, true))
      {
        var body = stream.ReadToEnd();
        httpContext.Request.Body.Position = 0;
        return body;
      }
    }

    internal static string getBodyRequest(this ActionExecutingContext context)
    {
      // When the raw body is empty or whitespace, the body-bound action arguments are serialized
      // back to JSON instead; with several such parameters, the last one found wins.
      string body = ((ControllerBase)context?.Controller)?.HttpContext.getBodyRequest();
      if (string.IsNullOrWhiteSpace(body))
        if (context.ActionDescriptor is ControllerActionDescriptor actionDescriptor)
          foreach (var parameter in actionDescriptor.Parameters)
          {
            var bindingSource = parameter.BindingInfo?.BindingSource;
            if (bindingSource != null &&
              !string.IsNullOrEmpty(bindingSource.Id) &&
              bindingSource.Id.Equals("body", StringComparison.OrdinalIgnoreCase))
            {
              if (context.ActionArguments.TryGetValue(parameter.Name, out var value))
                body = JsonConvert.SerializeObject(value);
            }
          }
      return body;
    }

    // Verification JSON structure
    internal static bool IsValidationRequest(this RouteData routeData, string requestBody, out ValidationRequestData result)
    {
      // Routes other than the three POS actions below are not checked and pass as successful.
      result = new ValidationRequestData { success = true };
      if (routeData is RouteData rd &&
        rd.Values["controller"] is string controllerName &&
        string.Compare(controllerName, "POS", StringComparison.OrdinalIgnoreCase) == 0 &&
        rd.Values["action"] is string actionName)
      {
        if (string.Compare(actionName, "getterminalinfo", StringComparison.OrdinalIgnoreCase) == 0)
        {
          // The protocol route value must name a ProtocolType member; if it is absent, the
          // null-conditional makes result null and only the body is checked.
          result = rd.Values["protocol"]?.ToString().VerificationEnum<CommonClasses.ProtocolType>(Language.En);
          if (result == null || result.success)
            result = requestBody.VerificationJSONData<CommonClasses.Devices.Transport.ConnectProperties.POS.POSConnectPropertiesBase>(Language.En);
        }
        else if (string.Compare(actionName, "deviceregister", StringComparison.OrdinalIgnoreCase) == 0)
          result = requestBody.VerificationJSONData<DeviceDTO>(Language.En);
        else if (string.Compare(actionName, "purchase", StringComparison.OrdinalIgnoreCase) == 0)
          result = requestBody.VerificationJSONData<CommonClasses.PerformPurchaseDTO>(Language.En);
      }

      return result.success;
    }

    internal static ValidationRequestData PaymentRequest(this string request, string lang = null)
    {
      // Starts as failed so that an exception still returns an unsuccessful result, filled with
      // the code and messages from the exception's additional data.
      ValidationRequestData result = new ValidationRequestData { success = false };
      try
      {
        result = request.VerificationJSONData<CommonClasses.PerformPurchaseDTO>(Language.En);
      }
      catch (Exception ex)
      {
        CommonClasses.Logger.Console.Log(ex.Message ?? "", CommonClasses.Logger.LogType.Fatal);
        ExceptionAdditionalData exad = ex.AdditionalData();
        result.code = exad.ErrorCode;
        result.error = exad.ErrorMessage;
        result.description = exad.ErrorDescription;
      }

      return result;
    }
  }
}
