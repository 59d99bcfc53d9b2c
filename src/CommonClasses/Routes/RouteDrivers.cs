/*
 * Wraps the update service's driver endpoints as extension methods on Routes. Two calls read the
 * bank and terminal lookups as JSON, and two download installer packages into the system temp
 * folder through Routes.DownloadData. All of them need the shared client to exist first, made by
 * Routes.CreateClient; without it the lookups return null and the downloads log a failure and
 * return null.
 */
using CommonClasses.Routes;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;


namespace CommonClasses.Routes
{
    public static class RouteDrivers
    {
        public static Dictionary<string, string>? GetBanks(this Routes client)
        {
            Dictionary<string, string>? rootDrivers = null;
            var requestResult = client.sendRequestGET("enumerate/banks");

            // Only a 200 reply is parsed. The body must be an object whose "banks" key maps names
            // to strings; malformed JSON or a missing key throws out of this method rather than
            // yielding null.
            if (requestResult.StatusCode == System.Net.HttpStatusCode.OK)
                rootDrivers  = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(requestResult.Content)["banks"];
         
            return rootDrivers;
        }

        public static Dictionary<string, string>? GetTerminals(this Routes client)
        {
            Dictionary<string, string>? rootDrivers = null;
            var requestResult = client.sendRequestGET("enumerate/terminals");

            if (requestResult.StatusCode == System.Net.HttpStatusCode.OK)
                rootDrivers = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(requestResult.Content)["terminals"];

            return rootDrivers;
        }

        public static string? GetInstallPackageOfProtocol(this Routes client, string bankName, string deviceModel)
        {
            try
            {
                // .Result blocks until the download ends. A thrown failure arrives wrapped in
                // AggregateException and is logged here, so the caller gets null. A failed file
                // write inside DownloadData comes back as an empty string instead.
                return client.DownloadData($"driver/bank/{bankName}/terminal_model/{deviceModel}", $"{Path.GetTempPath()}").Result;
            }
            catch (Exception ex)
            {
                Serilog.Log.Fatal(ex.Message ?? "");
            }
            return null;
        }

        public static string? GetInstallPackageOfTerminal(this Routes client, string vendorId, string deviceId, string platform = "x86")
        {
            // The platform goes into the query string. With the default, vendor "V" and device "D"
            // give driver/V/D?platform=x86, under the service and API prefix.
            var path = $"driver/{vendorId}/{deviceId}?platform={platform}";
            try
            {
                return client.DownloadData(path, $"{Path.GetTempPath()}").Result;
            }
            catch (Exception ex)
            {
                Serilog.Log.Fatal(ex.Message ?? "");
                // Because .Result wraps the real error, the inner exception holds the actual
                // cause; it is logged with server, service and path so the request can be traced.
                if (ex.InnerException != null)
                    Serilog.Log.Fatal($"{ex.InnerException} > {client.server}/{client.service}/{path}");
            }
            return null;
        }
    }
}
