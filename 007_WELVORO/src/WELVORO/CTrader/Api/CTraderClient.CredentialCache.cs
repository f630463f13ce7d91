/*
 * Persists cTrader state under the application state directory and resolves symbol names and IDs.
 * Credentials become indented JSON with an issue time and an optional expiry, and are passed to
 * SeedCredentialsFileAsync with a final path and a unique temporary path. File names combine the
 * account ID, a sanitized profile and a truncated SHA-256 digest. Symbol lookups reload when the
 * last refresh is missing or older than CredentialMaxAge, reading the file at the credentials path
 * or fetching through GetLightSymbolsAsync. SetSymbolCache then replaces symbolIdsByName,
 * symbolNamesById and lastSymbolRefreshUtc together.
 */
using WELVORO.Core.Security;
using WELVORO.CTrader.Api.Connect;
using WELVORO.CTrader.Configuration;
using Localization;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    private static string BuildCredentialsJson(string accessToken, string refreshToken, long expiresInSeconds)
    {
        // Both timestamps come from this single clock read, so the expiry is exactly issue time
        // plus lifetime; for example, a lifetime of 3600 gives an expiry one hour after the issue
        // stamp.
        var now = DateTime.UtcNow;
        JsonObject jsonObject = new JsonObject
        {
            [StringTable.StringEntry292()] = accessToken,
            [StringTable.StringEntry294()] = refreshToken,
            [StringTable.StringEntry296()] = now.ToString(StringTable.StringEntry311())
        };
        // A lifetime of zero or less leaves the expiry key out of the JSON entirely.
        if (expiresInSeconds > 0)
        {
            jsonObject[StringTable.StringEntry300()] = now.AddSeconds(expiresInSeconds).ToString(StringTable.StringEntry311());
        }

        return jsonObject.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    /// <summary>
    /// Writes OAuth credentials to the application's credential state.
    /// </summary>
    public static Task SeedCredentialCacheAsync(
        CTraderConfiguration config,
        string accessToken,
        string refreshToken,
        CancellationToken cancellationToken = default) =>
        SeedCredentialCacheAsync(
            config,
            accessToken,
            refreshToken,
            expiresInSeconds: 0,
            cancellationToken);

    /// <summary>
    /// A lifetime of zero or less writes no expiry, which leaves the token lifetime unknown.
    /// </summary>
    public static Task SeedCredentialCacheAsync(
        CTraderConfiguration config,
        string accessToken,
        string refreshToken,
        long expiresInSeconds,
        CancellationToken cancellationToken = default) =>
        SeedCredentialsFileAsync(
            Path.Combine(CTraderApplicationCredentials.GetStateDirectory(), BuildEndpointKey(config)),
            Path.Combine(CTraderApplicationCredentials.GetStateDirectory(), BuildEndpointKey(config)) + "." + Guid.NewGuid().ToString("N") + ".tmp",
            BuildCredentialsJson(accessToken, refreshToken, expiresInSeconds));

    /// <summary>
    /// Returns the credential cache file name for the given configuration.
    /// </summary>
    public static string GetCredentialsFileName(CTraderConfiguration config)
    {
        // The check comes first because BuildCredentialFileName dereferences the configuration
        // without checking it.
        ArgumentNullException.ThrowIfNull(config);

        return BuildCredentialFileName(config);
    }

    /// <summary>
    /// Checks whether a credential file exists in the application state directory.
    /// </summary>
    public static bool HasPersistedCredentials(
        CTraderConfiguration config)
    {
        ArgumentNullException.ThrowIfNull(config);

        string directory = CTraderApplicationCredentials.GetStateDirectory();
        var fileName = BuildCredentialFileName(config);
        var path = Path.Combine(directory, fileName);

        // Only the file's existence is checked; its content is not read or validated.
        return File.Exists(path);
    }

    /// <summary>
    /// Derives the credential file name from the cache account, the credential profile and,
    /// for cTrader Connect clients, a digest of the client ID.
    /// </summary>
    private static string BuildCredentialFileName(CTraderConfiguration config)
    {
        // This uses the cache account override, while BuildEndpointKey uses AccountId directly, so
        // the two names can carry different account numbers for the same configuration.
        var accountId = ResolveCredentialCacheAccountId(config);
        var credentialProfileId = SanitizeProfileId(config.CredentialProfileId);
        // When the sanitized profile is null, the name has no profile segment at all.
        var profileSegment = !string.IsNullOrWhiteSpace(credentialProfileId)
            ? StringTable.StringEntry312() + credentialProfileId
            : string.Empty;
        // Takes the first 16 hex characters (8 bytes) of the SHA-256 of the UTF-8 client ID,
        // lowercased. This segment is added only when UsesConnectService returns true for the
        // client secret.
        var digestSegment = CTraderConnect.UsesConnectService(config.ClientSecret)
            ? StringTable.StringEntry313() + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(config.ClientId)))[..16].ToLowerInvariant()
            : string.Empty;

        // Segment order: prefix, invariant-culture account number, optional profile, optional
        // digest, suffix.
        return string.Concat(StringTable.StringEntry137(), accountId.ToString(CultureInfo.InvariantCulture), profileSegment, digestSegment, StringTable.StringEntry314());
    }

    /// <summary>
    /// A null, zero or negative override falls back to AccountId; for example, an override of 0
    /// with AccountId 42 yields 42.
    /// </summary>
    private static long ResolveCredentialCacheAccountId(CTraderConfiguration config) =>
        config.CredentialCacheAccountId is > 0 ? config.CredentialCacheAccountId.Value : config.AccountId;

    /// <summary>
    /// Builds an environment-account-profile identity that does not expose the OAuth client identifier.
    /// </summary>
    internal static string BuildEndpointKey(CTraderConfiguration config)
    {
        var accountId = config.AccountId;
        // When no usable profile remains after sanitizing, a fixed table entry is used, so this
        // key always has a profile segment.
        var credentialProfileId = SanitizeProfileId(config.CredentialProfileId) ?? StringTable.StringEntry315();
        // Trimming and lowercasing make hosts that differ only in case or surrounding space give
        // the same digest; a blank host is serialized as JSON null.
        var host = string.IsNullOrWhiteSpace(config.Host) ? null : config.Host.Trim().ToLowerInvariant();
        using var sha256 = SHA256.Create();
        // The anonymous type fixes the property order, so equal inputs serialize to equal bytes.
        // The client ID enters the key only through this hash, truncated to 16 hex characters.
        var input = JsonSerializer.SerializeToUtf8Bytes(new
        {
            environment = host,
            port = config.Port,
            clientId = config.ClientId
        });
        var digest = Convert.ToHexString(sha256.ComputeHash(input)).ToLowerInvariant();
        return
         string.Concat(
                StringTable.StringEntry137(),
                accountId.ToString(CultureInfo.InvariantCulture),
                StringTable.StringEntry312(),
                config.IsDemo ? StringTable.StringEntry316() : StringTable.StringEntry220(),
                StringTable.StringEntry312(),
                credentialProfileId,
                StringTable.StringEntry312(),
                digest[..16],
                StringTable.StringEntry317());
    }

    private IEnumerable<string> EnumerateCacheFiles()
    {
        // Yields exactly one path, the same one GetCredentialsPath returns.
        yield return Path.Combine(CTraderApplicationCredentials.GetStateDirectory(), credentialsFileName);
    }

    private static string? SanitizeProfileId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Trims, lowercases letters and digits, keeps '-', '_' and '.', and turns every other
        // character into '_'; for example, " My Profile! " becomes "my_profile_".
        var filtered = new string(value.Trim().Select(static c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? char.ToLowerInvariant(c) : '_').ToArray());
        // Results longer than 64 characters are cut to their first 64.
        return string.IsNullOrWhiteSpace(filtered)
            ? null
            : filtered[..Math.Min(64, filtered.Length)];
    }

    /// <summary>
    /// Fetches through GetLightSymbolsAsync without touching the in-memory maps or the file. Names
    /// are trimmed and compared case-insensitively, blank names are skipped, and a later duplicate
    /// overwrites an earlier one.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, long>> LoadSymbolsAsync(CancellationToken cancellationToken = default)
    {
        var lightSymbols = await GetLightSymbolsAsync(cancellationToken);

        Dictionary<string, long> symbolsByName = new Dictionary<string, long>(lightSymbols.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var symbol in lightSymbols)
        {
            if (string.IsNullOrWhiteSpace(symbol.SymbolName))
            {
                continue;
            }

            symbolsByName[symbol.SymbolName!.Trim()] = symbol.SymbolId;
        }

        return symbolsByName;
    }

    private async Task<IReadOnlyDictionary<string, long>> LoadSymbolsFromSourceAsync(bool useCache, CancellationToken cancellationToken)
    {
        // The file is read even when useCache is false, so its contents can serve as a fallback if
        // the fetch fails.
        var hasPersisted = TryReadSymbolCache(out var persisted, out var cachedAtUtc);
        // Persisted data is used directly only when caching is requested and the file's timestamp
        // is younger than CredentialMaxAge.
        if (useCache && hasPersisted && IsCacheFresh(cachedAtUtc))
        {
            SetSymbolCache(persisted, cachedAtUtc);
            return persisted;
        }

        try {
            var symbols = await GetLightSymbolsAsync(cancellationToken);
            Dictionary<string, long> symbolsByName = new Dictionary<string, long>(symbols.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var symbol in symbols)
            {
                if (string.IsNullOrWhiteSpace(symbol.SymbolName))
                {
                    continue;
                }

                symbolsByName[symbol.SymbolName!.Trim()] = symbol.SymbolId;
            }

            // The refresh time is taken after the fetch completes, not before it.
            var refreshedAtUtc = DateTime.UtcNow;
            // The file is written before the in-memory maps are set, so a failed write leaves the
            // maps unchanged and goes to the catch filter below.
            await WriteSymbolCacheAsync(symbolsByName, refreshedAtUtc, cancellationToken);
            SetSymbolCache(symbolsByName, refreshedAtUtc);
            return symbolsByName;
        }
        catch when (persisted.Count > 0)
        {
            // The filter rethrows any failure unless the file held symbols. In that case the stale
            // persisted set is returned without updating the in-memory maps or their timestamp.
            return persisted;
        }
    }

    /// <summary>
    /// Passing useCache false forces a fetch whatever the file's age.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, long>> FetchSymbolsAsync(CancellationToken cancellationToken) => await this.LoadSymbolsFromSourceAsync(useCache: false, cancellationToken);

    private bool TryReadSymbolCache(out IReadOnlyDictionary<string, long> symbols, out DateTime refreshedAtUtc)
    {
        // The out values start as an empty dictionary and MinValue, so callers get usable values
        // on every false return.
        symbols = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        refreshedAtUtc = DateTime.MinValue;

        try
        {
            var path = GetCredentialsPath();
            if (!File.Exists(path))
            {
                return false;
            }

            var payload = JsonSerializer.Deserialize<AccountSession>(File.ReadAllText(path));
            if (payload is null)
            {
                return false;
            }

            // The file is accepted only at version 1 and only when its account ID and demo flag
            // match the current configuration.
            if (payload.Version != 1)
            {
                return false;
            }

            if (payload.AccountId != configuration.AccountId)
            {
                return false;
            }

            if (payload.IsDemo != configuration.IsDemo)
            {
                return false;
            }

            // An empty symbol set counts as no cache, which also makes the caller's fallback
            // filter rethrow.
            if (payload.Symbols.Count == 0)
            {
                return false;
            }

            // An Unspecified kind is taken as already UTC rather than converted; Local values are
            // converted to UTC.
            refreshedAtUtc = payload.RefreshedAtUtc.Kind != DateTimeKind.Unspecified
                ? payload.RefreshedAtUtc.ToUniversalTime()
                : DateTime.SpecifyKind(payload.RefreshedAtUtc, DateTimeKind.Utc);
            symbols = new Dictionary<string, long>(payload.Symbols, StringComparer.OrdinalIgnoreCase);
            logger?.LogDebug(StringTable.StringEntry318(), symbols.Count, configuration.AccountId, refreshedAtUtc);

            return true;
        }
        catch (Exception ex)
        {
            // Any read or parse failure is logged as a warning and treated as having no cache.
            logger?.LogWarning(ex, StringTable.StringEntry319(), configuration.AccountId);
            return false;
        }
    }

    private void SetSymbolCache(IReadOnlyDictionary<string, long> symbols, DateTime refreshedAtUtc)
    {
        // The reverse map skips IDs of zero or less and blank names. When two names share an ID,
        // the one enumerated last wins.
        Dictionary<long, string> reverse = new Dictionary<long, string>();
        foreach (var pair in symbols)
        {
            if (pair.Value > 0 && !string.IsNullOrWhiteSpace(pair.Key))
            {
                reverse[pair.Value] = pair.Key.Trim();
            }
        }

        // The forward map is copied into a new case-insensitive dictionary, and both references
        // are replaced rather than mutated.
        symbolIdsByName = new Dictionary<string, long>(symbols, StringComparer.OrdinalIgnoreCase);
        symbolNamesById = reverse;
        lastSymbolRefreshUtc = refreshedAtUtc.ToUniversalTime();
    }

    private static bool IsCacheFresh(DateTime? cachedAt)
    {
        if (cachedAt is null)
        {
            return false;
        }

        // The cache counts as fresh only while its age is strictly below CredentialMaxAge.
        return (DateTime.UtcNow - cachedAt.Value.ToUniversalTime()) < CredentialMaxAge;
    }

    private string GetCredentialsPath()
    {
        return Path.Combine(CTraderApplicationCredentials.GetStateDirectory(), credentialsFileName);
    }

    private string GetCredentialsFileName2()
    {
        return credentialsFileName;
    }

    private static string ResolveDefaultStatePath()
    {
        return GetDefaultStatePath();
    }

    private static string ResolveStatePath()
    {
        return GetDefaultStatePath();
    }

    private static string GetDefaultStatePath()
    {
        var stateDirectory = CTraderApplicationCredentials.GetStateDirectory();
        return Path.Combine(stateDirectory, StringTable.StringEntry320());
    }

    /// <summary>
    /// Returns the numeric symbol ID for a given symbol name.
    /// Returns null when the symbol is not found.
    /// </summary>
    public async Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default)
    {
        // Strips the prefix case-insensitively; 5 is its length, so "nyse.AAPL" becomes "AAPL".
        if (symbolName.StartsWith("NYSE.", StringComparison.OrdinalIgnoreCase))
        {
            symbolName = symbolName[5..];
        }

        // Reloads when there has been no refresh yet or the last one is stale; a fresh file is
        // used before the remote source.
        if (!lastSymbolRefreshUtc.HasValue || !IsCacheFresh(lastSymbolRefreshUtc))
        {
            _ = await LoadSymbolsFromSourceAsync( useCache: true, cancellationToken);
        }

        foreach (var cachedPath in EnumerateCacheFiles())
        {
            if (!File.Exists(cachedPath))
            {
                continue;
            }

            try
            {
                var fileContent = File.ReadAllText(cachedPath);
                var payload = JsonSerializer.Deserialize<AccountSession>(fileContent);
                if (payload?.Symbols.Count is not > 0)
                {
                    continue;
                }

                // The name must appear in the file's keys, but the returned ID comes from the
                // in-memory map, so the symbol must be present in both.
                var match = payload.Symbols.Keys.FirstOrDefault(name => string.Equals(name, symbolName, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    continue;
                }

                if (symbolIdsByName.TryGetValue(match, out var cachedId) && cachedId > 0)
                {
                    return cachedId;
                }
            }
            catch (Exception ex)
            {
                // Unreadable or malformed files are logged at debug level and skipped.
                logger?.LogDebug(ex, "[cTraderClient] Unable to read cached symbol file {File}", cachedPath);
            }
        }

        // Reached when no file yields a positive ID for the name.
        return null;
    }

    /// <summary>
    /// Resolves a cTrader symbol ID back to its symbol name from the in-memory cache.
    /// Returns null when the ID is not found in the cache.
    /// </summary>
    public async Task<string?> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default)
    {
        if (!lastSymbolRefreshUtc.HasValue || !IsCacheFresh(lastSymbolRefreshUtc))
        {
            _ = await LoadSymbolsFromSourceAsync(useCache: true, cancellationToken);
        }

        // On a miss, TryGetValue leaves name null, which is what the method returns.
        symbolNamesById.TryGetValue(symbolId, out var name);
        return name;
    }
}
