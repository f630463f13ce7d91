/*
 * Parses an optional If-Match header into one version token and uses it to apply a market depth
 * recording configuration update with a version check. A missing body or a malformed header
 * returns 400. Otherwise the version is handed to the service, which is null when the header is
 * absent or "*". Validation errors map to 400, and version conflicts map to 409 with the current
 * version passed to SetETag.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using System.Linq;

namespace WELVORO.Api.Endpoints;

public static partial class MarketDepthRecordingEndpoints
{
    /// <summary>
    /// Returns false only for a malformed header, while an absent header and "*" both succeed with
    /// a null version; for example, W/"abc" yields abc.
    /// </summary>
    internal static bool TryReadIfMatch(HttpRequest request, out string? version)
    {
        version = null;
        var values = request.Headers.IfMatch;
        if (values.Count == 0)
            return true;

        // Blank entries are dropped before joining, so a header holding only whitespace ends up
        // empty and is rejected.
        var value = string.Join(",", values.Where(static item => !string.IsNullOrWhiteSpace(item))).Trim();
        if (value.Length == 0)
            return false;

        // Several tags are refused rather than matched, whether they come as separate header
        // values or as one comma list such as "a", "b".
        if (value.Contains(',', StringComparison.Ordinal))
            return false;
        if (value == "*")
            return true;
        if (value.StartsWith("W/", StringComparison.Ordinal))
            value = value[2..].Trim();
        // Stripping the quotes turns an empty tag "" into an empty string, which the next check
        // rejects.
        value = value.Trim().Trim('"').Trim();
        if (value.Length == 0)
            return false;

        version = value;
        return true;
    }

    internal static async Task<IResult> UpdateConfigAsync(
        MarketDepthRecordingConfigDto? config,
        HttpRequest request,
        MarketDepthRecordingService service,
        HttpResponse response,
        CancellationToken cancellationToken)
    {
        if (config is null)
            return Results.Json(new ErrorResponse { Error = "A recording configuration is required.", ErrorCode = "invalid_request" }, statusCode: 400);

        if (!TryReadIfMatch(request, out var version))
            return Results.Json(new ErrorResponse { Error = "The If-Match header is not valid.", ErrorCode = "invalid_request" }, statusCode: 400);

        try
        {
            var result = await service.UpdateConfigAsync(config, version, cancellationToken).ConfigureAwait(false);
            SetETag(response, result.Version);
            return Results.Ok(result);
        }
        catch (MarketDepthRecordingValidationException exception)
        {
            return Results.Json(new ErrorResponse { Error = exception.Message, ErrorCode = "invalid_request" }, statusCode: 400);
        }
        catch (MarketDepthRecordingVersionConflictException exception)
        {
            // The conflict response still carries the current version alongside the 409.
            SetETag(response, exception.CurrentVersion);
            return Results.Json(new ErrorResponse { Error = exception.Message, ErrorCode = "version_conflict" }, statusCode: 409);
        }
    }
}
