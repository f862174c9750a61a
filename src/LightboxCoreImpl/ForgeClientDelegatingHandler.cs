using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace LightboxCoreImpl
{
    /// <summary>
    /// Class to create the Forge Http Client Delegating Handler
    /// </summary>
    public class ForgeClientDelegatingHandler : DelegatingHandler
    {
        public delegate string GetAccessToken();
        private GetAccessToken _tokenFn;

        /// <summary>
        /// ForgeClientDelegatingHandler Constructor
        /// </summary>
        /// <param name="fn">Function to call when it requires for token refresh</param>
        /// <param name="automaticDecompression">Whether to decompress content</param>
        public ForgeClientDelegatingHandler(GetAccessToken fn, bool automaticDecompression = true)
        {
            if (automaticDecompression)
            {
                InnerHandler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | 
                                             DecompressionMethods.Deflate
                };
            }
            else
            {
                InnerHandler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.None
                };
            }
            _tokenFn = fn;
        }

        /// <summary>
        /// Override of SendAsync Method to attach Authorization header
        /// </summary>
        /// <param name="request">HttpRequestMessage</param>
        /// <param name="cancellationToken">CancellationToken</param>
        /// <returns></returns>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _tokenFn());
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }
}
