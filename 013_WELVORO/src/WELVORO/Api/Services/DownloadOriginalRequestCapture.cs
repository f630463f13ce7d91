/*
 * Records the sanitized JSON body of accepted download-job POSTs and serves it back later. The
 * middleware reads and buffers a qualifying request body, parses it as a JSON object and sanitizes
 * it through the store. It then rewinds the body for the endpoint. Just before the response
 * starts, it saves the result under the job id taken from the Location header, but only on a 202.
 * GetAsync reads those records back through the same store.
 */
using System.Text;
using System.Text.Json.Nodes;
using WELVORO.Api.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// Captures the sanitized original request of provider download jobs that are answered with 202.
/// </summary>
public static class DownloadOriginalRequestCapture
{
    /// <summary>
    /// A missing record becomes 404, and an ArgumentException from the read becomes 400 carrying
    /// its message.
    /// </summary>
    public static async Task<IResult> GetAsync(
        string provider,
        string id,
        DownloadOriginalRequestStore store,
        CancellationToken cancellationToken)
    {
        try
        {
            DownloadOriginalRequestResponse? response =
                await store.ReadAsync(provider, id, cancellationToken).ConfigureAwait(false);
            return response is null
                ? Results.NotFound(new ErrorResponse { Error = "原始请求记录不存在或已过期", ErrorCode = "NOT_FOUND" })
                : Results.Ok(response);
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message, ErrorCode = "BAD_REQUEST" });
        }
    }

    public static async Task CaptureMiddlewareAsync(HttpContext context, RequestDelegate next)
    {
        string[]? segments = context.Request.Path.Value?.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Only POSTs to exactly internal/{provider}/download-jobs with a known provider are
        // captured. A request with no Content-Length still passes, because a null length compared
        // with the limit is false.
        if (!HttpMethods.IsPost(context.Request.Method)
            || segments is not { Length: 3 }
            || segments[0] != "internal"
            || !DownloadOriginalRequestStore.IsProvider(segments[1])
            || segments[2] != "download-jobs"
            || context.Request.ContentLength > 262_144L)
        {
            await next(context).ConfigureAwait(false);
            return;
        }

        JsonObject? sanitized = null;
        // Buffering lets the body be rewound, so the endpoint can still bind it after it is read
        // here.
        context.Request.EnableBuffering();
        try
        {
            // leaveOpen is true so disposing the reader does not close the request body.
            using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, false, -1, true);
            // The buffer is one character larger than the limit, so an oversized body shows up as
            // length 262,145 and is not parsed.
            var buffer = new char[262_145];
            var length = 0;
            while (length <= 262_144)
            {
                var read = await reader.ReadAsync(buffer.AsMemory(length), context.RequestAborted);
                if (read == 0) break;
                length += read;
                if (length > 262_144) break;
            }
            if (length <= 262_144)
            {
                var body = new string(buffer, 0, length);
                // Valid JSON that is not an object, such as an array, leaves sanitized null and
                // skips capture.
                sanitized = JsonNode.Parse(body) as JsonObject;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // The endpoint owns request binding and validation errors.
        }
        finally
        {
            // The rewind runs in finally so the endpoint reads from the start even after a parse
            // failure.
            context.Request.Body.Position = 0;
        }

        if (sanitized is null)
        {
            await next(context).ConfigureAwait(false);
            return;
        }
        string provider = segments[1];
        var sanitizedRequest = DownloadOriginalRequestStore.Sanitize(sanitized);
        // OnStarting runs once the status and headers are set but before they are sent.
        context.Response.OnStarting(async () =>
        {
            if (context.Response.StatusCode != StatusCodes.Status202Accepted) return;
            string detail = context.Response.Headers.Location.ToString();
            string header = "/internal/" + provider + "/download-jobs/";
            if (!detail.StartsWith(header, StringComparison.Ordinal)) return;
            // For Location "/internal/p/download-jobs/abc" with provider "p", the saved id is
            // "abc".
            string value = detail[header.Length..];
            try
            {
                await context.RequestServices.GetRequiredService<DownloadOriginalRequestStore>()
                    .SaveAsync(provider, value, sanitizedRequest, cancellationToken: default).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Save failures are logged rather than rethrown, so the 202 response still goes
                // out.
                context.RequestServices.GetRequiredService<ILogger<DownloadOriginalRequestStore>>().LogWarning(
                    ex, "Failed to save original request for {Provider} download job {JobId}", provider, value);
            }
        });
        await next(context).ConfigureAwait(false);
    }
}
