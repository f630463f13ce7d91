/*
 * Maps three CQG POST routes that all share one handler, so every call gets an error response. The
 * handler first runs Reject, which returns 403 for a non-loopback Origin or 401 for a wrong
 * shared-secret header. If neither check fails, it returns a fixed 503 maintenance error.
 */
using WELVORO.BrokerManager.Models;
using WELVORO.BrokerManager.Serialization;
using WELVORO.Core.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using OpenAPI.Net;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace WELVORO.BrokerManager.Services;

public static class CqgManagerEndpoints
{
    public const string DisabledErrorCode = "cqg_disabled";
    public const string CredentialsMissingErrorCode = "cqg_credentials_missing";
    public const string InvalidUriErrorCode = "cqg_invalid_uri";
    public const string InvalidRequestErrorCode = "cqg_invalid_request";

    public static IEndpointRouteBuilder MapCqgManagerEndpoints(
        this IEndpointRouteBuilder endpoints,
        CqgApiConfiguration configuration,
        string dataFolder,
        string sharedSecret)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        ArgumentNullException.ThrowIfNull(configuration);
        // A blank or whitespace secret becomes null, which turns the header check off. The header
        // value itself is compared untrimmed.
        var secret = string.IsNullOrWhiteSpace(sharedSecret) ? null : sharedSecret.Trim();
        // The ?? uses Reject's 403 or 401 when it is non-null. Otherwise the request falls through
        // to the 503.
        Func<HttpContext, IResult> handler = context => Reject(context, secret)
            ?? Error("CQG authorization is temporarily in maintenance.", "cqg_temporarily_unavailable", StatusCodes.Status503ServiceUnavailable);
        endpoints.MapPost("/api/cqg/validate", handler);
        endpoints.MapPost("/api/cqg/authorize/start", handler);
        endpoints.MapPost("/api/cqg/authorize/complete", handler);
        return endpoints;
    }

    /// <summary>
    /// Serializes through the source-generated JSON context. The status defaults to 400.
    /// </summary>
    private static IResult Error(string message, string errorCode, int statusCode = StatusCodes.Status400BadRequest) =>
        Results.Json(new CqgManagerErrorResponse { Error = message, ErrorCode = errorCode }, BrokerManagerJsonSerializerContext.Default.CqgManagerErrorResponse, statusCode: statusCode);

    private static IResult? Reject(HttpContext context, string? secret)
    {
        // A request with no Origin header reads as empty and skips the origin check.
        var origin = context.Request.Headers.Origin.ToString().Trim();
        if (origin.Length > 0 && !IsLoopbackOrigin(origin))
            return Error("Cross-origin CQG requests are blocked.", "cqg_origin_forbidden", StatusCodes.Status403Forbidden);
        if (secret is null)
            return null;
        var provided = context.Request.Headers[WELVORO.Core.LiveBroker.LiveBrokerProtocol.SharedSecretHeader];
        // FixedTimeEquals returns false on unequal lengths, so a missing header (empty string)
        // fails against any non-empty secret.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(provided.ToString()), Encoding.UTF8.GetBytes(secret)))
            return Error("CQG manager authentication failed.", "cqg_auth_failed", StatusCodes.Status401Unauthorized);
        return null;
    }

    private static bool IsLoopbackOrigin(string origin)
    {
        // Relative or unparsable origins, such as the literal "null", count as non-loopback.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
            return false;
        if (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
            return true;
        return IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) && IPAddress.IsLoopback(address);
    }
}
