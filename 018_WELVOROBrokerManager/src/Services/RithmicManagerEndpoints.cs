/*
 * Registers four POST routes (connect, disconnect, submit and cancel) that all answer the same
 * way. Each caller first passes a check on the Origin header and, when a shared secret is
 * configured, a check on the shared-secret header. It then receives a 503 JSON error saying the
 * Rithmic lanes are unavailable. Reject returns either an error result or null, and Unavailable
 * falls through to the 503 only on null.
 */
using System.Security.Cryptography;
using WELVORO.BrokerManager.Models;
using WELVORO.BrokerManager.Serialization;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// Local-only Rithmic lifecycle routes. Each route authenticates the caller and then reports
/// the Rithmic lanes as unavailable.
/// </summary>
public static class RithmicManagerEndpoints
{
    public const string DisabledErrorCode = "rithmic_disabled";
    public const string CredentialsMissingErrorCode = "rithmic_credentials_missing";
    public const string InvalidUriErrorCode = "rithmic_invalid_uri";
    public const string InvalidRequestErrorCode = "rithmic_invalid_request";
    public const string SystemsUnavailableErrorCode = "rithmic_systems_unavailable";

    public static IEndpointRouteBuilder MapRithmicManagerEndpoints(
        this IEndpointRouteBuilder endpoints,
        RithmicApiConfiguration configuration,
        string dataFolder,
        string sharedSecret)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        ArgumentNullException.ThrowIfNull(configuration);
        // A blank or whitespace-only secret becomes null, which turns off the header check in
        // Reject; any other secret has its surrounding whitespace trimmed.
        var secret = string.IsNullOrWhiteSpace(sharedSecret) ? null : sharedSecret.Trim();

        endpoints.MapPost("/connect", Unavailable);
        endpoints.MapPost("/disconnect", Unavailable);
        endpoints.MapPost("/submit", Unavailable);
        endpoints.MapPost("/cancel", Unavailable);

        return endpoints;

        IResult Unavailable(HttpContext context) =>
            Reject(context, secret) ?? Error(
                "Rithmic market-data and order-routing lanes are retired from the product surface while the Trading Terminal path remains disabled until live AWS end-to-end proof passes.",
                SystemsUnavailableErrorCode,
                StatusCodes.Status503ServiceUnavailable);
    }

    private static IResult Error(string message, string errorCode, int statusCode = StatusCodes.Status400BadRequest) =>
        Results.Json(new RithmicManagerErrorResponse { Error = message, ErrorCode = errorCode }, BrokerManagerJsonSerializerContext.Default.RithmicManagerErrorResponse, statusCode: statusCode);

    private static IResult? Reject(HttpContext context, string? secret)
    {
        // An absent Origin header yields an empty string and passes. Only requests that carry a
        // non-loopback origin, as browsers send, get a 403.
        var origin = context.Request.Headers.Origin.ToString().Trim();
        if (origin.Length > 0 && !IsLoopbackOrigin(origin))
        {
            return Error("Browser-origin local integrations are rejected.", "local_browser_origin_forbidden", StatusCodes.Status403Forbidden);
        }

        if (secret is null)
        {
            return null;
        }

        var presented = context.Request.Headers[LiveBrokerProtocol.SharedSecretHeader];

        // Compares the UTF-8 bytes in fixed time. A missing header compares as an empty string and
        // yields a 401.
        return CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(presented.ToString()),
                System.Text.Encoding.UTF8.GetBytes(secret))
            ? null
            : Error("Manager authentication is invalid.", "license_required", StatusCodes.Status401Unauthorized);
    }

    private static bool IsLoopbackOrigin(string origin)
    {
        // Anything that does not parse as an absolute URI, such as the text "null", counts as
        // non-loopback.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
            || (System.Net.IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) && System.Net.IPAddress.IsLoopback(address));
    }
}
