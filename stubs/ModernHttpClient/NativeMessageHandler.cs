// Stand-in for ModernHttpClient's NativeMessageHandler: hands requests on to .NET's
// HttpClientHandler, which honours http_proxy and no_proxy.
using System.Net.Http;

namespace ModernHttpClient
{
    /// <summary>
    /// An HTTP handler for HttpClient; here it is .NET's HttpClientHandler with its defaults.
    /// </summary>
    public class NativeMessageHandler : HttpClientHandler
    {
        /// <summary>
        /// Creates a handler with HttpClientHandler's defaults (system proxy, cookies, redirects).
        /// </summary>
        public NativeMessageHandler()
        {
        }
    }
}
