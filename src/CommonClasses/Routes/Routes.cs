/*
 * Holds the connection settings for the update service and one RestSharp client that all Routes
 * instances share through a static field. CreateClient builds that client from server and port, or
 * from a given URL, replacing any earlier one. sendRequestGET and DownloadData then prefix each
 * path with service and apiVersion. With no client, the request methods return a
 * ServiceUnavailable response without calling out, while DownloadData throws. Disposing any
 * instance clears the shared client for all of them.
 */
using CommonClasses.ClassesExtension;
using RestSharp;
using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Net.Http.Headers;
using System.Linq;
using System.Threading.Tasks;

namespace CommonClasses.Routes
{
    public class Routes : IDisposable
    {
        public string server = "api.update-server.example";
        public int port = 0;
        public string service = "update-service";
        public string apiVersion = "api/v1";
        /// <summary>
        /// Static, so a client created or disposed through one instance is the one every other
        /// instance sees.
        /// </summary>
        private static RestClient _client = null;

        public Routes() { }
        public Routes(string _server) {  
            server = _server; 
        }
        public Routes(string _server, int _port) { 
            server = _server; 
            port = _port;
        }
        public Routes(string _server, int _port, string _service)
        {
            server = _server;
            port = _port;
            service = _service;
        }
        public void Dispose()
        {
            _client = null;
        }

        public bool CreateClient()
        {
            if (Disconnect())
                _client = new RestClient(port == 0 ? $"https://{server}" : $"https://{server}:{port}");
            else return false;

            return _client != null;
        }

        public bool CreateClient(string url)
        {
            if (Disconnect())
                _client = new RestClient(url);
            else return false;

            return _client != null;
        }

        private bool Disconnect()
        {
            if (_client != null)
                _client = null;

            return _client == null;
        }

        /// <summary>
        /// With the defaults, path "enumerate/banks" becomes update-service/api/v1/enumerate/banks
        /// relative to the client's base URL.
        /// </summary>
        public RestResponse sendRequestGET(string path)
        {
            if (_client == null)
            {
                RestResponse response = new RestResponse();
                response.StatusCode = HttpStatusCode.ServiceUnavailable;
                response.ErrorMessage = "Error initialization connect to server";
                return response;
            }
                
            var request = new RestRequest($"{service}/{apiVersion}/{path}", Method.Get);
            return _client.Execute(request);
        }

        public RestResponse sendJSONRequestPOST(string path, object data)
        {
            if (_client == null)
            {
                RestResponse response = new RestResponse();
                response.StatusCode = HttpStatusCode.ServiceUnavailable;
                response.ErrorMessage = "Error initialization connect to server";
                return response;
            }

            // The path is used as given here, without the service and apiVersion prefix that the
            // GET and download calls add.
            var request = new RestRequest(path, Method.Post);
            request.AddParameter("application/json", JsonConvert.SerializeObject(data), ParameterType.RequestBody);
            return _client.Execute(request);
        }

        public async Task<string> DownloadData(string path, string filePath, string fileName = "")
        {
            if (_client == null)
                throw new Exception("Error initialization connect to server");

            Serilog.Log.Information($"DownloadData > {_client.Options.BaseUrl}/{service}/{apiVersion}/{path}");

            var request = new RestRequest($"{service}/{apiVersion}/{path}", Method.Get);

            var response = await _client.ExecuteAsync(request);

            if (response.StatusCode != HttpStatusCode.OK) throw new Exception("Unable to download file");

            if (String.IsNullOrWhiteSpace(fileName))
            {
                // Header names are compared in lower case, so Content-Disposition is found in any
                // casing.
                var headers = response.Headers?.FirstOrDefault(x => x.Name.ToLower() == "content-disposition")?.Value;

                if (headers == null)
                {
                    // GetRandomFileName gives an eight-plus-three character name, and
                    // ChangeExtension swaps its extension, giving something like abcdefgh.exe.
                    fileName = System.IO.Path.ChangeExtension(System.IO.Path.GetRandomFileName(), "exe");
                }
                else
                {
                    System.Net.Mime.ContentDisposition contentDisposition = new System.Net.Mime.ContentDisposition(Convert.ToString(headers));
                    // GetFileName keeps only the last segment of the header's file name, so any
                    // folder parts are dropped and the file lands directly in filePath.
                    fileName = System.IO.Path.GetFileName(contentDisposition.FileName);
                    if (String.IsNullOrWhiteSpace(fileName))
                        fileName = System.IO.Path.ChangeExtension(System.IO.Path.GetRandomFileName(), "exe");
                }
            }

            string fullPath = System.IO.Path.Combine(filePath, fileName);
            try
            {
                System.IO.File.WriteAllBytes(fullPath, response.RawBytes);
            }
            catch (Exception ex) 
            {
                Serilog.Log.Fatal(ex.Message ?? "");
                // A write failure is logged and reported as an empty string, not an exception.
                // Callers of the route methods can therefore see null for a thrown failure and
                // empty for a failed write.
                fullPath = String.Empty;
            }

            return fullPath;
        }
    }
}
