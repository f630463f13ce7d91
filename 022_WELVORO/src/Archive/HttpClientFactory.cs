/*
 * Builds an HttpClient that wraps a caller's handler without owning it, or else its own
 * non-redirecting handler that the client disposes.
 */
using System.Net.Http;

namespace Archive;

internal static class HttpClientFactory
{
    public static HttpClient CreateHttpClient(HttpMessageHandler? handler)
    {
        if (handler is not null)
        {
            return new HttpClient(handler, disposeHandler: false);
        }

        return new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
        }, disposeHandler: true);
    }
}
