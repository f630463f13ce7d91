/*
 * Reads a screener configuration from a JSON request body, turning deserialisation failures into a
 * logged diagnostic and a 400 result instead of an exception. ReadConfigAsync turns on buffering
 * before deserialising, so that after a JsonException ReadBodyAsync can rewind and copy the raw
 * bytes. The error offset into those bytes drives Snippet, which marks the failure point inside a
 * window of nearby text. DescribeCaller adds who sent the request to the warning. Error is null on
 * success and set on every rejected request.
 */
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Screener.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WalkForwardAudit;

namespace WELVORO.Api.Services.Screener;

public static partial class ScreenerRequestBodyDiagnostics
{
    /// <summary>
    /// Bytes kept on each side of the error point, so a snippet holds at most 320 body bytes plus
    /// markers.
    /// </summary>
    public const int SnippetRadius = 160;

    public static async Task<(ScreenerConfig? Config, IResult? Error)> ReadConfigAsync(HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext, nameof(httpContext));

        var request = httpContext.Request;
        // Non-JSON content types get 415 before the body is touched.
        if (!request.HasJsonContentType())
            return (null, Results.StatusCode(415));

        // Must precede the read; without buffering the body cannot be rewound later and the log
        // would show an empty body.
        request.EnableBuffering();
        var serializerOptions = httpContext.RequestServices
            .GetRequiredService<IOptions<JsonOptions>>().Value.SerializerOptions;

        try
        {
            var config = await request.ReadFromJsonAsync<ScreenerConfig>(serializerOptions, httpContext.RequestAborted);
            return (config, null);
        }
        catch (JsonException ex)
        {
            // The body is copied only after a failure, so successful requests pay nothing extra.
            var body = await ReadBodyAsync(request);
            var offset = ErrorOffset(body, ex);

            var logger = httpContext.RequestServices
                .GetRequiredService<ILoggerFactory>()
                .CreateLogger(typeof(ScreenerRequestBodyDiagnostics).FullName!);

            logger.LogWarning(
                "Screener config JSON error on {Method} {Path}: {Message} (json path {JsonPath}, offset {Offset}, body length {Length}) caller {Caller} body {Snippet}",
                request.Method,
                request.Path.Value,
                ex.Message,
                ex.Path ?? "$",
                offset,
                body.Length,
                DescribeCaller(httpContext),
                Snippet(body, offset));

            // The client sees the JSON path and sanitised message, while the body snippet stays in
            // the server log.
            return (null, Results.BadRequest(new ErrorResponse
            {
                Error = "Invalid JSON at " + (ex.Path ?? "$") + ": " + SanitiseMessage(ex.Message),
            }));
        }
    }

    public static string Snippet(ReadOnlySpan<byte> body, long offset)
    {
        if (body.IsEmpty)
            return "(empty body)";

        // For a 1000-byte body and offset 500, the window is 340..660 with an ellipsis on both
        // ends; offset 50 gives 0..210 with only a trailing ellipsis.
        var errorIndex = (int)Math.Clamp(offset, 0, body.Length);
        var start = Math.Max(0, errorIndex - SnippetRadius);
        var end = Math.Min(body.Length, errorIndex + SnippetRadius);

        var sb = new StringBuilder();

        if (start > 0)
            sb.Append('…');

        sb.Append(SanitiseBytes(body[start..errorIndex]));
        sb.Append("«err»");
        sb.Append(SanitiseBytes(body[errorIndex..end]));

        if (end < body.Length)
            sb.Append('…');

        return sb.ToString();
    }

    private static string SanitiseBytes(ReadOnlySpan<byte> data)
    {
        // Malformed UTF-8 decodes to replacement characters rather than throwing.
        var text = Encoding.UTF8.GetString(data);
        var output = new StringBuilder(text.Length);

        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            string replacement = ch switch
            {
                '\t' => "\\t",
                '\n' => "\\n",
                '\r' => "\\r",
                _ when char.IsControl(ch) => $"\\u{(int)ch:X4}",
                _ => null!,
            };

            if (replacement != null)
                output.Append(replacement);
            else
                output.Append(ch);
        }

        return output.ToString();
    }

    private static string DescribeCaller(HttpContext httpContext)
    {
        var connection = httpContext.Connection;
        var parts = new List<string>
        {
            $"ip={connection.RemoteIpAddress}:{connection.RemotePort}",
            $"ua=\"{httpContext.Request.Headers.UserAgent}\"",
            $"user={httpContext.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "(none)"}",
        };

        var remoteIp = connection.RemoteIpAddress;
        // A process id is looked up only for loopback callers, logged as "?" when none is
        // returned.
        if (remoteIp != null && System.Net.IPAddress.IsLoopback(remoteIp))
            parts.Add("pid=" + (TcpTableInterop.FindOwnerPid(remoteIp, connection.RemotePort, connection.LocalIpAddress, connection.LocalPort)?.ToString() ?? "?"));

        var clientHeader = httpContext.Request.Headers["X-Client"].ToString();
        if (clientHeader.Length > 0)
            parts.Add("client=" + clientHeader);

        return string.Join(' ', parts);
    }

    private static async Task<byte[]> ReadBodyAsync(HttpRequest request)
    {
        // A body that cannot seek cannot be re-read, so it is reported as empty, which Snippet
        // shows as "(empty body)".
        if (!request.Body.CanSeek)
            return Array.Empty<byte>();

        try
        {
            // The failed deserialisation has already advanced the stream, so reading restarts at
            // the beginning.
            request.Body.Position = 0;
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            return buffer.ToArray();
        }
        catch (Exception)
        {
            // A failed re-read yields an empty body so the original JSON error is still logged and
            // returned.
            return Array.Empty<byte>();
        }
    }
}
