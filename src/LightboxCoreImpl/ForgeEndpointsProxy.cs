using LightboxCore;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace LightboxCoreImpl
{
    /// <summary>
    /// Forge Endpoints Proxy class
    /// </summary>
    internal class ForgeEndpointsProxy
    {
        private readonly HttpClient _httpClient;
        private readonly HttpClient _httpClientNoDecompression;

        /// <summary>
        /// ForgeEndpointsProxy Constructor
        /// </summary>
        /// <param name="getBearerToken">Function to use for get User Token</param>
        public ForgeEndpointsProxy(Func<string> getBearerToken = null)
        {
            // The default reads the access token on every call instead of once, so a replaced
            // token in the configuration is picked up.
            var authFn = getBearerToken ?? (() => Engine.Client.ForgeAPIConfiguration.AccessToken);

            // default http client
            _httpClient = new HttpClient(new ForgeClientDelegatingHandler(() => authFn(), true));

            // custom http client for Content-Encoding
            _httpClientNoDecompression = new HttpClient(new ForgeClientDelegatingHandler(
                                                () => authFn(),
                                                automaticDecompression: false));
        }

        /// <summary>
        /// ForgeEndpointsProxy Constructor for testing with mock fixture
        /// </summary>
        /// <param name="httpClient">HttpClient to use (mock)</param>
        internal ForgeEndpointsProxy(HttpClient httpClient)
        {
            _httpClient = httpClient;
            // Both fields share one client, so automaticDecompression has no effect with this
            // constructor.
            _httpClientNoDecompression = httpClient;
        }

        /// <summary>
        /// Gets the API response in string
        /// </summary>
        /// <param name="requestUri">Uri of the request</param>
        /// <returns>Response string</returns>
        public async Task<string> GetApiResponse(string requestUri, string region = "")
        {
            // Returns null only for a null URI. CallForgeEndpoint throws on non-success instead of
            // returning null.
            string response = null;
            if (requestUri != null)
            {
                var clientResponse = await CallForgeEndpoint(requestUri, region);
                if (clientResponse != null)
                {
                    response = await clientResponse.Content?.ReadAsStringAsync();
                }
            }

            return response;
        }

        #region Http Gather Methods

        /// <summary>
        /// Maximum retry requests when Error 429.
        /// </summary>
        public static int MaxQueryRetries { get; } = 10;

        /// <summary>
        /// Minimum wait time in seconds between retries in case of Error 429.
        /// It will be used if no Retry-After values returned in Response Headers
        /// </summary>
        public static int MinRetryWaitTime { get; } = 5; //>= 5 seconds

        /// <summary>
        /// How long the index client waits for an answer of the index service
        /// </summary>
        public static TimeSpan IndexClientRequestTimeout { get; } = TimeSpan.FromSeconds(100);

        public async Task<HttpResponseMessage> CallForgeEndpoint(
            string requestUri, string region = "", string cookie = "",
            bool automaticDecompression = true)
        {
            HttpResponseMessage response = null;
            HttpClient client = (automaticDecompression) ? _httpClient : _httpClientNoDecompression;

            for (int tryNo = 0; tryNo < MaxQueryRetries; tryNo++)
            {
                // A new request is built each attempt because an HttpRequestMessage cannot be sent
                // twice.
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri);

                if (!string.IsNullOrEmpty(region))
                {
                    request.Headers.Add("region", region);
                }

                if (!string.IsNullOrEmpty(cookie))
                {
                    request.Headers.Add("Cookie", cookie);
                }

                try
                {
                    response = await client.SendAsync(request);
                }
                catch (Exception e)
                {
                    // Transport failures and timeouts are wrapped and never retried. Only 429
                    // responses are retried.
                    throw new ApiRequestException($"Could not execute http request {requestUri.Split('/').Last()}: {e.Message}", e);
                }

                // The last attempt is never delayed; a final 429 falls through to the error below.
                // At most 10 sends are made.
                if (response?.StatusCode == HttpStatusCode.TooManyRequests &&
                    tryNo < MaxQueryRetries - 1) // Too Many Requests
                {
                    var waitTimeSpan = response?.Headers?.RetryAfter?.Delta;
                    // A missing Retry-After, one given as a date, or one under 5 s waits 5 s. A
                    // header of 30 s waits 30 s.
                    if (waitTimeSpan == null || waitTimeSpan < new TimeSpan(0, 0, MinRetryWaitTime))
                    {
                        waitTimeSpan = new TimeSpan(0, 0, MinRetryWaitTime);
                    }
                    await Task.Delay((TimeSpan)waitTimeSpan);
                }
                else
                {
                    break;
                }
            }

            // Any non-success status, including a 429 after the last retry, is raised with its
            // numeric code.
            if (response == null || !response.IsSuccessStatusCode)
            {
                throw new ApiRequestException(
                    $"Error returned from http request {requestUri.Split('/').Last()}. " +
                    $"Status Code: {(int?)response?.StatusCode}: {response?.StatusCode.ToString()}", 
                    (int)response.StatusCode);
            }

            return response;
        }

        #endregion Http Gather Methods
    }
}
