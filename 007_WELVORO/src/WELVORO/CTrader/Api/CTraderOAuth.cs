/*
 * Builds the cTrader sign-in page link, picks a redirect URI, pulls the grant code out of a pasted
 * redirect URL or bare code, and trades that code for access and refresh tokens. ExchangeCodeAsync
 * passes the configured client id and secret, plus one shared static HttpClient, to
 * ExchangeAuthorizationCodeAsync. That method hands the whole exchange to the Connect authority
 * when CTraderConnect.UsesConnectService accepts the secret. Otherwise it sends a GET to the token
 * endpoint with every value in the query string. The JSON reply is read through GetString and
 * GetInt64, which return null for a property that is absent or has the wrong JSON kind.
 */
using WELVORO.CTrader.Api.Connect;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WELVORO.CTrader.Api;

/// <summary>
/// Minimal helpers for obtaining cTrader Open API access tokens.
/// The exchange uses Connect when the secret is bound to a managed app.
/// </summary>
public static class CTraderOAuth
{
    public const string GrantAccessUrl = "https://id.ctrader.com/my/settings/openapi/grantingaccess/";
    public const string TokenUrl = "https://openapi.ctrader.com/apps/token";

    /// <summary>
    /// A configured value always wins and is trimmed. Otherwise the app id is the part of clientId
    /// before its first underscore, and it must be all ASCII digits. For example, "12345_abc" gives
    /// client_id=12345 on the grant-access page, while "_abc" or "ab_c" throws.
    /// </summary>
    public static string ResolveRedirectUri(string clientId, string configuredRedirectUri)
    {
        if (!string.IsNullOrWhiteSpace(configuredRedirectUri))
            return configuredRedirectUri.Trim();

        // A separator at index 0 or -1 fails "> 0", so the app id is empty and the method ends in
        // the throw.
        var appId = clientId.IndexOf('_') is var separator and > 0
            ? clientId[..separator]
            : string.Empty;

        if (appId is { Length: > 0 } && appId.All(char.IsAsciiDigit))
            return $"https://id.ctrader.com/my/settings/openapi/grantingaccess/?client_id={appId}";

        throw new InvalidOperationException(
            "CTrader:RedirectUri is not configured and could not be derived from ClientId; add it to appsettings.Secrets.json");
    }

    public static string BuildAuthorizationUrl(string clientId, string redirectUri)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentException.ThrowIfNullOrWhiteSpace(redirectUri);

        // Each value is escaped so that reserved characters cannot split the query. Only clientId
        // is trimmed here.
        return $"{GrantAccessUrl}?client_id={Uri.EscapeDataString(clientId.Trim())}&redirect_uri={Uri.EscapeDataString(redirectUri)}&scope=trading";
    }

    /// <summary>
    /// Accepts either the raw grant code or the full redirect URL (e.g. https://spotware.com/...?code=ABC123).
    /// Using the whole URL as code causes Invalid redirect URI.
    /// </summary>
    public static string ExtractAuthorizationCode(string redirectUrlOrCode)
    {
        // A null argument is treated as empty, so it raises the same "required" error.
        var value = (redirectUrlOrCode ?? string.Empty).Trim();
        if (value.Length == 0)
            throw new ArgumentException("Authorization code is required");

        // Only absolute URIs that have a query are treated as redirect URLs. Anything else falls
        // through to the bare-code checks.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Query))
        {
            var query = uri.Query.TrimStart('?');

            // Parameters are scanned left to right and the first match decides. "?error=x&code=y"
            // throws, but "?code=y&error=x" returns y. A "code=" with an empty value is skipped.
            foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // The split is limited to two pieces, so a value that itself contains '=' stays
                // whole.
                var pair = part.Split('=', 2);

                if (pair.Length == 2 && pair[0] == "code" && pair[1].Length > 0)
                    return Uri.UnescapeDataString(pair[1]);

                if (pair.Length == 2 && pair[0] == "error")
                    throw new InvalidOperationException(
                        $"OAuth authorization failed: {Uri.UnescapeDataString(pair[1])}");
            }

            throw new ArgumentException("Authorization URL has no code parameter.");
        }

        // A bare code containing whitespace or a slash is rejected. This catches pasted paths or
        // other text mixed into the code.
        if (value.Any(char.IsWhiteSpace) || value.Contains('/'))
            throw new ArgumentException("Authorization code is malformed. CTraderBotToken must be the code (or redirect URL) from a fresh browser sign-in.");

        return value;
    }

    /// <summary>
    /// One client is reused by every ExchangeCodeAsync call, instead of a new one per exchange.
    /// </summary>
    private static readonly HttpClient ExchangeHttpClient = new();

    /// <summary>Exchanges an authorization code with the configured app's client id and secret.</summary>
    public static Task<CTraderOAuthTokens> ExchangeCodeAsync(
        WELVORO.Core.Configuration.CTraderApiConfiguration configuration,
        string redirectUri,
        string code,
        CancellationToken cancellationToken = default) =>
        ExchangeAuthorizationCodeAsync(ExchangeHttpClient, configuration.ClientId, configuration.ClientSecret, redirectUri, code, cancellationToken);

    /// <summary>
    /// Exchanges an authorization code for a grant and derives access, refresh, and expiry metadata.
    /// </summary>
    public static async Task<CTraderOAuthTokens> ExchangeAuthorizationCodeAsync(
        HttpClient httpClient,
        string clientId,
        string clientSecret,
        string redirectUri,
        string code,
        CancellationToken cancellationToken = default)
    {
        // The Connect result is returned as-is, and none of the HTTP or JSON handling below runs.
        if (CTraderConnect.UsesConnectService(clientSecret))
            return await CTraderConnect.RequireAuthority().ExchangeAuthorizationCodeAsync(redirectUri, code, cancellationToken).ConfigureAwait(false);

        var url = $"{TokenUrl}?grant_type=authorization_code&code={Uri.EscapeDataString(code)}&redirect_uri={Uri.EscapeDataString(redirectUri)}&client_id={Uri.EscapeDataString(clientId)}&client_secret={Uri.EscapeDataString(clientSecret)}";

        using var result = await httpClient.GetAsync(url, cancellationToken);
        var body = await result.Content.ReadAsStringAsync(cancellationToken);

        // The body has already been read, but it is left out of the HTTP failure message.
        if (!result.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"OAuth token exchange failed with HTTP {(int)result.StatusCode}.");
        }

        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;

        // An errorCode inside a successful response still fails the exchange. The description is
        // appended only when it is not blank.
        var errorCode = GetString(root, "errorCode");
        var description = GetString(root, "description");
        if (!string.IsNullOrWhiteSpace(errorCode))
        {
            throw new InvalidOperationException(
                "cTrader OAuth returned " + errorCode + (string.IsNullOrWhiteSpace(description) ? string.Empty : ": " + description));
        }

        // The camelCase name is tried first, then the snake_case name. A non-string value counts
        // as missing.
        var accessToken = GetString(root, "accessToken") ?? GetString(root, "access_token");
        var refreshToken = GetString(root, "refreshToken") ?? GetString(root, "refresh_token");

        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(refreshToken))
        {
            throw new InvalidDataException(
                "OAuth JSON did not include access/refresh tokens.");
        }

        var expiresIn = GetInt64(root, "expiresIn");
        long expiresInSeconds;
        // expiresIn is tried first, then expires_in, then 0. For example, {"expires_in":"3600"}
        // yields 3600 through the string-parsing branch of GetInt64.
        expiresInSeconds = expiresIn ?? (GetInt64(root, "expires_in") ?? 0L);

        return new CTraderOAuthTokens(accessToken.Trim(), refreshToken.Trim(), expiresInSeconds);
    }

    private static string? GetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return null;

        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static long? GetInt64(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return null;

        // A fractional or out-of-range number fails TryGetInt64. Because its kind is Number, the
        // string branch is skipped and the result is null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
            return number;

        if (value.ValueKind == JsonValueKind.String &&
            long.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            return parsed;

        return null;
    }
}
