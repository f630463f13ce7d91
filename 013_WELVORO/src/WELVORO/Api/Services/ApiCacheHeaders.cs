using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Services;

/// <summary>Answers whose cache headers the API sets itself.</summary>
public static class ApiCacheHeaders
{
    /// <summary>
    /// A 200 JSON answer that is not to be stored (Cache-Control: no-store): a chart page reads the
    /// run's stored results as they stand now. A cancelled request gets no answer built.
    /// </summary>
    public static IResult Ok<T>(T value, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return new NoStoreResult(Results.Ok(value));
    }

    private sealed class NoStoreResult(IResult inner) : IResult
    {
        public Task ExecuteAsync(HttpContext httpContext)
        {
            httpContext.Response.Headers.CacheControl = "no-store";
            return inner.ExecuteAsync(httpContext);
        }
    }
}
