/*
 * Keeps a per-profile inventory of broker API key pairs in one owner-only JSON file and resolves
 * which pair, endpoints and transport origins apply to a provider and profile. Reads go through
 * Load, which validates every entry, and ResolveEffective, which picks an external override first,
 * then a stored entry, then configuration values. Writes go through the private UpdateAsync, which
 * takes an in-process keyed lock and then a cross-process file lock, reloads, checks the expected
 * revision, writes the whole document atomically and re-reads it to confirm. Status and listing
 * calls return only non-secret metadata built from the same resolution path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Configuration;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Policy;

namespace WELVORO.Core.Security;

public sealed class BrokerCredentialService : IBrokerCredentialService
{
    /// <summary>
    /// Static, so every instance in the process shares it; keyed by the store path ignoring case,
    /// so two services on the same file still serialize their writes.
    /// </summary>
    private static readonly KeyedAsyncLock Locks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Size cap used both when reading the file and before writing it, so anything this class
    /// writes can be read back.
    /// </summary>
    private const int MaxBytes = 256 * 1024;
    private readonly WelvoroConfiguration _configuration;
    /// <summary>
    /// Consulted on every resolution; a non-null result for a provider and profile takes precedence
    /// over stored and configured values.
    /// </summary>
    private readonly Func<string, string, BrokerCredentialExternalOverride>? _externalOverrides;
    private readonly string _directory;
    private readonly string _path;

    public BrokerCredentialService(WelvoroConfiguration configuration,
        Func<string, string, BrokerCredentialExternalOverride>? externalOverrides = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _configuration = configuration;
        _externalOverrides = externalOverrides;
        // The data folder is made absolute once here; the store and lock paths are fixed for the
        // life of the instance.
        _directory = Path.Combine(Path.GetFullPath(configuration.DataFolder), Security.BrokerCredentialStore.CredentialDirectory);
        _path = Path.Combine(_directory, Security.BrokerCredentialStore.FileName);
    }

    public static (string Provider, string Profile) ValidateIdentity(string? provider, string? profile)
    {
        // Identities are trimmed and lowercased so stored entries, lookups and lock keys compare
        // with ordinal equality.
        provider = provider?.Trim().ToLowerInvariant() ?? string.Empty;
        // The crypto venue shares the plain Alpaca credential slots.
        if (provider == BrokerCredentialProviders.AlpacaCrypto)
            provider = BrokerCredentialProviders.Alpaca;
        profile = profile?.Trim().ToLowerInvariant() ?? string.Empty;
        // Custom slots need a prefix plus a suffix: "demo-" needs at least 13 characters in all
        // and "paper-" at least 12, up to 96, using only ASCII letters, digits, '-', '_' and '.'.
        // For example "paper-acct01" (12) passes and "demo-abc" (8) fails.
        bool custom = (profile.StartsWith("demo-", StringComparison.Ordinal) && profile.Length > 12
                || profile.StartsWith("paper-", StringComparison.Ordinal) && profile.Length > 11)
            && profile.Length <= 96
            && profile.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.');
        // Each provider accepts its three built-in profiles or any custom slot; any other provider
        // is invalid.
        bool valid = provider == BrokerCredentialProviders.Binance
            ? profile == BrokerCredentialProfiles.Live || profile == BrokerCredentialProfiles.Testnet
              || profile == BrokerCredentialProfiles.Demo || custom
            : provider == BrokerCredentialProviders.Alpaca
              && (profile == BrokerCredentialProfiles.AlpacaDefault || profile == BrokerCredentialProfiles.Paper
                  || profile == BrokerCredentialProfiles.AlpacaLive || custom);
        if (!valid) throw new ArgumentException("The credential profile is invalid.");
        return (provider, profile);
    }

    public BrokerCredentialPair? ResolvePair(
        string? provider,
        string? profile,
        string? endpoint = null,
        bool? isDemo = null,
        IReadOnlyList<string>? transportOrigins = null)
    {
        var identity = ValidateIdentity(provider, profile);
        provider = identity.Provider;
        profile = identity.Profile;
        // Matching is checked against the effective credential, so an external override or
        // configuration fallback is bound to the default endpoints rather than stored ones.
        var effective = ResolveEffective(Load(), provider, profile);
        // A mismatch in endpoint or classification yields null instead of an exception.
        if (!EndpointMatches(effective.Endpoints, effective.IsDemo, endpoint, isDemo))
            return null;
        // Requested origins (at most 16) must all already be in the effective set; any unknown
        // origin throws rather than returning null.
        if (transportOrigins != null
            && NormalizeTransportOrigins(transportOrigins, 16).Any(origin =>
                !effective.TransportOrigins.Contains(origin, StringComparer.Ordinal)))
            throw new ArgumentException("The requested transport origins are not bound to the stored credentials.");

        return Pair(effective.ApiKey, effective.ApiSecret);
    }

    // Non-secret status only: never expose ApiKey/ApiSecret or a sensitive file path.
    public BrokerCredentialStatus GetStatus(string? provider, string? profile)
    {
        var identity = ValidateIdentity(provider, profile);
        provider = identity.Provider;
        profile = identity.Profile;
        var document = Load();
        return Status(document, provider, profile);
    }

    // Returns a deterministic, non-secret inventory of built-in and custom profile slots.
    public IReadOnlyList<BrokerCredentialStatus> ListProfiles(string? provider)
    {
        // The crypto alias is not mapped here, so only the two plain provider names are accepted.
        string normalized = provider?.Trim().ToLowerInvariant() ?? string.Empty;
        string[] built = normalized == BrokerCredentialProviders.Alpaca
            ? new[] { BrokerCredentialProfiles.AlpacaDefault, BrokerCredentialProfiles.Paper, BrokerCredentialProfiles.AlpacaLive }
            : normalized == BrokerCredentialProviders.Binance
                ? new[] { BrokerCredentialProfiles.Live, BrokerCredentialProfiles.Testnet, BrokerCredentialProfiles.Demo }
                : throw new ArgumentException("The credential provider is unsupported.");
        var document = Load();
        // Built-in slots come first, then stored slots in file order; Distinct keeps the first
        // occurrence, so a stored built-in does not appear twice.
        return built
            .Concat(document.Entries.Where(entry => entry.Provider == normalized)
                .Select(entry => entry.Profile))
            .Distinct(StringComparer.Ordinal)
            .Select(profile => Status(document, normalized, profile))
            .ToArray();
    }

    /// <summary>
    /// Caller-facing update: a revision is always required, so 0 means "no stored entry yet" and
    /// any other value must match the stored entry.
    /// </summary>
    public Task<BrokerCredentialWriteReceipt> UpdateAsync(
        string? provider,
        string? profile,
        string apiKey,
        string apiSecret,
        long expectedRevision,
        CancellationToken cancellationToken = default,
        string? endpoint = null,
        bool? isDemo = null,
        IReadOnlyList<string>? transportOrigins = null)
        => UpdateAsync(provider, profile, apiKey, apiSecret, expectedRevision, false,
            null, cancellationToken, endpoint, isDemo, transportOrigins);

    /// <summary>
    /// Passes no values and keeps the existing transport origins; the written entry is marked
    /// disabled with both values null.
    /// </summary>
    public Task<BrokerCredentialWriteReceipt> DisableAsync(
        string? provider,
        string? profile,
        long expectedRevision,
        CancellationToken cancellationToken = default)
        => UpdateAsync(provider, profile, null, null, expectedRevision, true,
            null, cancellationToken, null, null, null);

    public Task<BrokerCredentialWriteReceipt> MigrateIfAbsentAsync(
        string? provider,
        string? profile,
        BrokerCredentialPair pair,
        string source,
        CancellationToken cancellationToken = default,
        string? endpoint = null,
        bool? isDemo = null,
        IReadOnlyList<string>? transportOrigins = null)
    {
        ArgumentNullException.ThrowIfNull(pair);
        // Only the three listed migration sources are accepted.
        if (source != BrokerCredentialSources.BinanceConfiguration
            && source != BrokerCredentialSources.Configuration
            && source != BrokerCredentialSources.PowerShellBootstrap)
            throw new ArgumentException(
                "The credential migration source is unsupported.");
        // Configuration migrations must stay on default bindings, since a later configuration
        // value is matched by profile alone.
        if (source == BrokerCredentialSources.Configuration
            && (endpoint != null || isDemo.HasValue || transportOrigins != null))
            throw new ArgumentException(
                "A configuration migration cannot bind endpoints, a classification, or transport origins.");

        // A null expected revision skips the revision check; the migration branch in UpdateAsync
        // decides whether anything is written.
        return UpdateAsync(
            provider,
            profile,
            pair.ApiKey,
            pair.ApiSecret,
            null,
            false,
            source,
            cancellationToken,
            endpoint,
            isDemo,
            transportOrigins);
    }

    /// <summary>
    /// Single write path for update, disable and migration. Order matters: both locks are held
    /// before Load, so the read, the revision check and the write form one step against other
    /// threads and processes.
    /// </summary>
    private async Task<BrokerCredentialWriteReceipt> UpdateAsync(
        string? provider, string? profile, string? apiKey, string? apiSecret,
        long? expectedRevision, bool disable, string? source,
        CancellationToken cancellationToken, string? endpoint,
        bool? isDemo, IReadOnlyList<string>? transportOrigins)
    {
        (provider, profile) = ValidateIdentity(provider, profile);
        using IDisposable gate = await Locks.AcquireAsync(_path, cancellationToken).ConfigureAwait(false);
        // The directory is checked against links and created owner-only before the lock file is
        // placed inside it.
        EnsureDirectory();
        string lockPath = Path.Combine(_directory, Security.BrokerCredentialStore.LockName);
        ValidateDirectory(lockPath);
        // The lock path is prepared with the same owner-only helper used for the store directory
        // before the cross-process lock is acquired on it.
        SensitivePathPermissions.CreateDirectoryOwnerOnly(lockPath);
        using CrossProcessFileLock process = await CrossProcessFileLock.AcquireAsync(lockPath,
            Security.BrokerCredentialStore.LockDescription, cancellationToken).ConfigureAwait(false);
        var latest = Load();
        var current = latest.Entries.SingleOrDefault(entry =>
            entry.Provider == provider && entry.Profile == profile);
        // A missing slot counts as revision 0, which is why callers creating a slot pass 0.
        long currentRevision = current?.Revision ?? 0L;
        var effective = ResolveEffective(latest, provider, profile);
        var currentExternal = _externalOverrides?.Invoke(provider, profile);
        if (expectedRevision is { } expected)
        {
            // Example: stored revision 3 and expected 3 proceeds and writes revision 4; expected 2
            // throws a conflict carrying 3.
            if (expected < 0) throw new ArgumentException(
                "The expected credential revision cannot be negative.");
            if (expected != currentRevision)
                throw Conflict(currentRevision,
                    disable
                        ? "Credentials were created, updated, or already deleted by another process. Refresh broker status before retrying delete."
                        : "Credentials were changed by another process. Refresh broker status before retrying update.");
        }

        // Migrations must supply both values; plain updates fall back per field, so a blank key
        // with a new secret keeps the effective key and replaces only the secret.
        BrokerCredentialPair? submitted = disable ? null
            : source != null ? AliasedPair(apiKey, apiSecret)
            : AliasedPair(Trim(apiKey) ?? effective.ApiKey, Trim(apiSecret) ?? effective.ApiSecret);
        var binding = ResolveEndpointBinding(provider, profile, endpoint, isDemo, current);
        // An existing entry's origins take priority, even when that entry is disabled.
        var inheritedOrigins = current?.TransportOrigins ?? effective.TransportOrigins;
        // Merging can throw when the origin set changes but the raw key and secret were not both
        // supplied.
        List<string> origins = disable
            ? inheritedOrigins
            : MergeTransportOrigins(provider, profile, binding.Endpoints, transportOrigins,
                inheritedOrigins, apiKey, apiSecret);

        // Migration only fills a slot: an active override or an identical stored pair with the
        // same origins returns a no-op receipt without bumping the revision.
        if (source != null)
        {
            if (currentExternal != null)
                return new BrokerCredentialWriteReceipt(
                    Status(latest, provider, profile), true, false, false);
            if (current != null)
            {
                // A different stored pair, including a disabled entry whose pair is null, makes
                // the migration a conflict instead of an overwrite.
                if (Pair(current.ApiKey, current.ApiSecret) != submitted)
                    throw Conflict(currentRevision,
                        "Credentials were changed by another process. Refresh broker status before retrying.");
                if (origins.SequenceEqual(current.TransportOrigins ?? effective.TransportOrigins))
                    return new BrokerCredentialWriteReceipt(
                        Status(latest, provider, profile), true, false, false);
            }
        }
        else if (!disable && current is { Disabled: false } && currentExternal == null
            && Pair(current.ApiKey, current.ApiSecret) == submitted
            && !binding.Endpoints.Any(value =>
                !EndpointMatches(current.Endpoints, current.IsDemo, value, binding.IsDemo))
            && origins.SequenceEqual(current.TransportOrigins ?? TransportOriginLayers(provider, profile))
            && current.IsDemo == binding.IsDemo)
        {
            return new BrokerCredentialWriteReceipt(
                Status(latest, provider, profile), true, false, false);
        }
        else if (currentExternal != null
            && Pair(currentExternal.ApiKey, currentExternal.ApiSecret) != submitted)
        {
            throw Conflict(currentRevision,
                "An external credential override is active for this profile. Remove it before changing stored credentials.");
        }

        var nextEntry = new BrokerCredentialEntry
        {
            Provider = provider,
            Profile = profile,
            Revision = checked(currentRevision + 1),
            UpdatedAtUtc = DateTime.UtcNow,
            Disabled = disable,
            ApiKey = submitted?.ApiKey,
            ApiSecret = submitted?.ApiSecret,
            Endpoints = binding.Endpoints,
            IsDemo = binding.IsDemo,
            MigrationSource = source,
            TransportOrigins = origins
        };
        // Removing then appending moves the slot to the end of the list, which changes the order
        // ListProfiles reports for custom slots.
        latest.Entries.RemoveAll(entry => entry.Provider == provider && entry.Profile == profile);
        latest.Entries.Add(nextEntry);
        // Last cancellation point; once the file write starts, the operation is not cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        string payload = JsonSerializer.Serialize(latest, MigratedBrokerCredentialJsonContext.Default.BrokerCredentialDocument);
        if (Encoding.UTF8.GetByteCount(payload) > MaxBytes)
            throw new IOException("The broker credential inventory exceeds the supported size.");
        // The whole document is rewritten at once, never a single entry.
        OwnerOnlyAtomicFile.WriteAllText(_path, payload);

        // The file is re-read and compared field by field; any difference is reported as a
        // concurrent change, not as success.
        var reloaded = Load();
        var stored = reloaded.Entries.Single(entry => entry.Provider == provider && entry.Profile == profile);
        if (stored.Revision != nextEntry.Revision
            || stored.Disabled != nextEntry.Disabled
            || stored.ApiKey != nextEntry.ApiKey
            || stored.ApiSecret != nextEntry.ApiSecret
            || stored.IsDemo != nextEntry.IsDemo
            || !stored.Endpoints.SequenceEqual(nextEntry.Endpoints)
            || stored.TransportOrigins == null
            || !stored.TransportOrigins.SequenceEqual(nextEntry.TransportOrigins))
            throw Conflict(currentRevision,
                "Credentials were changed by another process while saving. Refresh broker status before retrying.");

        // The third flag is true only when the slot had no entry before, and the fourth only for
        // migrations.
        return new BrokerCredentialWriteReceipt(
            Status(reloaded, provider, profile), true, current == null, source != null);
    }

    private BrokerCredentialStatus Status(BrokerCredentialDocument document, string provider, string profile)
    {
        // Only an exact-slot entry counts as stored; a legacy Alpaca default entry used as a
        // fallback still reports revision 0 and not stored.
        var entry = document.Entries.SingleOrDefault(value =>
            value.Provider == provider && value.Profile == profile);
        var effective = ResolveEffective(document, provider, profile);
        var status = new BrokerCredentialStatus
        {
            Provider = provider, Profile = profile,
            Configured = Pair(effective.ApiKey, effective.ApiSecret) != null,
            HasApiKey = !string.IsNullOrWhiteSpace(effective.ApiKey),
            HasApiSecret = !string.IsNullOrWhiteSpace(effective.ApiSecret),
            Stored = entry != null && !entry.Disabled,
            Source = effective.Source,
            Disabled = effective.Source == BrokerCredentialSources.VaultDisabled,
            Revision = entry?.Revision ?? 0,
            UpdatedAtUtc = entry?.UpdatedAtUtc,
            Endpoint = effective.Endpoints.Count == 1 ? effective.Endpoints[0] : null,
            IsDemo = effective.IsDemo,
            TransportOrigins = effective.TransportOrigins,
            ExternalOverride = effective.Source == BrokerCredentialSources.EnvironmentOverride
                || effective.Source == BrokerCredentialSources.OfficialBinding
        };
        return status;
    }

    /// <summary>
    /// Precedence is external override, then stored entry, then configuration. A disabled stored
    /// entry still wins and yields no values, so it hides configured keys.
    /// </summary>
    private EffectiveCredential ResolveEffective(BrokerCredentialDocument document, string provider, string profile)
    {
        var defaults = ResolveEndpointBinding(provider, profile, null, null, null);
        var origins = TransportOriginLayers(provider, profile);
        var external = _externalOverrides?.Invoke(provider, profile);
        if (external != null)
            return new EffectiveCredential(external.ApiKey, external.ApiSecret, external.Source,
                defaults.Endpoints, defaults.IsDemo, origins);

        var entry = document.Entries.SingleOrDefault(value =>
            value.Provider == provider && value.Profile == profile);
        // Alpaca live and paper slots without their own entry can reuse the default slot's entry
        // when its classification fits: IsDemo true serves paper, false serves live, and null
        // serves live only.
        if (entry == null && provider == BrokerCredentialProviders.Alpaca
            && (profile == BrokerCredentialProfiles.AlpacaLive || profile == BrokerCredentialProfiles.Paper))
        {
            var legacy = document.Entries.SingleOrDefault(value =>
                value.Provider == provider && value.Profile == BrokerCredentialProfiles.AlpacaDefault);
            bool isPaper = profile == BrokerCredentialProfiles.Paper;
            if (legacy != null && (legacy.IsDemo.HasValue ? legacy.IsDemo == isPaper : !isPaper))
                entry = legacy;
        }

        if (entry != null)
            return new EffectiveCredential(entry.ApiKey, entry.ApiSecret,
                entry.Disabled ? BrokerCredentialSources.VaultDisabled : BrokerCredentialSources.Vault,
                entry.Endpoints, entry.IsDemo, entry.TransportOrigins ?? origins);

        // Source is None only when both configured values are blank; one blank value still reports
        // Configuration.
        var configured = ConfigurationValues(provider, profile);
        return new EffectiveCredential(configured.ApiKey, configured.ApiSecret,
            string.IsNullOrWhiteSpace(configured.ApiKey) && string.IsNullOrWhiteSpace(configured.ApiSecret)
                ? BrokerCredentialSources.None
                : BrokerCredentialSources.Configuration,
            defaults.Endpoints, defaults.IsDemo, origins);
    }

    /// <summary>
    /// Reads configuration only, ignoring stored entries and external overrides.
    /// </summary>
    public BrokerCredentialPair? ConfigurationPair(string? provider, string? profile)
    {
        var identity = ValidateIdentity(provider, profile);
        provider = identity.Provider;
        profile = identity.Profile;
        var configured = ConfigurationValues(provider, profile);
        return Pair(configured.ApiKey, configured.ApiSecret);
    }

    private (string? ApiKey, string? ApiSecret) ConfigurationValues(string provider, string profile)
    {
        // Every Alpaca profile without a '.' gets the same configured pair; profiles containing
        // '.' get none.
        if (provider == BrokerCredentialProviders.Alpaca)
            return profile.Contains('.')
                ? (null, null)
                : (_configuration.Alpaca?.ApiKey, _configuration.Alpaca?.ApiSecret);

        var binance = _configuration.Binance;
        if (binance == null) return (null, null);
        // Configured Binance keys belong only to the profile derived from the configured base URL.
        return BinanceApiConfiguration.ProfileFromBaseUrl(binance.ResolveBaseUrl()) == profile
            ? (binance.ApiKey, binance.ApiSecret)
            : (null, null);
    }

    private EndpointBinding ResolveEndpointBinding(string provider, string profile, string? endpoint,
        bool? isDemo, BrokerCredentialEntry? current)
    {
        // Binance slots are demo only for the demo profile; Alpaca paper is demo, the default slot
        // is unclassified (null), and other slots are demo when they carry the paper slot prefix.
        bool? profileDemo = provider == BrokerCredentialProviders.Binance
            ? profile == BrokerCredentialProfiles.Demo
            : profile == BrokerCredentialProfiles.Paper ? true
            : profile == BrokerCredentialProfiles.AlpacaDefault ? (bool?)null
            : profile.StartsWith(BrokerCredentialProfiles.PaperSlotPrefix, StringComparison.Ordinal);

        if (provider == BrokerCredentialProviders.Binance)
        {
            if (endpoint == null)
            {
                // Without a requested endpoint an existing Binance entry keeps its binding;
                // otherwise the profile's default base URL is used. A requested classification is
                // not checked on this path.
                if (current != null)
                    return new EndpointBinding(current.Endpoints, current.IsDemo);
                var binance = new BinanceApiConfiguration
                {
                    Profile = profile,
                    IsDemo = profile == BrokerCredentialProfiles.Demo
                };
                return new EndpointBinding([NormalizeEndpoint(binance.ResolveBaseUrl())], profileDemo);
            }

            string normalized = NormalizeEndpoint(endpoint);
            // A requested Binance endpoint must map back to the same profile, so a testnet URL
            // cannot be bound to the live slot.
            if (BinanceApiConfiguration.ProfileFromBaseUrl(normalized) != profile)
                throw new ArgumentException("The endpoint does not belong to the selected credential profile.");
            if (isDemo.HasValue && isDemo != profileDemo)
                throw new ArgumentException("The requested classification conflicts with the credential profile.");
            return new EndpointBinding([normalized], profileDemo);
        }

        var alpaca = _configuration.Alpaca ?? new AlpacaApiConfiguration();
        if (isDemo.HasValue && profileDemo.HasValue && isDemo != profileDemo)
            throw new ArgumentException("The requested classification conflicts with the credential profile.");
        if (endpoint != null)
        {
            // Alpaca endpoints need an explicit classification because the allowed URL depends on
            // it, and it must equal that classification's trading URL.
            if (!isDemo.HasValue)
                throw new ArgumentException("An Alpaca endpoint requires an explicit paper or live classification.");
            string trading = NormalizeEndpoint(alpaca.ResolveTradingBaseUrl(isDemo.Value));
            if (NormalizeEndpoint(endpoint) != trading)
                throw new ArgumentException("The requested endpoint conflicts with the trading endpoint of this classification.");
            return new EndpointBinding([trading], isDemo);
        }

        // An existing entry keeps its binding unless the caller asks for a different
        // classification.
        if (current != null && (!isDemo.HasValue || isDemo == current.IsDemo))
            return new EndpointBinding(current.Endpoints, current.IsDemo);

        // With no classification from profile or caller, both trading URLs are bound (one if they
        // normalize to the same value) and IsDemo stays null.
        bool? effectiveDemo = profileDemo ?? isDemo;
        string[] urls = effectiveDemo.HasValue
            ? new[] { alpaca.ResolveTradingBaseUrl(effectiveDemo.Value) }
            : new[] { alpaca.ResolveTradingBaseUrl(true), alpaca.ResolveTradingBaseUrl(false) };
        return new EndpointBinding(
            urls.Select(NormalizeEndpoint).Distinct(StringComparer.Ordinal).ToList(), effectiveDemo);
    }

    private BrokerCredentialDocument Load()
    {
        ValidateDirectory(_directory);
        // A missing file gives an empty version-1 document, so reads before the first write see no
        // entries.
        string? content = OwnerOnlySecretFile.ReadUtf8IfExists(_path, "broker credential inventory", MaxBytes);
        if (content == null)
            return new BrokerCredentialDocument { Version = 1 };

        BrokerCredentialDocument document;
        try
        {
            // The text is parsed twice: first as a raw tree to reject duplicate keys, which
            // deserialization would otherwise let overwrite each other, then into the typed
            // document.
            using (var parsed = JsonDocument.Parse(content))
            {
                EnsureJsonNative(parsed.RootElement);
                document = JsonSerializer.Deserialize(content,
                    MigratedBrokerCredentialJsonContext.Default.BrokerCredentialDocument) ?? throw new InvalidDataException(
                    "The broker credential inventory is malformed.");
            }
        }
        catch (JsonException) { throw new InvalidDataException(
            "The broker credential inventory is not valid JSON."); }

        if (document.Version != 1 || document.Entries == null)
            throw new InvalidDataException("The broker credential inventory version is unsupported.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in document.Entries)
        {
            if (entry == null) throw new InvalidDataException("A broker credential entry has invalid metadata.");
            var identity = ValidateIdentity(entry.Provider, entry.Profile);
            // Entries must already be in canonical form; an uppercase or aliased identity is
            // rejected rather than normalized.
            if (identity.Provider != entry.Provider
                || identity.Profile != entry.Profile)
                throw new InvalidDataException(
                    "A broker credential entry has invalid metadata.");
            if (entry.Revision <= 0
                || entry.UpdatedAtUtc.Kind != DateTimeKind.Utc)
                throw new InvalidDataException(
                    "A broker credential entry has invalid metadata.");
            // The NUL separator keeps provider and profile from running together in the uniqueness
            // key.
            if (!seen.Add(entry.Provider + "\0" + entry.Profile))
                throw new InvalidDataException("A broker credential entry has invalid metadata.");
            if (entry.Endpoints == null || entry.Endpoints.Count == 0)
                throw new InvalidDataException(
                    "A broker credential entry has invalid metadata.");
            // Disabled entries must carry no values and enabled entries must carry both, matching
            // what UpdateAsync writes.
            bool invalidValues = entry.Disabled
                ? entry.ApiKey != null || entry.ApiSecret != null
                : Pair(entry.ApiKey, entry.ApiSecret) == null;
            if (invalidValues)
                throw new InvalidDataException(
                    "A broker credential entry has invalid metadata.");
            // Each stored endpoint is run through NormalizeEndpoint only so that an unusable URL
            // throws; the result is discarded.
            foreach (string endpointLayer in entry.Endpoints)
                NormalizeEndpoint(endpointLayer);
            if (entry.TransportOrigins != null)
            {
                // Stored origins must already be deduplicated, sorted and normalized (at most 64),
                // so later SequenceEqual comparisons with merged lists hold.
                if (!NormalizeTransportOrigins(entry.TransportOrigins, 64)
                    .SequenceEqual(entry.TransportOrigins))
                    throw new InvalidDataException(
                        "The broker credential transport origins are invalid.");
            }
            if (!entry.Disabled)
            {
                try { AliasedPair(entry.ApiKey, entry.ApiSecret); }
                catch (ArgumentException) { throw new InvalidDataException(
                    "A broker credential entry contains invalid values."); }
            }
        }
        return document;
    }

    private void EnsureDirectory()
    {
        ValidateDirectory(_directory);
        SensitivePathPermissions.CreateDirectoryOwnerOnly(_directory);
    }

    private static void ValidateDirectory(string directory)
    {
        // A directory that is a symbolic link or reparse point is refused; a directory that does
        // not exist yet passes.
        var info = new DirectoryInfo(directory);
        if (info.LinkTarget != null
            || (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            throw new InvalidOperationException(
                "The profile-private broker credential directory is unavailable or unsafe.");
    }

    /// <summary>
    /// Walks the whole tree and rejects repeated property names at any depth, compared
    /// case-sensitively.
    /// </summary>
    private static void EnsureJsonNative(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("The profile document contains a duplicate key.");
                EnsureJsonNative(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) EnsureJsonNative(item);
    }

    private static bool EndpointMatches(IReadOnlyList<string> bound,
        bool? configuredDemo, string? requested, bool? requestedDemo)
    {
        // A requested classification must equal the bound one; an unclassified binding (null)
        // fails any explicit request.
        if (requestedDemo != null && requestedDemo != configuredDemo) return false;
        // No requested endpoint means any bound endpoint is acceptable.
        return requested == null || bound.Contains(NormalizeEndpoint(requested), StringComparer.Ordinal);
    }

    private static string NormalizeEndpoint(string value)
    {
        // Only absolute https URLs, or http on loopback, with no user info, query or fragment; a
        // trailing slash is dropped so "x/" and "x" compare equal.
        if (Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment))
            return uri.AbsoluteUri.TrimEnd('/');
        throw new ArgumentException("The broker endpoint is invalid.");
    }

    private List<string> MergeTransportOrigins(string provider, string profile, IReadOnlyList<string> endpoints,
        IReadOnlyList<string>? requested, IReadOnlyList<string> current, string? apiKey, string? apiSecret)
    {
        // A new request replaces the inherited list with the provider defaults plus the requested
        // origins; without one the current list is kept. Bound endpoints are always added.
        List<string> merged = requested != null
            ? TransportOriginLayers(provider, profile).Concat(NormalizeTransportOrigins(requested, 16)).ToList()
            : current.ToList();
        merged = NormalizeTransportOrigins(merged.Concat(endpoints).ToArray(), 64);
        // Any change to the origin set requires both raw key and secret in the request, so
        // fallback to the stored pair is not allowed when origins change.
        if (!merged.SequenceEqual(current)
            || merged.Any(origin => !current.Contains(origin, StringComparer.Ordinal)))
            AliasedPair(apiKey, apiSecret);
        return merged;
    }

    private List<string> TransportOriginLayers(string provider, string profile)
    {
        if (provider == BrokerCredentialProviders.Binance)
        {
            var binance = new BinanceApiConfiguration
            {
                Profile = profile,
                IsDemo = profile == BrokerCredentialProfiles.Demo
            };
            // Binance origins are the REST base, the socket URL and the socket with its port
            // switched: 9443 becomes 443, any other port becomes 9443.
            Uri socket = new(binance.ResolveWebSocketUrl());
            return NormalizeTransportOrigins([
                binance.ResolveBaseUrl(), socket.AbsoluteUri,
                new UriBuilder(socket) { Port = socket.Port == 9443 ? 443 : 9443 }.Uri.AbsoluteUri
            ], 64);
        }

        // Alpaca origins cover paper and live trading, market data and both venues' data sockets;
        // duplicates collapse after normalization.
        var alpaca = _configuration.Alpaca ?? new AlpacaApiConfiguration();
        var market = alpaca.ForVenue(BrokerCredentialProviders.Alpaca);
        var crypto = alpaca.ForVenue(BrokerCredentialProviders.AlpacaCrypto);
        return NormalizeTransportOrigins([
            alpaca.ResolveTradingBaseUrl(true), alpaca.ResolveTradingBaseUrl(false),
            alpaca.ResolveMarketDataBaseUrl(), alpaca.ResolveTradingWebSocketUrl(true),
            alpaca.ResolveTradingWebSocketUrl(false), market.ResolveMarketDataWebSocketUrl(true),
            market.ResolveMarketDataWebSocketUrl(false), crypto.ResolveMarketDataWebSocketUrl(true),
            crypto.ResolveMarketDataWebSocketUrl(false)
        ], 64);
    }

    private static List<string> NormalizeTransportOrigins(IReadOnlyList<string> origins, int maximum)
    {
        // The limit is checked before deduplication, so 17 requested entries fail the 16 limit
        // even if some repeat.
        if (origins.Count > maximum)
            throw new ArgumentException($"The transport origin list exceeds the supported maximum of {maximum}");
        // The output is deduplicated and sorted ordinally, which makes list comparisons
        // independent of input order.
        return [.. origins.Select(NormalizeOrigin).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)];
    }

    private static string NormalizeOrigin(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 4096
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || string.IsNullOrWhiteSpace(uri.Host)
            || !(uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeWss
                || (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeWs) && uri.IsLoopback)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("A broker transport origin is invalid.");
        return uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped).TrimEnd('/');
    }

    /// <summary>
    /// Whitespace-only input counts as absent, which lets UpdateAsync fall back to the effective
    /// value.
    /// </summary>
    private static string? Trim(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns a trimmed pair only when both parts are non-blank; otherwise null, which callers
    /// treat as "not configured".
    /// </summary>
    private static BrokerCredentialPair? Pair(string? apiKey, string? apiSecret)
        => !string.IsNullOrWhiteSpace(apiKey) && !string.IsNullOrWhiteSpace(apiSecret)
            ? new BrokerCredentialPair(apiKey.Trim(), apiSecret.Trim()) : null;

    /// <summary>
    /// Stricter than Pair: each trimmed value must be at most 4096 characters and contain no
    /// whitespace or control characters.
    /// </summary>
    private static BrokerCredentialPair AliasedPair(string? apiKey, string? apiSecret)
    {
        var pair = Pair(apiKey, apiSecret)
            ?? throw new ArgumentException("Broker credentials must contain an API key and an API secret.");
        if (pair.ApiKey.Length > 4096 || pair.ApiSecret.Length > 4096
            || pair.ApiKey.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))
            || pair.ApiSecret.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new ArgumentException("A credential value is malformed.");
        return pair;
    }

    /// <summary>
    /// Carries the revision seen under the lock so callers can refresh and retry with it.
    /// </summary>
    private static BrokerCredentialConflictException Conflict(
        long currentRevision, string message)
        => new(message, currentRevision);

    /// <summary>
    /// Endpoints are normalized URLs; IsDemo null means the slot is not classified as paper or
    /// live.
    /// </summary>
    private sealed record EndpointBinding(List<string> Endpoints, bool? IsDemo);

    /// <summary>
    /// Resolved view of a slot, with Source naming which layer supplied the values.
    /// </summary>
    private sealed record EffectiveCredential(
        string? ApiKey,
        string? ApiSecret,
        string Source,
        List<string> Endpoints,
        bool? IsDemo,
        List<string> TransportOrigins);
}
