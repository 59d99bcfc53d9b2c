/*
 * Sends HTTP requests through one HttpClient bound to a base URL, offering a quick reachability
 * probe and a general request method that attaches an optional body and headers. The instance owns
 * that client and disposes it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CommonClasses.TransportProtocol.HttpProtocol
{
    public class HttpProtocol : IDisposable
    {
        private HttpClient _httpClient;
        private string _baseUrl;

        public HttpProtocol(string baseUrl)
        {
            _baseUrl = baseUrl?.TrimEnd('/') ?? throw new ArgumentNullException(nameof(baseUrl));
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(_baseUrl)
            };
        }

        /// <summary>
        /// A single-argument call binds to the other constructor, which keeps HttpClient's default
        /// timeout; this one applies 15 seconds when timeout is null.
        /// </summary>
        public HttpProtocol(string baseUrl, TimeSpan? timeout = null)
        {
            _baseUrl = baseUrl?.TrimEnd('/') ?? throw new ArgumentNullException(nameof(baseUrl));
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(_baseUrl),
                Timeout = timeout ?? TimeSpan.FromSeconds(15)
            };
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }

        /// <summary>
        /// Sends HEAD to the host root, because the leading slash drops any base path. A
        /// non-success status, expiry of timeoutMilliseconds or any exception gives false, and the
        /// client's own Timeout still applies when it is shorter.
        /// </summary>
        public async Task<bool> CheckServerAvailableAsync(int timeoutMilliseconds = 3000)
        {
            using var cts = new System.Threading.CancellationTokenSource(timeoutMilliseconds);

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Head, "/");
                var response = await _httpClient.SendAsync(request, cts.Token);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                // Не удалось подключиться, сервер недоступен
                return false;
            }
        }

        public async Task<HttpResponseMessage> SendRequestAsync(
            string route,
            HttpMethod method,
            string body = null,
            Dictionary<string, string> headers = null,
            string contentType = "application/json",
            System.Threading.CancellationToken cancellationToken = default)
        {
            var url = route.TrimStart('/');

            var request = new HttpRequestMessage(method, url);

            if (!string.IsNullOrEmpty(body))
            {
                request.Content = new StringContent(body, Encoding.UTF8, contentType);
            }

            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // Content-* headers belong to the body. Without a body they go to the request
                    // headers, where TryAddWithoutValidation refuses known content headers such as
                    // Content-Type, so those are silently dropped.
                    if (request.Content != null && header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    else
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
            }

            return await _httpClient.SendAsync(request, cancellationToken);
        }
    }
}
