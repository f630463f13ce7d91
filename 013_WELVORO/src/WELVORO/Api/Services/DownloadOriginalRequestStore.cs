/*
 * Holds the data folder settings used by DownloadOriginalRequestStore and its Sanitize step, which
 * copies a request's top-level properties into a new JSON object and leaves out secret-like names
 * and nested objects. DataCoverageQuery sits alongside as a plain record of feed, account,
 * symbols, resolution and timeframe.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services;

public sealed record DataCoverageQuery(
    string Feed,
    string? Account,
    IReadOnlyList<string>? Symbols,
    string Resolution,
    Timeframe Timeframe);

public sealed partial class DownloadOriginalRequestStore
{
    /// <summary>
    /// Set by the constructor in the other half of the class; GetPath reads DataFolder from it on
    /// each call.
    /// </summary>
    private IOptions<WelvoroConfiguration> _options;

    private static readonly HashSet<string> s_sensitivePropertyNames = new(StringComparer.Ordinal)
    {
        "api_key",
        "apikey",
        "access_token",
        "refresh_token",
        "authorization",
        "secret",
        "client_secret",
        "clientsecret",
        "password",
        "pwd",
    };

    /// <summary>
    /// Compared case-insensitively, so "token" or "PASSWORD" also match; a match drops the property
    /// whatever its value.
    /// </summary>
    private static readonly HashSet<string> s_secretLikePropertyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "JWT_TOKEN",
        "AccessToken",
        "APIKey",
        "AccountId",
        "AccountNumber",
        "AuthorizationHeader",
        "BearerToken",
        "ClientId",
        "ClientSecret",
        "IBKR_Account",
        "IBKR_AccountId",
        "IBKR_AUTHORIZATION",
        "IBKR_CLIENT_ID",
        "IBKR_CLIENT_ID_NOT_USED",
        "IBKR_CLIENT_PORTAL_URL",
        "IBKR_JWT_TOKEN",
        "Password",
        "RefreshToken",
        "SecretKey",
        "Token",
    };

    public static System.Text.Json.Nodes.JsonObject Sanitize(System.Text.Json.Nodes.JsonObject request)
    {
        var sanitized = new System.Text.Json.Nodes.JsonObject();

        foreach (var property in request)
        {
            var name = property.Key;
            if (s_secretLikePropertyNames.Contains(name))
            {
                continue;
            }

            // Nested objects are dropped whole rather than searched, so only top-level properties
            // of the request are ever copied.
            if (property.Value is System.Text.Json.Nodes.JsonObject)
            {
                continue;
            }

            if (property.Value is System.Text.Json.Nodes.JsonArray arr)
            {
                if (!name.Equals("userPassword", StringComparison.OrdinalIgnoreCase) &&
                    !name.Equals("plainPassword", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (arr.Any(e => e is System.Text.Json.Nodes.JsonObject))
                {
                    continue;
                }
            }

            // DeepClone detaches the value from the request's tree, since a JsonNode can have only
            // one parent and adding the original would throw; a null value is kept as a JSON null.
            sanitized[name] = property.Value?.DeepClone();
        }

        return sanitized;
    }
}
