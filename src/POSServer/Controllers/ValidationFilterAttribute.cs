/*
 * Action filter that checks JSON request bodies before a controller action runs. For POST and PUT
 * requests with a body, it reads the raw text and validates it through VerificationRequest. On
 * success the validated data is stored in HttpContext.Items under jsonData. Otherwise the action
 * is short-circuited with a 400 or 415 result.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Serilog;

using CommonClasses;
using System.Linq;
using System;

namespace POSServer.Controllers
{
    class ValidationFilterAttribute : ActionFilterAttribute
    {
      public override void OnActionExecuting(ActionExecutingContext context)
      {
        // WebSocket upgrade requests skip all checks.
        if (context.HttpContext.WebSockets.IsWebSocketRequest)
          return;

        var request = context.HttpContext.Request;
        if ((request.Method == HttpMethods.Post || request.Method == HttpMethods.Put) &&
          (request.ContentLength ?? 0) > 0)
        {
          // A missing Content-Type is treated as JSON; any other type gets 415 and the action does
          // not run.
          if (request.ContentType?.Contains("application/json") ?? true)
          {
            if (context.RouteData is RouteData rd)
            {
              string requestBody = VerificationRequest.getBodyRequest(context);

              if (VerificationRequest.IsValidationRequest(rd, requestBody, out ValidationRequestData validation))
              {
                context.HttpContext.Items["jsonData"] = validation?.result;
                // For GetTerminalInfo actions bound with connectParamsDTO, an extra arg_test
                // argument holding the action name is added.
                if (rd.Values.TryGetValue("action", out var _actionName) &&
                  _actionName is string actionName &&
                  actionName == "GetTerminalInfo" &&
                  context.ActionArguments.ContainsKey("connectParamsDTO"))
                  context.ActionArguments.Add("arg_test", _actionName);
              }
              else
              {
                // On validation failure the same code and error text are recorded under loc and
                // msg and the raw body under data, and setting Result stops the action.
                context.ModelState.AddModelError("loc", $"{validation.code}: {validation.error}");
                context.ModelState.AddModelError("msg", $"{validation.code}: {validation.error}");
                context.ModelState.AddModelError("data", requestBody ?? "");
                context.Result = new BadRequestObjectResult(new CommonClasses.Response.ValidationError()
                {
                  ErrorMessage = $"{validation.code}: {validation.error}",
                });
              }
            }
          }
          else
            context.Result = new ContentResult { StatusCode = 415, Content = "Content type must be application/json" };
        }

        // Only logs here; setting a result above is what blocks the action.
        if (!context.ModelState.IsValid)
        {
          if (context.Result is BadRequestObjectResult badRequestObjectResult)
            Log.Error(JsonConvert.SerializeObject(badRequestObjectResult.Value));
          else
            Log.Error(context.Result?.ToString());
        }
        base.OnActionExecuting(context);
      }
    }
}
