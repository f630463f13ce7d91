/*
 * Stores named live-trading settings as JSON files in one directory, and fills in broker secrets
 * that a start request leaves out by matching it against saved records. SaveAsync builds a record
 * under _settingsGate, then SaveRecordAsync serializes it, moves inline credential material into
 * the credential service through MigrateCredentialsAsync, and deserializes the rewritten document
 * before it is persisted. Reads go through GetRecords, which caches parsed records against a
 * snapshot of file sizes and write times. ReadRecord overlays the credential bindings file and
 * upgrades older JSON shapes before deserializing. Secret restore first finds saved sessions equal
 * to the request apart from secrets, then requires every match to carry identical secrets before
 * copying them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Core.Security;
using App.Conversion;
using Microsoft.Extensions.Logging;
using Catalog = WELVORO.Api.Services.Resources.ProviderCatalog;

namespace WELVORO.Api.Services;

public sealed partial class LiveSettingsStore
{
    /// <summary>
    /// Property names copied from a session node into each new binding object when inline
    /// credentials are moved into a binding, both in ApplyCredentialBindings and in
    /// MigrateCredentialsAsync.
    /// </summary>
    private static readonly string[] LegacyPlaintextCredentialPropertyNames;
    /// <summary>
    /// Options for writing JSON text in NormalizeJson, ApplyCredentialBindings and SaveRecordAsync.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions;
    /// <summary>
    /// Options for deserializing records, shared by ReadRecord and SaveRecordAsync so both paths
    /// read the same shape.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions;
    /// <summary>
    /// Property names stripped from every session node by NormalizeSessionNode, matched without
    /// regard to case, so they never reach deserialization.
    /// </summary>
    private static readonly string[] RemovedPropertyNames;
    /// <summary>
    /// Upper bound enforced by IsValidId; an id of 201 characters is rejected before any file path
    /// is built from it.
    /// </summary>
    private const int MaxIdLength = 200;

    /// <summary>
    /// Holds one JSON file per saved setting; GetRecords treats a missing directory as zero records
    /// rather than an error.
    /// </summary>
    private readonly string _settingsDirectory;
    private readonly ILogger<LiveSettingsStore> _logger;
    private readonly WelvoroConfiguration _configuration;
    /// <summary>
    /// Receives key and secret pairs when SaveRecordAsync runs MigrateCredentialsAsync.
    /// </summary>
    private readonly IBrokerCredentialService _credentialService;
    /// <summary>
    /// Last parsed record list, valid only while _cachedStamps equals a fresh snapshot of the
    /// directory; GetRecords hands out a new list over these records rather than this list itself.
    /// </summary>
    private IReadOnlyList<LiveSavedSettingRecord>? _cachedRecords;
    /// <summary>
    /// Snapshot that _cachedRecords was built from, including the stamp of the credential bindings
    /// file.
    /// </summary>
    private IReadOnlyList<LiveSettingsFileStamp>? _cachedStamps;

    /// <summary>
    /// Creates a new saved setting from one session request. Naming and secret restore run under
    /// _settingsGate, the lock is released across the awaited credential migration, and the gate is
    /// taken again only to persist the result, so a failed migration leaves nothing written.
    /// </summary>
    public async Task<LiveSavedSettingRecord> SaveAsync(
        string name,
        LiveSessionStartRequest request,
        CancellationToken cancellationToken = default)
    {
        LiveSavedSettingRecord record;
        lock (_settingsGate)
        {
            // A blank name falls back to DefaultSettingName, built from the request's algorithm,
            // symbol and weight.
            var settingName = RequireTradingSettingName(name, DefaultSettingName(request));
            var now = DateTime.UtcNow;
            // With a name given, only existing records of exactly this name are searched, so a
            // secret-free request reuses the secrets of an equivalent session already saved under
            // the same name.
            var sessionRequest = RestoreSessionSecrets(request, settingName, null);
            record = new LiveSavedSettingRecord
            {
                Id = NewId(),
                Type = Catalog.ZI(),
                Name = settingName,
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
                Session = CloneSession(sessionRequest, false, null),
                Portfolio = null,
                Children = [],
            };
        }

        // Migration rewrites the credential fields, so the record it returns, not the one built
        // above, is what gets persisted.
        record = await SaveRecordAsync(record, cancellationToken).ConfigureAwait(false);
        lock (_settingsGate)
        {
            PersistSettingRaw(record);
        }

        return record;
    }

    /// <summary>
    /// Fills in secrets for a portfolio start request. When no session carries secrets, saved
    /// portfolios that pass IsPortfolioMatch supply them all at once; otherwise, or when none
    /// match, each session is restored separately against every saved session and portfolio
    /// session.
    /// </summary>
    public LivePortfolioStartRequest RestoreSavedSecretsForStart(LivePortfolioStartRequest request)
    {
        lock (_settingsGate)
        {
            var records = GetRecords();
            // If any session already has secrets, portfolio matching is skipped and the
            // per-session path below handles the request, where sessions with secrets are only
            // cloned.
            var matches = !request.Sessions.Any(HasSecrets)
                ? records
                    .Where(item => IsPortfolioMatch(item, request))
                    .Select(item => item.Portfolio!)
                    .ToList()
                : new List<LivePortfolioStartRequest>();
            if (matches.Count > 0)
            {
                // Several matching portfolios are accepted only when their sessions line up index
                // by index with identical secrets; a disagreement throws instead of picking one of
                // them.
                EnsureConsistentSecrets(matches);
                return ApplySavedPortfolioSecrets(request, matches[0]);
            }

            // A null name lets any record match, and the list fetched once above is reused for
            // every session instead of rescanning the directory each time.
            return new LivePortfolioStartRequest
            {
                Name = request.Name,
                RunOn = request.RunOn,
                Sessions = request.Sessions.Select(session => RestoreSessionSecrets(session, null, records)).ToList(),
            };
        }
    }

    /// <summary>
    /// Same flow as RestoreSavedSecretsForStart, but only records named settingName are searched
    /// and the result takes settingName as its name. Unlike the public variant it takes no lock of
    /// its own.
    /// </summary>
    private LivePortfolioStartRequest RestoreNamedPortfolioSecrets(LivePortfolioStartRequest request, string settingName)
    {
        var records = GetRecords();
        var matches = !request.Sessions.Any(HasSecrets)
            ? records
                .Where(item => IsNamedPortfolioMatch(item, request, settingName))
                .Select(item => item.Portfolio!)
                .ToList()
            : new List<LivePortfolioStartRequest>();
        if (matches.Count > 0)
        {
            EnsureConsistentSecrets(matches);
            return ApplySavedPortfolioSecrets(request, matches[0]);
        }

        return new LivePortfolioStartRequest
        {
            Name = settingName,
            RunOn = request.RunOn,
            Sessions = request.Sessions.Select(session => RestoreSessionSecrets(session, settingName, records)).ToList(),
        };
    }

    /// <summary>
    /// Returns a copy of request carrying secrets from a saved session that equals it apart from
    /// secrets. A request that already holds any secret is cloned as sent, so secrets supplied by
    /// the caller take precedence over saved ones.
    /// </summary>
    private LiveSessionStartRequest RestoreSessionSecrets(
        LiveSessionStartRequest request,
        string? settingName,
        IReadOnlyList<LiveSavedSettingRecord>? existingRecords = null)
    {
        if (HasSecrets(request))
        {
            return CloneSession(request, false, null);
        }

        // existingRecords lets portfolio callers scan the directory once for all sessions.
        var records = existingRecords ?? GetRecords();
        var matches = new List<LiveSessionStartRequest>();
        foreach (var record in records)
        {
            // Without a name, both standalone sessions and every session of every saved portfolio
            // are candidates.
            if (settingName == null)
            {
                if (record.Session != null && AreSecretFreeEquivalent(record.Session, request))
                {
                    matches.Add(record.Session);
                }

                if (record.Portfolio != null)
                {
                    matches.AddRange(record.Portfolio.Sessions.Where(session => AreSecretFreeEquivalent(session, request)));
                }
            }
            else if (string.Equals(record.Name, settingName, StringComparison.Ordinal)
                && record.Session != null
                && AreSecretFreeEquivalent(record.Session, request))
            {
                matches.Add(record.Session);
            }
        }

        // No candidate: the request is copied as it is, still without secrets.
        if (matches.Count == 0)
        {
            return CloneSession(request, false, null);
        }

        var saved = matches[0];
        // If two saved sessions both match the same request but hold different keys, there is no
        // single answer, so the call throws rather than choosing.
        if (matches.Skip(1).Any(session => !HaveSameSecrets(saved, session)))
        {
            throw new InvalidOperationException(Catalog.aBo());
        }

        return PreserveServerSecrets(request, saved);
    }

    /// <summary>
    /// Compares every portfolio with the first, session by session in order; a different session
    /// count or any differing secret throws. Both callers only call it with at least one element,
    /// which the unguarded portfolios[0] needs.
    /// </summary>
    private static void EnsureConsistentSecrets(IReadOnlyList<LivePortfolioStartRequest> portfolios)
    {
        var first = portfolios[0];
        foreach (var other in portfolios.Skip(1))
        {
            if (other.Sessions.Count != first.Sessions.Count)
            {
                throw new InvalidOperationException(Catalog.aBp());
            }

            for (var index = 0; index < first.Sessions.Count; index++)
            {
                if (!HaveSameSecrets(first.Sessions[index], other.Sessions[index]))
                {
                    throw new InvalidOperationException(Catalog.aBQ());
                }
            }
        }
    }

    /// <summary>
    /// Secret equality over the top-level fields, the three venue option blocks and the per-account
    /// and per-feed secrets. Counts are compared first because All over left alone would pass when
    /// right has extra accounts or feeds.
    /// </summary>
    internal static bool HaveSameSecrets(LiveSessionStartRequest left, LiveSessionStartRequest right) =>
        SecretEquals(left.ClientSecret, right.ClientSecret)
        && SecretEquals(left.ApiKey, right.ApiKey)
        && SecretEquals(left.ApiSecret, right.ApiSecret)
        && SecretEquals(left.AccessToken, right.AccessToken)
        && SecretEquals(left.RefreshToken, right.RefreshToken)
        && SecretEquals(left.SessionCookie, right.SessionCookie)
        && SecretEquals(left.CsrfToken, right.CsrfToken)
        && HaveSameSecrets(left.HistoricalDataVenueOptions, right.HistoricalDataVenueOptions)
        && HaveSameSecrets(left.DataFeedVenueOptions, right.DataFeedVenueOptions)
        && HaveSameSecrets(left.BrokerVenueOptions, right.BrokerVenueOptions)
        && left.ExecutionAccounts.Count == right.ExecutionAccounts.Count
        && left.ExecutionAccounts.All(account => HasMatchingAccountSecrets(account, right))
        && left.DataFeeds.Count == right.DataFeeds.Count
        && left.DataFeeds.All(feed => HasMatchingDataFeedSecrets(feed, right));

    /// <summary>
    /// True when any secret anywhere in the request is non-blank; whitespace-only values count as
    /// absent. This decides whether saved secrets are searched for at all.
    /// </summary>
    private static bool HasSecrets(LiveSessionStartRequest request) =>
        !string.IsNullOrWhiteSpace(request.ClientSecret)
        || !string.IsNullOrWhiteSpace(request.ApiKey)
        || !string.IsNullOrWhiteSpace(request.ApiSecret)
        || !string.IsNullOrWhiteSpace(request.AccessToken)
        || !string.IsNullOrWhiteSpace(request.RefreshToken)
        || !string.IsNullOrWhiteSpace(request.SessionCookie)
        || !string.IsNullOrWhiteSpace(request.CsrfToken)
        || HasSecrets(request.HistoricalDataVenueOptions)
        || HasSecrets(request.DataFeedVenueOptions)
        || HasSecrets(request.BrokerVenueOptions)
        || request.ExecutionAccounts.Any(HasAccountSecrets)
        || request.DataFeeds.Any(HasDataFeedSecrets);

    /// <summary>
    /// Password is tested with IsNullOrEmpty, so a whitespace-only password counts as a secret
    /// while whitespace in the other fields does not.
    /// </summary>
    private static bool HasSecrets(LiveVenueConnectionOptions? options) =>
        options is not null
        && (!string.IsNullOrWhiteSpace(options.ClientSecret)
            || !string.IsNullOrWhiteSpace(options.ApiKey)
            || !string.IsNullOrWhiteSpace(options.ApiSecret)
            || !string.IsNullOrWhiteSpace(options.AccessToken)
            || !string.IsNullOrWhiteSpace(options.RefreshToken)
            || !string.IsNullOrWhiteSpace(options.SessionCookie)
            || !string.IsNullOrWhiteSpace(options.CsrfToken)
            || !string.IsNullOrEmpty(options.Password));

    /// <summary>
    /// Two null blocks are equal; one null and one present block are not, even when the present
    /// block holds no secrets.
    /// </summary>
    private static bool HaveSameSecrets(LiveVenueConnectionOptions? left, LiveVenueConnectionOptions? right)
    {
        if (left is null)
        {
            return right is null;
        }

        if (right is null)
        {
            return false;
        }

        return SecretEquals(left.ClientSecret, right.ClientSecret)
            && SecretEquals(left.ApiKey, right.ApiKey)
            && SecretEquals(left.ApiSecret, right.ApiSecret)
            && SecretEquals(left.AccessToken, right.AccessToken)
            && SecretEquals(left.RefreshToken, right.RefreshToken)
            && SecretEquals(left.SessionCookie, right.SessionCookie)
            && SecretEquals(left.CsrfToken, right.CsrfToken)
            && SecretEquals(left.Password, right.Password);
    }

    /// <summary>
    /// Copies venue options field by field. With stripSecrets every secret becomes null; otherwise
    /// each secret comes from options, falling back to saved only when SameVenueConnection says
    /// saved describes the same connection.
    /// </summary>
    private static LiveVenueConnectionOptions? CloneVenueOptions(
        LiveVenueConnectionOptions? options,
        bool stripSecrets,
        LiveVenueConnectionOptions? saved = null)
    {
        if (options is null)
        {
            return null;
        }

        // For example, a saved block for another ProviderId or AccountId leaves source null, so
        // CoalesceSecret gets no fallback value and saved secrets are not carried over.
        var source = saved is not null && SameVenueConnection(options, saved) ? saved : null;
        return new LiveVenueConnectionOptions
        {
            ProfileId = options.ProfileId,
            ProviderId = options.ProviderId,
            AccountId = options.AccountId,
            CredentialCacheAccountId = options.CredentialCacheAccountId,
            AccountCode = options.AccountCode,
            IsDemo = options.IsDemo,
            ClientId = options.ClientId,
            ClientSecret = stripSecrets ? null : CoalesceSecret(options.ClientSecret, source?.ClientSecret),
            ApiKey = stripSecrets ? null : CoalesceSecret(options.ApiKey, source?.ApiKey),
            ApiSecret = stripSecrets ? null : CoalesceSecret(options.ApiSecret, source?.ApiSecret),
            AccessToken = stripSecrets ? null : CoalesceSecret(options.AccessToken, source?.AccessToken),
            RefreshToken = stripSecrets ? null : CoalesceSecret(options.RefreshToken, source?.RefreshToken),
            ConnectionType = options.ConnectionType,
            TwsHost = options.TwsHost,
            TwsPort = options.TwsPort,
            TwsClientId = options.TwsClientId,
            TwsConnectTimeoutSeconds = options.TwsConnectTimeoutSeconds,
            ConfirmPaperStopOrderDisclosure = options.ConfirmPaperStopOrderDisclosure,
            ConfirmOrdersWithoutMarketData = options.ConfirmOrdersWithoutMarketData,
            ResizeProtectionAfterOutsideTrade = options.ResizeProtectionAfterOutsideTrade,
            BaseUrl = options.BaseUrl,
            WebSocketUrl = options.WebSocketUrl,
            MarketDataBaseUrl = options.MarketDataBaseUrl,
            MarketDataWebSocketUrl = options.MarketDataWebSocketUrl,
            MarketDataFeed = options.MarketDataFeed,
            SessionCookie = stripSecrets ? null : CoalesceSecret(options.SessionCookie, source?.SessionCookie),
            CsrfToken = stripSecrets ? null : CoalesceSecret(options.CsrfToken, source?.CsrfToken),
            Username = options.Username,
            Password = stripSecrets ? null : CoalesceSecret(options.Password, source?.Password),
            SystemName = options.SystemName,
            AllowInsecureTls = options.AllowInsecureTls,
            EnableExtendedHours = options.EnableExtendedHours,
            Simulation = CloneSimulation(options.Simulation),
        };
    }

    /// <summary>
    /// Connection identity of a session: broker, providers, feed, client and account identifiers,
    /// demo flag, endpoints and the three venue blocks. Secrets are not compared, which is what
    /// lets a secret-free request match a saved session.
    /// </summary>
    private static bool SameSessionConnection(LiveSessionStartRequest left, LiveSessionStartRequest right) =>
        SameId(left.BrokerId, right.BrokerId)
        && SameId(left.HistoricalDataProviderId, right.HistoricalDataProviderId)
        && SameId(left.DataFeedId, right.DataFeedId)
        && SameId(left.MarketDataFeed, right.MarketDataFeed)
        && SameValue(left.ClientId, right.ClientId)
        && SameId(left.AccountCode, right.AccountCode)
        && left.AccountId == right.AccountId
        && left.IsDemo == right.IsDemo
        && SameValue(left.BaseUrl, right.BaseUrl)
        && SameValue(left.WebSocketUrl, right.WebSocketUrl)
        && SameValue(left.MarketDataBaseUrl, right.MarketDataBaseUrl)
        && SameValue(left.MarketDataWebSocketUrl, right.MarketDataWebSocketUrl)
        && SameVenueConnection(left.BrokerVenueOptions, right.BrokerVenueOptions)
        && SameVenueConnection(left.DataFeedVenueOptions, right.DataFeedVenueOptions)
        && SameVenueConnection(left.HistoricalDataVenueOptions, right.HistoricalDataVenueOptions);

    /// <summary>
    /// Connection identity of one venue block, which CloneVenueOptions uses to decide whether saved
    /// secrets may fill gaps. Identifiers go through SameId and free-form values through SameValue,
    /// while AccountId and CredentialCacheAccountId need exact equality.
    /// </summary>
    private static bool SameVenueConnection(LiveVenueConnectionOptions? left, LiveVenueConnectionOptions? right)
    {
        if (left is null)
        {
            return right is null;
        }

        if (right is null)
        {
            return false;
        }

        return SameId(left.ProviderId, right.ProviderId)
            && SameValue(left.ProfileId, right.ProfileId)
            && left.AccountId == right.AccountId
            && left.CredentialCacheAccountId == right.CredentialCacheAccountId
            && SameId(left.AccountCode, right.AccountCode)
            && left.IsDemo == right.IsDemo
            && SameValue(left.ClientId, right.ClientId)
            && SameValue(left.BaseUrl, right.BaseUrl)
            && SameValue(left.WebSocketUrl, right.WebSocketUrl)
            && SameValue(left.MarketDataBaseUrl, right.MarketDataBaseUrl)
            && SameValue(left.MarketDataWebSocketUrl, right.MarketDataWebSocketUrl)
            && SameId(left.MarketDataFeed, right.MarketDataFeed)
            && SameId(left.Username, right.Username)
            && SameValue(left.SystemName, right.SystemName);
    }

    /// <summary>
    /// Builds a fallback name from algorithm, symbol and weight. The weight is scaled by 100 and
    /// rounded to two decimals before formatting, so 0.12346 becomes 12.35 inside the suffix; with
    /// neither algorithm nor symbol the name is fixed catalog text plus that suffix.
    /// </summary>
    private static string DefaultSettingName(LiveSessionStartRequest request)
    {
        var algorithm = request.Algorithm?.Trim();
        var symbol = request.Symbol?.Trim();
        var weight = request.Weight;
        var suffix = weight.HasValue
            ? Catalog.Cx() + Math.Round(weight.Value * 100m, 2).ToString(Catalog.Py()) + Catalog.aBX()
            : string.Empty;
        // Precedence is algorithm with symbol, then algorithm alone, then symbol alone;
        // whitespace-only parts count as missing.
        if (!string.IsNullOrWhiteSpace(algorithm) && !string.IsNullOrWhiteSpace(symbol))
        {
            return algorithm + Catalog.BI() + symbol + suffix;
        }

        if (!string.IsNullOrWhiteSpace(algorithm))
        {
            return algorithm + suffix;
        }

        if (!string.IsNullOrWhiteSpace(symbol))
        {
            return symbol + suffix;
        }

        return Catalog.aBx() + suffix;
    }

    /// <summary>
    /// Stamps every top-level file matching the catalog pattern by size and write time, and adds a
    /// stamp for the credential bindings file because a change there alters how every record reads.
    /// A snapshot equal to the cached one returns the cached records without opening any file.
    /// </summary>
    private List<LiveSavedSettingRecord> GetRecords()
    {
        if (!Directory.Exists(_settingsDirectory))
        {
            return new List<LiveSavedSettingRecord>();
        }

        var stamps = Directory
            .EnumerateFiles(_settingsDirectory, Catalog.YZ(), SearchOption.TopDirectoryOnly)
            .Select(CreateFileStamp)
            .OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var bindingsFile = new FileInfo(CredentialBindingsPath);
        // A missing bindings file stamps as length 0 and time 0, so creating or deleting it still
        // invalidates the cache.
        stamps.Add(new LiveSettingsFileStamp(
            CredentialBindingsPath,
            bindingsFile.Exists ? bindingsFile.Length : 0L,
            bindingsFile.Exists ? bindingsFile.LastWriteTimeUtc.Ticks : 0L));

        if (_cachedRecords != null && _cachedStamps != null && _cachedStamps.SequenceEqual(stamps))
        {
            return _cachedRecords.ToList();
        }

        var records = new List<LiveSavedSettingRecord>();
        // The stamp added for the bindings file is filtered out here; that file is an overlay read
        // by ApplyCredentialBindings, not a record.
        foreach (var stamp in stamps.Where(item => item.Path != CredentialBindingsPath))
        {
            var record = ReadRecord(stamp.Path);
            // Files that fail to read yield null and are skipped, so one bad file does not hide
            // the others.
            if (record != null)
            {
                records.Add(record);
            }
        }

        // Sorting happens before caching, so cached and freshly read results come back in the same
        // order.
        records.Sort(CompareRecords);
        _cachedRecords = records;
        _cachedStamps = stamps;
        return records;
    }

    /// <summary>
    /// Reads one file, overlays credential bindings, upgrades the JSON shape, then deserializes;
    /// the file name without its extension goes to NormalizeRecord. Any exception is logged as a
    /// warning with the path and becomes null.
    /// </summary>
    private LiveSavedSettingRecord? ReadRecord(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            var record = WelvoroJsonSerializer.Deserialize<LiveSavedSettingRecord>(
                NormalizeJson(ApplyCredentialBindings(path, json)),
                ReadOptions);
            if (record == null)
            {
                return null;
            }

            return NormalizeRecord(record, Path.GetFileNameWithoutExtension(path));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, Catalog.aBq(), path);
            return null;
        }
    }

    /// <summary>
    /// Rewrites a record's JSON from its entry in the bindings file: inline credential fields move
    /// into binding objects, and each binding named by an entry gets that entry's stored credential
    /// id. Nothing changes unless the entry's recorded hash equals the hash of the current text, so
    /// a file edited afterwards is read as written.
    /// </summary>
    private string ApplyCredentialBindings(string path, string json)
    {
        // The bindings are keyed by file name only; a file without an entry is returned untouched.
        if (LoadCredentialBindings()[Path.GetFileName(path)] is not JsonObject fileBinding)
        {
            return json;
        }

        if (GetString(fileBinding, Catalog.aBG()) != ComputeHash(json))
        {
            return json;
        }

        // Normalizing before editing gives each session the default keys NormalizeSessionNode
        // adds.
        var document = JsonNode.Parse(NormalizeJson(json))!.AsObject();
        foreach (var (session, _) in EnumerateSessionNodes(document))
        {
            if (!HasCredentialMaterial(session))
            {
                continue;
            }

            // Each pair is an id key on the session and the binding key that holds credentials for
            // that id.
            var bindingKeys = new[]
            {
                (Catalog.aBg(), Catalog.aBH()),
                (Catalog.aBh(), Catalog.aBI()),
                (Catalog.aBi(), Catalog.aBJ()),
            };
            foreach (var (idKey, bindingKey) in bindingKeys)
            {
                // A blank id or an existing binding leaves that slot alone, so existing bindings
                // are not overwritten here.
                if (NormalizeId(GetString(session, idKey)) == null || session[bindingKey] != null)
                {
                    continue;
                }

                // The third binding is skipped when the second binding exists and both ids are
                // equal ignoring case and surrounding spaces, so one provider used by two slots
                // gets a single binding.
                if (bindingKey == Catalog.aBJ()
                    && session[Catalog.aBI()] is JsonObject
                    && string.Equals(
                        GetString(session, Catalog.aBi())?.Trim(),
                        GetString(session, Catalog.aBh())?.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The new binding records the id and copies each legacy credential property
                // present on the session; DeepClone is needed because a JsonNode can belong to
                // only one parent.
                var binding = new JsonObject { [Catalog.aBj()] = GetString(session, idKey) };
                foreach (var propertyName in LegacyPlaintextCredentialPropertyNames)
                {
                    var value = session[propertyName];
                    if (value != null)
                    {
                        binding[propertyName] = value.DeepClone();
                    }
                }

                session[bindingKey] = binding;
            }
        }

        // Bindings are indexed by label so entries in the bindings file can find theirs through
        // their label field.
        var bindingsByLabel = EnumerateSessionNodes(document)
            .SelectMany(item => EnumerateBindings(item.Node, item.Label))
            .ToDictionary(item => item.Label, item => item.Node);
        var entries = fileBinding[Catalog.aBK()] as JsonArray ?? new JsonArray();
        foreach (var entry in entries.OfType<JsonObject>())
        {
            // An entry whose label matches no binding is ignored.
            if (!bindingsByLabel.TryGetValue(GetString(entry, Catalog.QV())!, out var binding))
            {
                continue;
            }

            // The entry must name the same provider as the binding after NormalizeId; otherwise
            // its stored id is not applied.
            if (NormalizeId(GetString(binding, Catalog.aBj())) != GetString(entry, Catalog.FP()))
            {
                continue;
            }

            // Inline key and secret are dropped and replaced by the credential id stored in the
            // entry.
            binding.Remove(Catalog.aBk());
            binding.Remove(Catalog.aBL());
            binding[Catalog.qw()] = GetString(entry, Catalog.qX());
        }

        // A session loses its own inline fields only when it has at least one credential binding
        // and every one passes IsReferencedBinding; one unreferenced binding keeps them.
        foreach (var (session, _) in EnumerateSessionNodes(document))
        {
            var bindings = EnumerateBindings(session, Catalog.Bh()).Where(IsCredentialBinding).ToArray();
            if (bindings.Length == 0 || !bindings.All(IsReferencedBinding))
            {
                continue;
            }

            session.Remove(Catalog.aBk());
            session.Remove(Catalog.aBL());
        }

        return document.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Upgrades older record JSON by running NormalizeSessionNode on the top-level session, each
    /// portfolio session and each child session. Text is rewritten only when a node changed, so
    /// current files come back unchanged, and a root that is not an object is returned as is.
    /// </summary>
    private static string NormalizeJson(string json)
    {
        if (JsonNode.Parse(json) is not JsonObject root)
        {
            return json;
        }

        var changed = false;
        var session = GetObject(root, Catalog.ZI());
        if (session != null)
        {
            changed |= NormalizeSessionNode(session);
        }

        var portfolio = GetObject(root, Catalog.aBR());
        var portfolioSessions = portfolio == null ? null : GetArray(portfolio, Catalog.aBr());
        if (portfolioSessions != null)
        {
            foreach (var portfolioSession in portfolioSessions.OfType<JsonObject>())
            {
                changed |= NormalizeSessionNode(portfolioSession);
            }
        }

        var children = GetArray(root, Catalog.aBS());
        if (children != null)
        {
            foreach (var child in children.OfType<JsonObject>())
            {
                var childSession = GetObject(child, Catalog.ZI());
                if (childSession != null)
                {
                    changed |= NormalizeSessionNode(childSession);
                }
            }
        }

        return changed ? root.ToJsonString(JsonOptions) : json;
    }

    /// <summary>
    /// Adds defaults for keys that older files lack and drops removed properties, returning whether
    /// anything changed.
    /// </summary>
    private static bool NormalizeSessionNode(JsonObject session)
    {
        var changed = false;
        if (!HasProperty(session, Catalog.aBs()))
        {
            // The default for the missing key depends on whether the other property holds
            // non-blank text.
            var value = GetNode(session, Catalog.Cs())?.GetValue<string>();
            session[Catalog.aBs()] = string.IsNullOrWhiteSpace(value) ? Catalog.aBT() : Catalog.Cs();
            changed = true;
        }

        if (!HasProperty(session, Catalog.aBt()))
        {
            // The dispatch mode defaults to the enum's zero value, written as its name.
            session[Catalog.aBt()] = default(AlgorithmDispatchMode).ToString();
            changed = true;
        }

        if (!HasProperty(session, Catalog.aBh()))
        {
            session[Catalog.aBh()] = Catalog.mB();
            changed = true;
        }

        if (!HasProperty(session, Catalog.aBg()))
        {
            session[Catalog.aBg()] = Catalog.mB();
            changed = true;
        }

        // An array property present but null is replaced by an empty array; an absent array stays
        // absent.
        foreach (var arrayName in new[] { Catalog.aBU(), Catalog.aBu(), Catalog.aBV(), Catalog.aBv(), Catalog.aBW() })
        {
            if (HasProperty(session, arrayName) && GetNode(session, arrayName) == null)
            {
                session[arrayName] = new JsonArray();
                changed = true;
            }
        }

        foreach (var removedName in RemovedPropertyNames)
        {
            // The stored key is looked up ignoring case, because JsonObject.Remove needs the key
            // exactly as stored.
            var existingKey = session
                .Select(pair => pair.Key)
                .FirstOrDefault(key => string.Equals(key, removedName, StringComparison.OrdinalIgnoreCase));
            if (existingKey != null)
            {
                changed |= session.Remove(existingKey);
            }
        }

        return changed;
    }

    /// <summary>
    /// Visits the same three session locations as NormalizeJson, passing nodes that may be null on
    /// to ProcessSessionNode.
    /// </summary>
    internal static void ProcessSessionNodes(JsonNode root)
    {
        ProcessSessionNode(root[Catalog.ZI()]);
        if (root[Catalog.aBR()]?[Catalog.aBr()] is JsonArray sessions)
        {
            foreach (var session in sessions)
            {
                ProcessSessionNode(session);
            }
        }

        if (root[Catalog.aBS()] is JsonArray children)
        {
            foreach (var child in children)
            {
                ProcessSessionNode(child?[Catalog.ZI()]);
            }
        }
    }

    /// <summary>
    /// Finds a record by exact id and its file path; an invalid id, an unknown id or a record whose
    /// file cannot be located gives null.
    /// </summary>
    private (LiveSavedSettingRecord Record, string Path)? FindRecord(string id)
    {
        if (!IsValidId(id))
        {
            return null;
        }

        var record = GetRecords().FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
        if (record == null)
        {
            return null;
        }

        var path = FindRecordPath(id);
        if (path == null)
        {
            return null;
        }

        return (record, path);
    }

    /// <summary>
    /// Tries the file named after the id first, then scans every file for a top-level id property
    /// equal to id, which covers records whose file name differs from their id. Files that cannot
    /// be read or parsed are skipped during the scan.
    /// </summary>
    private string? FindRecordPath(string id)
    {
        if (!IsValidId(id) || !Directory.Exists(_settingsDirectory))
        {
            return null;
        }

        var path = Path.Combine(_settingsDirectory, id + Catalog.GZ());
        if (File.Exists(path))
        {
            return path;
        }

        foreach (var file in Directory.EnumerateFiles(_settingsDirectory, Catalog.YZ(), SearchOption.TopDirectoryOnly))
        {
            try
            {
                if (JsonNode.Parse(File.ReadAllText(file)) is JsonObject root
                    && GetNode(root, Catalog.iX()) is JsonValue value
                    && value.TryGetValue<string>(out var storedId)
                    && string.Equals(storedId, id, StringComparison.Ordinal))
                {
                    return file;
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts only ids that can name a file directly inside the settings directory: non-blank, no
    /// surrounding whitespace, at most MaxIdLength characters, not one of two reserved values, and
    /// free of separators, colons, invalid file name characters and control characters.
    /// </summary>
    private bool IsValidId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id) || id != id.Trim())
        {
            return false;
        }

        if (id.Length > MaxIdLength
            || id == Catalog.Bc()
            || id == Catalog.cx()
            || id.IndexOfAny(['/', '\\', ':']) >= 0
            || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || id.Any(char.IsControl))
        {
            return false;
        }

        // The resolved path's parent must be the settings directory itself, compared without case
        // only on Windows; TrimEnd drops a trailing separator so a directory configured with one
        // still compares equal.
        var root = Path.GetFullPath(_settingsDirectory);
        return string.Equals(
            Path.GetDirectoryName(Path.GetFullPath(Path.Combine(root, id + Catalog.GZ()))),
            root.TrimEnd(Path.DirectorySeparatorChar),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Moves inline credentials from every session and binding in sourceDocument into
    /// credentialService, leaving bindings with only a stored credential id, and adds one result
    /// per attempt to migrationResults. Bindings with an entry in sessionsArray, found by label,
    /// are only checked; the rest are migrated and get a new entry. Only conflicts and argument
    /// errors become failed results; other exceptions propagate.
    /// </summary>
    private async Task MigrateCredentialsAsync(
        JsonObject sourceDocument,
        string migrationTag,
        IBrokerCredentialService credentialService,
        JsonArray sessionsArray,
        List<BrokerCredentialMigrationResult> migrationResults,
        CancellationToken cancellation)
    {
        foreach (var (session, label) in EnumerateSessionNodes(sourceDocument))
        {
            if (HasCredentialMaterial(session))
            {
                var bindingKeys = new[]
                {
                    (Catalog.aBg(), Catalog.aBH()),
                    (Catalog.aBh(), Catalog.aBI()),
                    (Catalog.aBi(), Catalog.aBJ()),
                };
                var missingBindings = bindingKeys.Where(keys => NeedsCredentialBinding(session, keys)).ToArray();
                // If a binding is still needed and the session lacks the Catalog.qW() flag, the
                // session is reported as failed and skipped entirely, including the bindings it
                // already has.
                if (missingBindings.Length != 0 && session[Catalog.qW()] == null)
                {
                    migrationResults.Add(CreateMigrationResult(
                        Catalog.Cp(),
                        Catalog.Bh(),
                        Catalog.SF(),
                        false,
                        migrationTag,
                        Catalog.ECj(),
                        null));
                    continue;
                }

                foreach (var (idKey, bindingKey) in missingBindings)
                {
                    var binding = new JsonObject { [Catalog.aBj()] = GetString(session, idKey) };
                    foreach (var propertyName in LegacyPlaintextCredentialPropertyNames)
                    {
                        var value = session[propertyName];
                        if (value != null)
                        {
                            binding[propertyName] = value.DeepClone();
                        }
                    }

                    session[bindingKey] = binding;
                }

                // Once any binding exists, the session's inline fields are removed, since the
                // bindings now hold copies.
                if (bindingKeys.Any(keys => HasCredentialBinding(session, keys)))
                {
                    session.Remove(Catalog.aBk());
                    session.Remove(Catalog.aBL());
                }
            }

            foreach (var (binding, bindingLabel) in EnumerateBindings(session, label))
            {
                var credentialId = Catalog.Bh();
                var providerId = NormalizeId(GetString(binding, Catalog.aBj()));
                // Bindings without a provider id or without credential material have nothing to
                // migrate.
                if (providerId == null || !HasCredentialMaterial(binding))
                {
                    continue;
                }

                var entry = sessionsArray
                    .OfType<JsonObject>()
                    .FirstOrDefault(item => GetString(item, Catalog.QV()) == bindingLabel);
                // An existing entry means this binding was migrated before: it is pointed at the
                // stored id and reported as resolvable or not, with a disabled status taking
                // precedence over the resolve check in the reason.
                if (entry != null)
                {
                    var storedId = GetString(entry, Catalog.qX());
                    var status = credentialService.GetStatus(providerId, storedId);
                    var resolvable = credentialService.ResolvePair(
                        providerId,
                        storedId,
                        GetString(entry, Catalog.BNx()),
                        entry[Catalog.qW()]?.GetValue<bool>(),
                        (entry[Catalog.BNZ()] as JsonArray)?.Select(node => node?.GetValue<string>()!).ToArray()) is not null;
                    binding.Remove(Catalog.aBk());
                    binding.Remove(Catalog.aBL());
                    binding[Catalog.qw()] = storedId;
                    var reason = status.Disabled ? Catalog.ECk() : resolvable ? null : Catalog.ECK();
                    migrationResults.Add(CreateMigrationResult(
                        providerId,
                        storedId,
                        reason ?? Catalog.ECL(),
                        resolvable,
                        migrationTag,
                        reason,
                        status.Revision));
                    continue;
                }

                try
                {
                    var key = GetString(binding, Catalog.aBk());
                    var secret = GetString(binding, Catalog.aBL());
                    // Both halves are required; a blank key or secret throws ArgumentException,
                    // which the catch below turns into a failed result.
                    if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
                    {
                        throw new ArgumentException(Catalog.ECl());
                    }

                    // A binding without the demo flag is treated as demo.
                    var isDemo = binding[Catalog.qW()]?.GetValue<bool>() ?? true;
                    string? authorityLocation;
                    IReadOnlyList<string> authorities;
                    // For the provider equal to Catalog.Cp(), the credential id is the profile
                    // resolved by the venue configuration, and its base and websocket URLs are the
                    // authorities.
                    if (providerId == Catalog.Cp())
                    {
                        var binance = BinanceVenueConfiguration.FromOptions(
                            new LiveVenueConnectionOptions
                            {
                                ProviderId = Catalog.fd(),
                                ProfileId = GetString(binding, Catalog.qw()),
                                IsDemo = isDemo,
                                BaseUrl = GetString(binding, Catalog.aBy()),
                                WebSocketUrl = GetString(binding, Catalog.aBZ()),
                            },
                            _configuration.Binance);
                        authorityLocation = binance.BaseUrl;
                        credentialId = binance.Profile;
                        authorities = [binance.BaseUrl, binance.WebSocketUrl];
                    }
                    else
                    {
                        var alpaca = (_configuration.Alpaca ?? new AlpacaApiConfiguration())
                            .ForVenue(GetString(binding, Catalog.aBj())!.Trim());
                        authorityLocation = alpaca.ResolveTradingBaseUrl(isDemo, GetString(binding, Catalog.aBy()));
                        authorities = BrokerConnectionFactory.ResolveEndpoints(
                            alpaca,
                            isDemo,
                            authorityLocation,
                            GetString(binding, Catalog.aBZ()),
                            GetString(binding, Catalog.aBz()),
                            GetString(binding, Catalog.abA()),
                            GetString(binding, Catalog.qS()));
                        var existingId = GetString(binding, Catalog.qw());
                        // An existing id that contains the Catalog.KU() separator is kept;
                        // otherwise a demo or live prefix, that separator and the first 24
                        // lowercased characters of a hash over tag, label and authority location
                        // form the id, so the same inputs derive the same id on a rerun.
                        credentialId = existingId?.Contains(Catalog.KU(), StringComparison.Ordinal) == true
                            ? existingId
                            : (isDemo ? Catalog.KT() : Catalog.dd())
                                + Catalog.KU()
                                + ComputeHash(migrationTag + Catalog.Pi() + bindingLabel + Catalog.Pi() + authorityLocation)
                                    .Substring(0, 24)
                                    .ToLowerInvariant();
                    }

                    // Key and secret are trimmed before storing, and the trimmed pair is what the
                    // read-back check below compares.
                    var pair = new BrokerCredentialPair(key.Trim(), secret.Trim());
                    var receipt = await credentialService.MigrateIfAbsentAsync(
                        providerId,
                        credentialId,
                        pair,
                        Catalog.ECM(),
                        cancellation,
                        authorityLocation,
                        isDemo,
                        authorities).ConfigureAwait(false);
                    // Migration counts only when the receipt is verified and reading the pair back
                    // gives the same values; the IOException thrown otherwise is not caught here
                    // and ends the whole migration.
                    if (!receipt.Verified
                        || credentialService.ResolvePair(providerId, credentialId, authorityLocation, isDemo, authorities) != pair)
                    {
                        throw new IOException(Catalog.ECm());
                    }

                    binding.Remove(Catalog.aBk());
                    binding.Remove(Catalog.aBL());
                    binding[Catalog.qw()] = credentialId;
                    // The new entry keeps what later resolution needs: label, provider, id,
                    // authority location, demo flag, revision and authorities.
                    sessionsArray.Add(new JsonObject
                    {
                        [Catalog.QV()] = bindingLabel,
                        [Catalog.FP()] = providerId,
                        [Catalog.qX()] = credentialId,
                        [Catalog.BNx()] = authorityLocation,
                        [Catalog.qW()] = isDemo,
                        [Catalog.BcX()] = receipt.Credential.Revision,
                        [Catalog.BNZ()] = new JsonArray(authorities.Select(value => (JsonNode?)value).ToArray()),
                    });
                    migrationResults.Add(CreateMigrationResult(
                        providerId,
                        credentialId,
                        receipt.Created ? Catalog.cn() : Catalog.ECN(),
                        true,
                        migrationTag,
                        null,
                        receipt.Credential.Revision));
                }
                catch (BrokerCredentialConflictException ex)
                {
                    // A conflict is recorded with the store's current revision, which
                    // SaveRecordAsync passes on in the exception it throws.
                    migrationResults.Add(CreateMigrationResult(
                        providerId,
                        credentialId,
                        Catalog.ECn(),
                        false,
                        migrationTag,
                        Catalog.ECO(),
                        ex.CurrentRevision));
                }
                catch (ArgumentException)
                {
                    migrationResults.Add(CreateMigrationResult(
                        providerId,
                        credentialId,
                        Catalog.SF(),
                        false,
                        migrationTag,
                        Catalog.ECo(),
                        null));
                }
            }
        }
    }

    /// <summary>
    /// Round-trips the record through JSON so MigrateCredentialsAsync can edit it, using a fresh
    /// empty entries array so every binding is migrated as new. The first failed result aborts the
    /// save: a conflict becomes BrokerCredentialConflictException with the revision, anything else
    /// ArgumentException.
    /// </summary>
    private async Task<LiveSavedSettingRecord> SaveRecordAsync(
        LiveSavedSettingRecord record,
        CancellationToken cancellation)
    {
        var document = JsonNode.Parse(WelvoroJsonSerializer.Serialize(record, JsonOptions))!.AsObject();
        var results = new List<BrokerCredentialMigrationResult>();
        // record.Id serves as the migration tag, which feeds the derived credential ids.
        await MigrateCredentialsAsync(document, record.Id, _credentialService, new JsonArray(), results, cancellation)
            .ConfigureAwait(false);
        var failure = results.FirstOrDefault(IsFailedMigration);
        if (failure is not null)
        {
            if (failure.Status == Catalog.ECn())
            {
                // A missing revision becomes 0 through GetValueOrDefault.
                throw new BrokerCredentialConflictException(Catalog.ECR(), failure.Revision.GetValueOrDefault());
            }

            throw new ArgumentException(Catalog.ECr());
        }

        return WelvoroJsonSerializer.Deserialize<LiveSavedSettingRecord>(document.ToJsonString(JsonOptions), ReadOptions)
            ?? throw new InvalidOperationException(Catalog.ECS());
    }

    /// <summary>
    /// Yields each session object with a label saying where it sits: top-level session, portfolio
    /// session with its index, or child session with its index. Entries that are not objects are
    /// skipped but still use up an index, so labels keep matching array positions.
    /// </summary>
    private static IEnumerable<(JsonObject Node, string Label)> EnumerateSessionNodes(JsonObject source)
    {
        if (source[Catalog.ZI()] is JsonObject session)
        {
            yield return (session, Catalog.ZI());
        }

        if (source[Catalog.aBR()]?[Catalog.aBr()] is JsonArray sessions)
        {
            for (var index = 0; index < sessions.Count; index++)
            {
                if (sessions[index] is JsonObject portfolioSession)
                {
                    yield return (portfolioSession, Catalog.ECt() + index);
                }
            }
        }

        if (source[Catalog.aBS()] is JsonArray children)
        {
            for (var index = 0; index < children.Count; index++)
            {
                if (children[index]?[Catalog.ZI()] is JsonObject childSession)
                {
                    yield return (childSession, Catalog.ECU() + index + Catalog.ECu());
                }
            }
        }
    }

    /// <summary>
    /// Yields the three direct bindings, the binding of each execution account, and two bindings
    /// per data feed, each labeled by extending the session label with a key or index. That label
    /// is how ApplyCredentialBindings and MigrateCredentialsAsync pair a binding with its entry.
    /// </summary>
    private static IEnumerable<(JsonObject Node, string Label)> EnumerateBindings(JsonObject source, string label)
    {
        foreach (var key in new[] { Catalog.aBH(), Catalog.aBI(), Catalog.aBJ() })
        {
            if (source[key] is JsonObject binding)
            {
                yield return (binding, label + Catalog.Cl() + key);
            }
        }

        if (source[Catalog.aBu()] is JsonArray accounts)
        {
            for (var index = 0; index < accounts.Count; index++)
            {
                if (accounts[index]?[Catalog.aBH()] is JsonObject accountBinding)
                {
                    yield return (accountBinding, label + Catalog.ECW() + index + Catalog.ECw());
                }
            }
        }

        if (source[Catalog.aBV()] is JsonArray feeds)
        {
            // Each feed can hold a binding under either of these two keys, and both are yielded
            // when present.
            var feedKeys = new[] { Catalog.abg(), Catalog.abH() };
            for (var index = 0; index < feeds.Count; index++)
            {
                foreach (var key in feedKeys)
                {
                    if (feeds[index]?[key] is JsonObject feedBinding)
                    {
                        yield return (feedBinding, label + Catalog.ECX() + index + Catalog.Cl() + key);
                    }
                }
            }
        }
    }
}
