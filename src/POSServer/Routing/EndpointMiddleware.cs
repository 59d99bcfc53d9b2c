/*
 * ASP.NET Core middleware that makes sure route values exist, turns away pos-controller requests
 * whose device id is blank or unknown, and normalizes the content type before passing the request
 * on. When routing has not filled in route data, ParsePath builds it from the request path and the
 * result is cached in HttpContext.Items under "_routeData". A rejected request gets an error
 * response built from TerminalStatuses.DeviceIdNotFound in the current Language and never reaches
 * the next middleware. GetDefaults and NormalizeRouteValues are helpers that turn route templates
 * and route values into plain defaults and strings.
 */
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Localization;
using CommonClasses.Log;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
using Newtonsoft.Json;
using POSServer.Controllers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using static System.Net.WebRequestMethods;
using static CommonClasses.Helpers.TranslationHelper;

namespace POSServer.Routing
{
    internal partial class EndpointMiddleware
    {
        private readonly RequestDelegate _next;

        private readonly List<KeyValuePair<string, Dictionary<string, string>>> _routeTemplates;

        // Свойство для хранения текущего языка
        public CommonClasses.Language Language { get; set; } = CommonClasses.Language.Uk;

        public EndpointMiddleware(RequestDelegate next, List<KeyValuePair<string, Dictionary<string, string>>> routeTemplates)
        {
            _next = next;
            _routeTemplates = routeTemplates;
        }

        /// <summary>
        /// Проверка доступа к pos
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Invoke(HttpContext context)
        {
            // Мы дополняем информацию о routeValues ​​в цепочке конвейера MVC
            RouteData routeData = context.GetRouteData();
            // Route data is rebuilt from the path only when routing supplied none or no routers;
            // otherwise the existing values are used as they are.
            if (routeData == null || routeData.Routers.Count == 0) // Следует иметь в виду, что MVC Framework не загружает роутеры, когда возвращается ContentResult.
            {
                PathString requestPath = context.Request.Path;
                string path = requestPath.Value;
                routeData = ParsePath(path);

                // Only route data with at least one value is stored, so an unmatched path leaves
                // Items without a "_routeData" key.
                if (routeData.Values.Count > 0)
                {
                    context.Items.Add("_routeData", routeData);
                }
            }

            // Проверка на обращение к pos
            if (routeData.Values["controller"]?.ToString().Equals("pos", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Pos requests take device_id from the route data. A blank id, or one that
                // POSDevicesConfig cannot find, produces the error response below.
                string deviceId = routeData.Values["device_id"].ToString();
                // Если нет deviceID
                if (string.IsNullOrWhiteSpace(deviceId) || Program.POSDevicesConfig.GetDeviceById(deviceId) == null)
                {
                    // The error texts are in Language, which defaults to Uk unless it is set.
                    await PrepareData.SetResponse(Result.Fail(new ErrorResponse
                    {
                        success = false,
                        code = TerminalStatuses.DeviceIdNotFound.Code(),
                        description = TerminalStatuses.DeviceIdNotFound.Description(Language),
                        error = TerminalStatuses.DeviceIdNotFound.DescriptionAdditional(Language),
                    }), context, "ua");

                    // Returning here ends the pipeline for this request, and _next is not called.
                    return;
                }
            }

            // Если в запросе котнроллеры POS, достаточно поставить дататипа. В случае обращения к Лк не требуется.
            if (context?.Request != null)
            {
                if (string.IsNullOrWhiteSpace(context.Request.ContentType))
                {
                    context.Request.ContentType = "application/json";
                }

                if (context.Request.ContentType.Equals("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    // This compares the nullable ContentLength directly, so null == 0 is false. A
                    // request with no Content-Length header is not given "{}"; only an explicit
                    // length of 0 is.
                    if (context.Request.ContentLength == 0 && context.Request.Body.CanWrite)
                    {
                        var emptyJsonBytes = Encoding.UTF8.GetBytes("{}");
                        await context.Request.Body.WriteAsync(emptyJsonBytes, 0, emptyJsonBytes.Length);
                    }
                }
            }

            await _next.Invoke(context);
        }

        private RouteValueDictionary GetDefaults(RouteTemplate template)
        {
            var result = new RouteValueDictionary();
            // Only parameters with a default are collected. For the template
            // {controller=Home}/{id?} the result is { controller: "Home" }, because the optional
            // id has no default.
            foreach (var parameter in template.Parameters)
            {
                if (parameter.DefaultValue != null)
                {
                    result.Add(parameter.Name, parameter.DefaultValue);
                }
            }
            return result;
        }

        private void NormalizeRouteValues(IDictionary<string, object> routeValues)
        {
            // Each non-null value is replaced by its string form, so the int 5 becomes "5", while
            // null values are left as they are.
            foreach (var value in routeValues)
            {
                if (value.Value != null)
                {
                    routeValues[value.Key] = value.Value.ToString();
                }
            }
        }
    }
}
