/*
 * Loads persisted cTrader OAuth tokens from an owner-only JSON state file, checks that file
 * strictly, and copies the tokens into the client configuration. It also decides which failures
 * mean interactive sign-in is needed. ReadCachedCredentials is the single parser, and ToTokenPair
 * and TryReadCredentialCacheTimes each return part of its result. CreateSignInRequired records a
 * requirement in CTraderSignInRegistry under registryKey and the configured refresh token, the
 * same pair ApplyStoredTokens passes to FindBlocking. ContainsSignInHint and IsRecoverableFailure
 * both match the REFRESH_TOKEN_INVALID code through HasErrorCode.
 */
using System.Globalization;
using System.Text.Json;
using WELVORO.CTrader.Configuration;
using WELVORO.Core.Security;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Api;

/// <summary>
/// High-level cTrader Open API client.
/// </summary>
public sealed partial class CTraderClient : IDisposable
{
    /// <summary>
    /// Keeps only the two tokens and drops the timestamps. It returns null only when the file is
    /// absent; a malformed file throws InvalidDataException from the parser instead.
    /// </summary>
    private static (string, string)? ToTokenPair(string path)
    {
        var cached = ReadCachedCredentials(path);
        if (!cached.HasValue)
        {
            return null;
        }

        var value = cached.GetValueOrDefault();
        return (value.access, value.refresh);
    }

    /// <summary>
    /// The path is the state directory combined with a file name built from the configuration. The
    /// method returns false only for an absent file; a corrupt file throws rather than returning
    /// false. Both outputs get defaults first because out parameters must be assigned on every
    /// path.
    /// </summary>
    public static bool TryReadCredentialCacheTimes(
        CTraderConfiguration config,
        out DateTimeOffset updatedAtUtc,
        out DateTimeOffset? expiresAtUtc)
    {
        ArgumentNullException.ThrowIfNull(config);
        updatedAtUtc = default;
        expiresAtUtc = null;

        var path = Path.Combine(
            CTraderApplicationCredentials.GetStateDirectory(),
            BuildCredentialFileName(config));
        var cached = ReadCachedCredentials(path);
        if (!cached.HasValue)
        {
            return false;
        }

        updatedAtUtc = cached.Value.updated;
        expiresAtUtc = cached.Value.expires;
        return true;
    }

    private static (string access, string refresh, DateTimeOffset updated, DateTimeOffset? expires)? ReadCachedCredentials(string path)
    {
        // The 16384 limit and description are passed to the reader; a null result means there is
        // no file, and the method returns null without parsing.
        var raw = OwnerOnlySecretFile.ReadUtf8IfExistsWithWindowsInheritedAclMigration(path, "cTrader credential state", 16384);
        if (raw is null)
        {
            return null;
        }

        // Invalid JSON text throws JsonException here. The using statement disposes the document's
        // pooled buffers once the values have been copied out as strings.
        using var document = JsonDocument.Parse(raw);

        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("cTrader credential state file must contain a JSON object.");
        }

        string? access = null;
        string? refresh = null;
        DateTimeOffset? updatedAt = null;
        DateTimeOffset? expiresAt = null;
        // JsonDocument keeps repeated property names, so each known name is checked for a
        // duplicate by hand. Any unknown name rejects the whole file rather than being ignored.
        foreach (var property in root.EnumerateObject())
        {
            if (property.NameEquals("accessToken"))
            {
                if (access is not null)
                {
                    throw new InvalidDataException("cTrader credential state file has a duplicate accessToken.");
                }

                access = GetRequiredString(property, "accessToken");
                continue;
            }

            if (property.NameEquals("refreshToken"))
            {
                if (refresh is not null)
                {
                    throw new InvalidDataException("cTrader credential state file has a duplicate refreshToken.");
                }

                refresh = GetRequiredString(property, "refreshToken");
                continue;
            }

            if (property.NameEquals("updatedAtUtc"))
            {
                if (updatedAt.HasValue)
                {
                    throw new InvalidDataException("cTrader credential state file has a duplicate updatedAtUtc.");
                }

                // The value must be in the round-trip "O" format with a zero offset. For example,
                // a value ending in +02:00 parses but is still rejected because its offset is not
                // zero.
                if (!DateTimeOffset.TryParseExact(
                        GetRequiredString(property, "updatedAtUtc"),
                        "O",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var parsedUpdatedAt)
                    || parsedUpdatedAt.Offset != TimeSpan.Zero)
                {
                    throw new InvalidDataException("cTrader credential state file has an invalid updatedAtUtc value.");
                }

                updatedAt = parsedUpdatedAt;
                continue;
            }

            if (property.NameEquals("expiresAtUtc"))
            {
                if (expiresAt.HasValue)
                {
                    throw new InvalidDataException("cTrader credential state file has a duplicate expiresAtUtc.");
                }

                if (!DateTimeOffset.TryParseExact(
                        GetRequiredString(property, "expiresAtUtc"),
                        "O",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var parsedExpiresAt)
                    || parsedExpiresAt.Offset != TimeSpan.Zero)
                {
                    throw new InvalidDataException("cTrader credential state file has an invalid expiresAtUtc value.");
                }

                expiresAt = parsedExpiresAt;
                continue;
            }

            throw new InvalidDataException($"cTrader credential state file has unsupported property '{property.Name}'.");
        }

        // The two tokens and updatedAtUtc are required, but a file without expiresAtUtc is still
        // valid.
        if (access is null || refresh is null || !updatedAt.HasValue)
        {
            throw new InvalidDataException("cTrader credential state file is missing accessToken, refreshToken or updatedAtUtc.");
        }

        // expiresAtUtc is optional; a null value means the token lifetime is unknown.
        return (access, refresh, updatedAt.Value, expiresAt);
    }

    /// <summary>Adopts persisted tokens so a later OAuth exchange or concurrent client uses the correct credentials.</summary>
    private void ApplyStoredTokens()
    {
        // With no stored credentials, a sign-in requirement already recorded for this key and
        // refresh token stops startup with an exception. Otherwise the configured tokens stay as
        // they are.
        if (!TryLoadStoredCredentials(out var diskAccessToken, out var diskRefreshToken))
        {
            var requirement = CTraderSignInRegistry.FindBlocking(registryKey, configuration.RefreshToken);
            if (requirement is not null)
            {
                throw new CTraderSignInRequiredException(requirement, null);
            }

            return;
        }

        // A non-blank stored access token always replaces the configured one. The refresh token is
        // replaced only when it differs by ordinal comparison, so the log line appears only on a
        // real change.
        if (!string.IsNullOrWhiteSpace(diskAccessToken))
        {
            configuration.AccessToken = diskAccessToken;
        }

        if (string.IsNullOrWhiteSpace(diskRefreshToken))
        {
            return;
        }

        if (string.Equals(diskRefreshToken, configuration.RefreshToken, StringComparison.Ordinal))
        {
            return;
        }

        configuration.RefreshToken = diskRefreshToken;
        logger?.LogInformation("cTrader durable refresh token replaced configured refresh token for account {AccountId}.", configuration.AccountId);
    }

    private CTraderSignInRequiredException CreateSignInRequired(
        string trigger,
        Exception? cause)
    {
        // The requirement is recorded under the refresh token configured now, before any
        // replacement, together with account and profile details and the trigger text.
        var requirement = CTraderSignInRegistry.Mark(
            registryKey,
            configuration.RefreshToken,
            ResolveCredentialCacheAccountId(configuration),
            configuration.CredentialProfileId,
            configuration.AccountId,
            configuration.IsDemo,
            trigger);
        logger?.LogError(
            "cTrader account {AccountId} requires interactive sign-in on {Env}: {Trigger}. Re-authenticate from the CTid sign-in panel before retrying.",
            configuration.AccountId,
            configuration.IsDemo ? "demo" : "live",
            trigger);
        return new CTraderSignInRequiredException(requirement, cause);
    }

    /// <summary>
    /// Returns true when the trigger equals REFRESH_TOKEN_INVALID, ignoring case, or contains
    /// "Authorization failed" anywhere. Null or blank text returns false.
    /// </summary>
    private static bool ContainsSignInHint(string? trigger)
    {
        if (string.IsNullOrWhiteSpace(trigger))
        {
            return false;
        }

        // HasErrorCode compares the whole string, so a longer message that only contains the code
        // does not match here.
        if (HasErrorCode(trigger))
        {
            return true;
        }

        return trigger.Contains("Authorization failed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Non-string, empty and whitespace-only values are all rejected with the same message. The
    /// accepted value is trimmed, so surrounding spaces never reach the token or date parsing.
    /// </summary>
    private static string GetRequiredString(JsonProperty property, string name)
    {
        var value = property.Value;
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException($"cTrader credential state file property '{name}' must be a string.");
        }

        if (string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidDataException($"cTrader credential state file property '{name}' must be a string.");
        }

        return value.GetString()!.Trim();
    }

    /// <summary>
    /// When cancellation has been requested, no exception counts as recoverable. Otherwise only a
    /// CTraderApiException whose ErrorCode is REFRESH_TOKEN_INVALID qualifies.
    /// </summary>
    private static bool IsRecoverableFailure(Exception ex, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        return ex is CTraderApiException apiEx && HasErrorCode(apiEx.ErrorCode);
    }

    /// <summary>
    /// A null code returns false because string.Equals accepts null.
    /// </summary>
    private static bool HasErrorCode(string? code) =>
        string.Equals(code, "REFRESH_TOKEN_INVALID", StringComparison.OrdinalIgnoreCase);
}
