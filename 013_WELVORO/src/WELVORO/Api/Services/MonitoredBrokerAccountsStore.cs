/*
 * Keeps a roster of monitored live broker accounts, loaded lazily from a JSON file into a
 * case-insensitive dictionary keyed by normalized account key. Every lookup, removal and cache
 * load runs under the Gate lock, and GetCache is always called inside that lock. Lookups try an
 * exact key match first and then scan for a record whose identity matches under provider-specific
 * rules. RemoveMatching removes rows from the cached dictionary and persists the result. The
 * Interactive Brokers connection validator turns bad connection settings into 400 request errors.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services;

/// <summary>
/// Persisted live-monitor roster. Dictionary is the in-memory read path; every mutation rewrites the
/// roster JSON file.
/// </summary>
public sealed partial class MonitoredBrokerAccountsStore
{
    private const int SchemaVersion = 1;

    private readonly string _path;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Stays null until the first GetCache call and is then reused for the life of the store, so
    /// later changes to the file on disk are not re-read.
    /// </summary>
    private Dictionary<string, MonitoredBrokerAccountRecord>? _byAccountKey;

    /// <summary>
    /// Returns false for a key that does not normalize. An exact key hit wins; otherwise every
    /// record is scanned with MatchesAccountIdentity, so the cost grows with the roster size.
    /// </summary>
    public bool IsEnabled(string accountKey, string? accountProfileId = null)
    {
        var normalized = LiveAccountKey.Normalize(accountKey);
        if (normalized is null)
            return false;

        lock (Gate)
        {
            var byKey = GetCache();
            if (byKey.ContainsKey(normalized))
                return true;

            return byKey.Values.Any(record => MatchesAccountIdentity(
                normalized,
                accountProfileId,
                record.AccountKey,
                record.AccountProfileId));
        }
    }

    /// <summary>Persisted roster row for an account key plus optional host-owned account profile id.</summary>
    public MonitoredBrokerAccountRecord? TryGet(string accountKey, string? accountProfileId = null)
    {
        var normalized = LiveAccountKey.Normalize(accountKey);
        if (normalized is null)
            return null;

        // Same two-step lookup as IsEnabled: an exact key match first, then the first record whose
        // identity matches, in dictionary enumeration order.
        lock (Gate)
        {
            var byKey = GetCache();
            if (byKey.TryGetValue(normalized, out var direct))
                return direct;

            return byKey.Values.FirstOrDefault(record => MatchesAccountIdentity(
                normalized,
                accountProfileId,
                record.AccountKey,
                record.AccountProfileId));
        }
    }

    /// <summary>
    /// Two identities match when their keys are equal, or when provider and paper/live mode agree and the
    /// account ids or the account profile ids resolve to the same identity.
    /// </summary>
    public static bool MatchesAccountIdentity(
        string accountKeyA,
        string? profileIdA,
        string accountKeyB,
        string? profileIdB)
    {
        if (string.Equals(accountKeyA, accountKeyB, StringComparison.OrdinalIgnoreCase))
            return true;

        // Any key that fails to parse, or parses with a missing provider, mode or account part,
        // can only match by exact key equality.
        if (!LiveAccountKey.TryParse(
                accountKeyA,
                out var providerA,
                out var modeA,
                out var accountA)
            || !LiveAccountKey.TryParse(
                accountKeyB,
                out var providerB,
                out var modeB,
                out var accountB))
            return false;

        if (providerA is null || modeA is null || accountA is null
            || providerB is null || modeB is null || accountB is null)
            return false;

        var venueA = TradingVenueIds.Normalize(providerA);
        var venueB = TradingVenueIds.Normalize(providerB);

        var paperA = string.Equals(modeA, LiveBrokerAccountModes.Paper, StringComparison.OrdinalIgnoreCase);
        var paperB = string.Equals(modeB, LiveBrokerAccountModes.Paper, StringComparison.OrdinalIgnoreCase);

        if (!string.Equals(venueA, venueB, StringComparison.OrdinalIgnoreCase))
            return false;

        if (paperA != paperB)
            return false;

        // For Alpaca, two account ids that both carry the account prefix are compared directly.
        // Otherwise a prefixed side uses its profile id, and an unprefixed side uses its profile
        // id or, when that is blank, its account id. Each is passed through NormalizeIdentity with
        // its paper flag before the two are compared.
        if (TradingVenueIds.IsAlpaca(venueA))
        {
            var prefixedA = accountA.StartsWith(Resources.ProviderCatalog.AlpacaAccountPrefix(), StringComparison.OrdinalIgnoreCase);
            var prefixedB = accountB.StartsWith(Resources.ProviderCatalog.AlpacaAccountPrefix(), StringComparison.OrdinalIgnoreCase);
            if (prefixedA && prefixedB)
                return string.Equals(accountA, accountB, StringComparison.OrdinalIgnoreCase);

            var alpacaIdentityA = NormalizeIdentity(
                prefixedA ? profileIdA : string.IsNullOrWhiteSpace(profileIdA) ? accountA : profileIdA,
                paperA);
            var alpacaIdentityB = NormalizeIdentity(
                prefixedB ? profileIdB : string.IsNullOrWhiteSpace(profileIdB) ? accountB : profileIdB,
                paperB);
            return string.Equals(alpacaIdentityA, alpacaIdentityB, StringComparison.OrdinalIgnoreCase);
        }

        // After the Alpaca branch, only the scoped provider has a fallback rule. Every other venue
        // returns false here, even with equal account ids under different key spellings.
        if (!string.Equals(venueA, Resources.ProviderCatalog.ScopedProviderId(), StringComparison.OrdinalIgnoreCase))
            return false;

        var scopedA = accountA.StartsWith(Resources.ProviderCatalog.ScopedAccountPrefix(), StringComparison.OrdinalIgnoreCase);
        var scopedB = accountB.StartsWith(Resources.ProviderCatalog.ScopedAccountPrefix(), StringComparison.OrdinalIgnoreCase);
        if (scopedA && scopedB)
            return string.Equals(accountA, accountB, StringComparison.OrdinalIgnoreCase);

        // A prefixed scoped account with no profile id falls back to the paper identity in paper
        // mode and to null in live mode. For example, two live prefixed accounts that differ and
        // have no profile ids end up with null identities and do not match.
        var scopedIdentityA = scopedA
            ? string.IsNullOrWhiteSpace(profileIdA)
                ? paperA ? Resources.ProviderCatalog.PaperIdentityFallback() : null
                : profileIdA.Trim()
            : string.IsNullOrWhiteSpace(profileIdA) ? accountA.Trim() : profileIdA.Trim();
        var scopedIdentityB = scopedB
            ? string.IsNullOrWhiteSpace(profileIdB)
                ? paperB ? Resources.ProviderCatalog.PaperIdentityFallback() : null
                : profileIdB.Trim()
            : string.IsNullOrWhiteSpace(profileIdB) ? accountB.Trim() : profileIdB.Trim();

        if (string.IsNullOrWhiteSpace(scopedIdentityA) || string.IsNullOrWhiteSpace(scopedIdentityB))
            return false;

        return string.Equals(scopedIdentityA, scopedIdentityB, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Filters combine with AND, and a null filter places no limit. Calling with all three null
    /// removes every record. If nothing matches, it returns an empty array and does not persist.
    /// </summary>
    public IReadOnlyList<string> RemoveMatching(
        string? providerId = null,
        long? credentialCacheAccountId = null,
        long? accountId = null)
    {
        var normalizedProvider = string.IsNullOrWhiteSpace(providerId)
            ? null
            : TradingVenueIds.Normalize(providerId);
        lock (Gate)
        {
            var records = GetCache();
            var removed = new List<string>();
            // Keys are collected first and removed in a second loop because removing from a
            // Dictionary while enumerating it throws.
            foreach (var (key, record) in records)
            {
                if (normalizedProvider is not null
                    && !string.Equals(record.BrokerId, normalizedProvider, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (credentialCacheAccountId is not null
                    && record.CredentialCacheAccountId != credentialCacheAccountId)
                    continue;
                // The record's account id must parse as a long to compare. A non-numeric id, such
                // as one carrying a letter prefix, never matches when accountId is supplied.
                if (accountId is not null
                    && (!long.TryParse(record.AccountId, out var recordAccountId) || recordAccountId != accountId))
                    continue;
                removed.Add(key);
            }
            if (removed.Count == 0)
                return Array.Empty<string>();
            foreach (var key in removed)
                records.Remove(key);
            Persist(records);
            return removed;
        }
    }

    /// <summary>
    /// A null connection is accepted as-is. A connection attached to any provider other than
    /// Interactive Brokers is rejected with a 400 before any field is checked.
    /// </summary>
    private static void ValidateInteractiveBrokersConnection(string providerId, MonitoredIBConnection? connection)
    {
        if (connection is null)
            return;

        if (!TradingVenueIds.IsInteractiveBrokers(providerId))
            throw new LiveFleetRequestException(
                400,
                Resources.ProviderCatalog.InvalidConnectionErrorCode(),
                Resources.ProviderCatalog.ConnectionNotSupportedMessage());

        try
        {
            if (InteractiveBrokersConnectionTypes.IsTws(connection.ConnectionType))
            {
                // Missing port and client id are passed as 0 and a missing timeout as 15 seconds,
                // so ValidateSocket decides whether those defaults are acceptable.
                InteractiveBrokersConnectionTypes.ValidateSocket(
                    connection.TwsHost,
                    connection.TwsPort.GetValueOrDefault(),
                    connection.TwsClientId.GetValueOrDefault(),
                    connection.TwsConnectTimeoutSeconds.GetValueOrDefault(15));
            }

            if (string.IsNullOrWhiteSpace(connection.BaseUrl))
                return;

            // Only an absolute URI with no user info, query string or fragment gets past this
            // check. For example, a base URL ending in a query string such as ?a=1 fails here.
            if (!Uri.TryCreate(connection.BaseUrl, UriKind.Absolute, out var baseUri)
                || baseUri.UserInfo.Length != 0
                || baseUri.Query.Length != 0
                || baseUri.Fragment.Length != 0)
                throw new InvalidOperationException(Resources.ProviderCatalog.InvalidBaseUrlMessage());

            // The resolved URL is discarded. The call is made only so that the configuration's own
            // checks can throw InvalidOperationException, which is mapped to a 400 below.
            new InteractiveBrokersApiConfiguration
            {
                BaseUrl = connection.BaseUrl,
                AllowInsecureTls = connection.AllowInsecureTls
            }.ResolveBaseUrl(null);
        }
        catch (InvalidOperationException ex)
        {
            // Keeps the inner message and replaces the exception type, so callers see one 400
            // error shape for both socket and URL failures.
            throw new LiveFleetRequestException(400, Resources.ProviderCatalog.InvalidConnectionErrorCode(), ex.Message);
        }
    }

    private Dictionary<string, MonitoredBrokerAccountRecord> GetCache()
    {
        if (_byAccountKey is not null)
            return _byAccountKey;

        var result = new Dictionary<string, MonitoredBrokerAccountRecord>(StringComparer.OrdinalIgnoreCase);
        // A missing file, or one that cannot be read or parsed as JSON, yields an empty roster.
        // That empty result is cached, so the file is not retried on later calls.
        if (File.Exists(_path))
        {
            try
            {
                var doc = JsonSerializer.Deserialize<StoreDocument>(
                    File.ReadAllText(_path),
                    RosterJson);
                var accounts = doc?.Accounts;
                if (accounts is not null)
                    foreach (var a in accounts)
                    {
                        // Rows with blank or unparseable keys are skipped, as are rows for the
                        // excluded provider. Rows that remain are re-keyed through Build, so
                        // stored keys are canonical, and two rows that normalize to the same key
                        // collapse into one, with the later row winning.
                        if (string.IsNullOrWhiteSpace(a.AccountKey))
                            continue;
                        if (!LiveAccountKey.TryParse(a.AccountKey, out var parsedProviderId,
                                out var accountMode,
                                out var accountId))
                            continue;
                        var providerId = TradingVenueIds.Normalize(parsedProviderId);
                        if (string.Equals(providerId, Resources.ProviderCatalog.ExcludedProviderId(), StringComparison.OrdinalIgnoreCase))
                            continue;
                        var key = LiveAccountKey.Build(providerId,
                            accountMode == LiveBrokerAccountModes.Paper,
                            accountId);
                        // Values are cleaned on load: a blank profile id becomes null and other
                        // profile ids are trimmed. A credential cache id of zero or less becomes
                        // null, and a default EnabledAtUtc is replaced by the current UTC time.
                        result[key] = new MonitoredBrokerAccountRecord(
                            AccountKey: key,
                            BrokerId: providerId,
                            AccountMode: accountMode,
                            AccountId: accountId,
                            AccountProfileId: string.IsNullOrWhiteSpace(a.AccountProfileId) ? null : a.AccountProfileId.Trim(),
                            CredentialCacheAccountId: a.CredentialCacheAccountId is > 0 ? a.CredentialCacheAccountId : null,
                            EnabledAtUtc: a.EnabledAtUtc == default ? DateTime.UtcNow : a.EnabledAtUtc,
                            InteractiveBrokersConnection: a.InteractiveBrokersConnection);
                    }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }

        _byAccountKey = result;
        return _byAccountKey;
    }

    /// <summary>
    /// One roster row after load-time normalization. AccountKey matches the dictionary key it is
    /// stored under.
    /// </summary>
    public sealed record MonitoredBrokerAccountRecord(
        string AccountKey,
        string BrokerId,
        string AccountMode,
        string AccountId,
        string? AccountProfileId,
        long? CredentialCacheAccountId,
        DateTime EnabledAtUtc,
        MonitoredIBConnection? InteractiveBrokersConnection);
}
