/*
 * Client side of the update service: release channels, version checks, version history,
 * changed-file lists and package downloads. Each call builds a path under a component name and
 * sends it through the shared Routes client. JSON replies are mapped onto Channel and VersionInfo,
 * whose public field names match the server's snake_case keys. Query methods log and swallow parse
 * failures and return null, false or an empty array. Download methods return the local path chosen
 * by Routes.DownloadData, or null when it throws.
 */
using CommonClasses.ClassesExtension;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CommonClasses.Routes
{
    /// <summary>
    /// One release channel as listed by GetChannels. Newtonsoft.Json maps the public fields by
    /// name, so name, latest_version and description must keep the server's key spelling.
    /// </summary>
    public class Channel
    {
        public string name = string.Empty;
        public string latest_version = string.Empty;
        public string description = string.Empty;
    }

    /// <summary>
    /// Version record shared by several endpoints. Each reply fills only the keys it sends; missing
    /// keys leave strings empty, the date at DateTime.MinValue and flags false.
    /// </summary>
    public class VersionInfo
    {
        public string version = string.Empty;
        public DateTime release_date;
        /// <summary>
        /// Returned directly as the result of GetCheckUpdate.
        /// </summary>
        public bool updated;
        public bool critical_update;
        /// <summary>
        /// Used with critical_update by GetCheckUpdateInformation: if either flag is true, that
        /// call reports an update.
        /// </summary>
        public bool should_be_updated;
        public string changelog = string.Empty;
        public string request_version = string.Empty;
        public string actual_version = string.Empty;
        public string update_branch = string.Empty;
    }

    public static class RouteUpdate
    {
        /// <summary>
        /// Unlike the other queries, failure here yields an empty array rather than null, so
        /// callers can iterate the result without a null check.
        /// </summary>
        public static Channel[] GetChannels(this Routes client, string component)
        {
            var requestResult = client.sendRequestGET($"{component}/channels");

            if (requestResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                try
                {
                    // Expects a body like {"channels":[...]}. A missing "channels" key throws
                    // KeyNotFoundException, which is logged and falls through to the empty array.
                    return JsonConvert.DeserializeObject<Dictionary<string, Channel[]>>(requestResult.Content)["channels"];
                }
                catch (Exception ex)
                {
                    Serilog.Log.Fatal(ex.Message ?? "");
                }
            }
            return new Channel[0];
        }

        public static VersionInfo? GetActualVersion(this Routes client, string component, string channel)
        {
            var requestResult = client.sendRequestGET($"{component}/channels/{channel}");

            if (requestResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                try
                {
                    return JsonConvert.DeserializeObject<VersionInfo>(requestResult.Content);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Fatal(ex.Message ?? "");
                }
            }
            return null;
        }

        public static bool GetCheckUpdate(this Routes client, string component, string channel, string version, out VersionInfo? versionInfo)
        {
            // The log repeats the exact relative path, so a failed check can be matched to its
            // request.
            Serilog.Log.Information($"{component}/channels/{channel}/check/{version}");

            var requestResult = client.sendRequestGET($"{component}/channels/{channel}/check/{version}");

            if (requestResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                try
                {
                    versionInfo = JsonConvert.DeserializeObject<VersionInfo>(requestResult.Content);
                    Serilog.Log.Information($"Avaiable new version > { requestResult.Content }");
                    // If the body is the JSON literal null, versionInfo is null and this line
                    // throws. The catch then leads to versionInfo being reset to null and false
                    // being returned.
                    return versionInfo.updated;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Fatal(ex.Message ?? "");
                }
            }
            versionInfo = null;
            return false;
        }

        public static bool GetCheckUpdateInformation(this Routes client, string component, string channel, string version, out VersionInfo? versionInfo)
        {
            Serilog.Log.Information($"{component}/channels/{channel}/check/{version}/information");

            var requestResult = client.sendRequestGET($"{component}/channels/{channel}/check/{version}/information");

            if (requestResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                try
                {
                    versionInfo = JsonConvert.DeserializeObject<VersionInfo>(requestResult.Content);
                    Serilog.Log.Information($"Avaiable new version > { requestResult.Content }");
                    // True when the server marks the version as recommended or critical, whatever
                    // the updated flag says.
                    return versionInfo.should_be_updated || versionInfo.critical_update;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Fatal(ex.Message ?? "");
                }
            }
            versionInfo = null;
            return false;
        }

        /// <summary>
        /// Returns true for any 200 reply holding a JSON array, even an empty one. True means the
        /// history was read, not that newer versions exist.
        /// </summary>
        public static bool GetUpdatesInfo(this Routes client, string component, string version, out VersionInfo[]? versionInfo)
        {
            Serilog.Log.Information($"{component}/versions/history/delta?current_version={version}");

            var requestResult = client.sendRequestGET($"{component}/versions/history/delta?current_version={version}");

            if (requestResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                try
                {
                    versionInfo = JsonConvert.DeserializeObject<VersionInfo[]>(requestResult.Content);
                    Serilog.Log.Information($"GetUpdatesInfo > { requestResult.Content }");
                    return true;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Fatal(ex.Message ?? "");
                }
            }
            versionInfo = null;
            return false;
        }

        public static VersionInfo? GetDetailVersionInfo(this Routes client, string component, string version)
        {
            var requestResult = client.sendRequestGET($"{component}/versions/{version}");

            if (requestResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                try
                {
                    return JsonConvert.DeserializeObject<VersionInfo>(requestResult.Content);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Fatal(ex.Message ?? "");
                }
            }
            return null;
        }

        public static FileData[]? GetFilesChanges(this Routes client, string component, string version, string platform)
        {
            // Platform is a path segment: component "app", version "1.2" and platform "x64" give
            // app/versions/1.2/x64/changes. The reply must wrap the list in a "files" key.
            var requestResult = client.sendRequestGET($"{component}/versions/{version}/{platform}/changes");

            if (requestResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                try
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, FileData[]>>(requestResult.Content)["files"];
                }
                catch (Exception ex)
                {
                    Serilog.Log.Fatal(ex.Message ?? "");
                }
            }
            return null;
        }

        public static string? GetInstallPackage(this Routes client, string component, string version, string platform)
        {

            try
            {
                // No file name is passed, so the name comes from the server's Content-Disposition
                // header, or a random name ending in .exe is used.
                return client.DownloadData($"{component}/versions/{version}/{platform}/installer", $"{Path.GetTempPath()}/").Result;
            }
            catch (Exception ex)
            {
                Serilog.Log.Fatal(ex.Message ?? "");
            }
            return null;
        }

        public static string? GetLastInstallPackage(this Routes client, string component, string platform)
        {

            try
            {
                // Delegates with the version segment set to "latest". GetInstallPackage already
                // catches its own failures, so its null or path passes through unchanged.
                return GetInstallPackage(client, component, version: "latest", platform);
            }
            catch (Exception ex)
            {
                Serilog.Log.Fatal(ex.Message ?? "");
            }
            return null;
        }


        public static string? GetArchivePackage(this Routes client, string component, string version, string platform)
        {

            try
            {
                return client.DownloadData($"{component}/versions/{version}/{platform}/archive", $"{Path.GetTempPath()}/").Result;
            }
            catch (Exception ex)
            {
                Serilog.Log.Fatal(ex.Message ?? "");
            }
            return null;
        }

        /// <summary>
        /// Percent-encodes every UTF-8 byte, letters included, as %XX in upper-case hex. For
        /// example "é" is the bytes C3 A9 and becomes "%C3%A9", and "a b" becomes "%61%20%62".
        /// </summary>
        private static string UnicodeString(string str)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(bytes.Length * 2);
            foreach (byte unicodeByte in bytes)
            {
                stringBuilder.AppendFormat("%{0:X2}", unicodeByte);
            }
            return stringBuilder.ToString();
        }

        public static string? GetDownloadFile(this Routes client, string component, string version, string platform, string filename)
        {
            try
            {
                // The file name is put into the query string as given. The saved file gets the
                // server-supplied or random name in the temp folder.
                return client.DownloadData($"{component}/versions/{version}/{platform}/update_file?filename={filename}", $"{Path.GetTempPath()}/").Result;
            }
            catch (Exception ex)
            {
                Serilog.Log.Fatal(ex.Message ?? "");
            }
            return null;
        }

        public static string? GetDownloadFile(this Routes client, string component, string version, string platform, string filename, string destPath, string destFile = "")
        {
            try
            {
                // A blank destination falls back to the temp-folder overload, which drops
                // destFile. So a requested file name only takes effect together with a destination
                // folder.
                if (String.IsNullOrWhiteSpace(destPath)) 
                    return GetDownloadFile(client, component, version, platform, filename);

                // When destFile is empty, DownloadData still takes the name from the response
                // header or makes a random .exe name.
                return client.DownloadData($"{component}/versions/{version}/{platform}/update_file?filename={filename}", destPath ?? "", destFile).Result;
            }
            catch (Exception ex)
            {
                Serilog.Log.Fatal(ex.Message ?? "");
            }
            return null;
        }
    }
}
