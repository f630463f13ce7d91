using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Services;

/// <summary>
/// Links the request-aborted token of read requests (GET/HEAD) with a stopping token, so a read
/// request is cancelled when the caller disconnects or when the stopping token fires.
/// Other methods keep the caller's original token.
/// </summary>
public static partial class ReadRequestStopping
{
    private static bool IsStoppingAllowed(string method) => HttpMethods.IsGet(method) || HttpMethods.IsHead(method);

    private sealed class AbortLinkScope
    {
        public CancellationToken StoppingToken;

        public async Task InvokeAsync(HttpContext httpContext, Func<Task> next)
        {
            // The linked source is created before the try block, so a null source means there is
            // nothing to dispose in the finally block.
            var linkedSource = IsStoppingAllowed(httpContext.Request.Method)
                ? CancellationTokenSource.CreateLinkedTokenSource(httpContext.RequestAborted, StoppingToken)
                : null;

            try
            {
                if (linkedSource is not null)
                {
                    httpContext.RequestAborted = linkedSource.Token;
                }

                await next();
            }
            finally
            {
                // Disposal happens only after the downstream pipeline has finished, so the
                // replaced RequestAborted token stays usable for the whole request.
                linkedSource?.Dispose();
            }
        }
    }
}
