/*
 * Holds a process-wide proxy setting and builds HTTP handlers from it. Each handler gets cookies,
 * gzip/deflate decompression and whatever proxy is set when it is built.
 */
using System.Net;
using System.Net.Http;

namespace Solterix.Client.Base
{
    public static class HttpMessageHandlerFactory
    {
        /// <summary>
        /// Static and shared by every caller. BaseClient and GetHttpClientHandler read it only when
        /// they create their client or handler.
        /// </summary>
        public static IWebProxy? Proxy
        {
            get;
            set;
        }

        public static HttpClientHandler GetHttpClientHandler()
        {
            // Each call creates a new CookieContainer, so cookies are not shared between handlers.
            return new HttpClientHandler
            {
                UseCookies = true,
                CookieContainer = new CookieContainer(),
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                Proxy = Proxy
            };
        }
    }
}
