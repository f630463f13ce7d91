/*
 * Loads and saves the live settings records as one JSON file each under a folder of the data
 * folder. It also moves plaintext broker keys out of those files into the credential service. A
 * bindings file next to the records keeps, per record file, a hash of the text and the vault
 * entries. Writes that touch the bindings file or the record cache run under _settingsGate. The
 * rest are static helpers for copying sessions with or without secrets and for comparing them.
 * Further helpers read JSON properties by exact or case-insensitive name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Security;
using Microsoft.Extensions.Logging;
using Catalog = WELVORO.Api.Services.Resources.ProviderCatalog;

namespace WELVORO.Api.Services;

/// <summary>
/// The saved live settings store's construction, file layout and its JSON and secret helpers.
/// </summary>
public sealed partial class LiveSettingsStore
{
    /// <summary>
    /// Guards the bindings file write and the reset of the cached records and stamps, so the two
    /// happen together.
    /// </summary>
    private readonly object _settingsGate = new();

    /// <summary>
    /// Builds the shared serializer options once; each is a copy of WelvoroJsonSerializer.Options,
    /// so changing them leaves the shared instance untouched.
    /// </summary>
    static LiveSettingsStore()
    {
        // Indented output is used only for files written to disk.
        JsonOptions = new JsonSerializerOptions(WelvoroJsonSerializer.Options) { WriteIndented = true };
        ReadOptions = new JsonSerializerOptions(WelvoroJsonSerializer.Options);
        // These property names count as plaintext credential material in HasCredentialMaterial.
        LegacyPlaintextCredentialPropertyNames = [Catalog.aBk(), Catalog.aBL()];
        RemovedPropertyNames = [];
    }

    public LiveSettingsStore(
        WelvoroConfiguration configuration,
        IBrokerCredentialService credentialService,
        ILogger<LiveSettingsStore> logger)
    {
        _configuration = configuration;
        _credentialService = credentialService;
        _logger = logger;
        // The data folder is made absolute here, once, so a relative folder is resolved against
        // the working directory at construction, not at each file access.
        _settingsDirectory = Path.Combine(Path.GetFullPath(configuration.DataFolder!), Catalog.LiveSettingsFolder());
    }

    private string CredentialBindingsPath => Path.Combine(_settingsDirectory, Catalog.LiveSettingsCredentialBindingsFile());

    /// <summary>
    /// Moves the plaintext broker keys of every saved setting into the credential vault, recording
    /// the bindings beside the files; returns how many credential generations were written.
    /// </summary>
    public async Task<int> MigrateSavedSettingsCredentialsAsync(
        IBrokerCredentialService credentialService,
        CancellationToken cancellationToken = default)
    {
        // No settings folder means nothing to migrate, and the bindings file is not created.
        if (!Directory.Exists(_settingsDirectory))
            return 0;

        var bindings = LoadCredentialBindings();
        var migrated = 0;
        // The file list is taken in full before the loop, and the bindings file itself is skipped;
        // both paths start from _settingsDirectory, so plain string equality is enough.
        foreach (var path in Directory.EnumerateFiles(_settingsDirectory, Catalog.YZ(), SearchOption.TopDirectoryOnly)
                     .Where(item => item != CredentialBindingsPath).ToList())
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            if (JsonNode.Parse(NormalizeJson(json)) is not JsonObject document)
                continue;

            // The stored entries are deep-cloned because a JSON node that already has a parent
            // cannot be placed in the new binding object built below; a file with no binding yet
            // starts with an empty array.
            var entries = (bindings[Path.GetFileName(path)] as JsonObject)?[Catalog.aBK()]?.DeepClone() as JsonArray ?? new JsonArray();
            var results = new List<BrokerCredentialMigrationResult>();
            // The record's own id property names the setting; when it is missing the file name
            // without extension is used.
            await MigrateCredentialsAsync(document, GetString(document, Catalog.iX()) ?? Path.GetFileNameWithoutExtension(path),
                credentialService, entries, results, cancellationToken).ConfigureAwait(false);
            // Only results that were verified and carry no error code are counted.
            migrated += results.Count(result => result.Verified && result.ErrorCode == null);
            // Each file's binding is replaced by the SHA-256 of the text as it was read, plus the
            // entries MigrateCredentialsAsync left in the array.
            bindings[Path.GetFileName(path)] = new JsonObject { [Catalog.aBG()] = ComputeHash(json), [Catalog.aBK()] = entries };
        }

        // The bindings are written once after every file, and the caches are cleared so the next
        // read loads the records again.
        lock (_settingsGate)
        {
            File.WriteAllText(CredentialBindingsPath, bindings.ToJsonString(JsonOptions));
            _cachedRecords = null;
            _cachedStamps = null;
        }

        return migrated;
    }

    /// <summary>
    /// A blank name falls back; any other name is trimmed, so " Main " becomes "Main".
    /// </summary>
    private static string RequireTradingSettingName(string? name, string fallback)
        => string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>Writes the record to its own file, named after its id.</summary>
    private void PersistSettingRaw(LiveSavedSettingRecord record)
    {
        Directory.CreateDirectory(_settingsDirectory);
        // The record overwrites any file with the same id.
        File.WriteAllText(Path.Combine(_settingsDirectory, record.Id + Catalog.GZ()), WelvoroJsonSerializer.Serialize(record, JsonOptions));
    }

    /// <summary>
    /// A copy of the session: non-secret fields from the request, secrets from the request or,
    /// for the same connection, from the saved session; none with stripSecrets.
    /// </summary>
    private static LiveSessionStartRequest CloneSession(LiveSessionStartRequest request, bool stripSecrets, LiveSessionStartRequest? saved)
    {
        // A serialize and deserialize round trip gives a deep copy, so the clone shares no lists
        // or option objects with the request.
        var clone = WelvoroJsonSerializer.Deserialize<LiveSessionStartRequest>(WelvoroJsonSerializer.Serialize(request, ReadOptions), ReadOptions)!;
        // Saved secrets are only reused when SameSessionConnection holds; otherwise every secret
        // comes from the request alone.
        var source = saved is not null && SameSessionConnection(request, saved) ? saved : null;
        // For each secret a non-blank request value wins and a blank one takes the saved value;
        // for example, an empty ApiKey with a saved "k1" yields "k1".
        clone.ClientSecret = stripSecrets ? null : CoalesceSecret(request.ClientSecret, source?.ClientSecret);
        clone.ApiKey = stripSecrets ? null : CoalesceSecret(request.ApiKey, source?.ApiKey);
        clone.ApiSecret = stripSecrets ? null : CoalesceSecret(request.ApiSecret, source?.ApiSecret);
        clone.AccessToken = stripSecrets ? null : CoalesceSecret(request.AccessToken, source?.AccessToken);
        clone.RefreshToken = stripSecrets ? null : CoalesceSecret(request.RefreshToken, source?.RefreshToken);
        clone.SessionCookie = stripSecrets ? null : CoalesceSecret(request.SessionCookie, source?.SessionCookie);
        clone.CsrfToken = stripSecrets ? null : CoalesceSecret(request.CsrfToken, source?.CsrfToken);
        clone.BrokerVenueOptions = CloneVenueOptions(request.BrokerVenueOptions, stripSecrets, source?.BrokerVenueOptions);
        clone.DataFeedVenueOptions = CloneVenueOptions(request.DataFeedVenueOptions, stripSecrets, source?.DataFeedVenueOptions);
        clone.HistoricalDataVenueOptions = CloneVenueOptions(request.HistoricalDataVenueOptions, stripSecrets, source?.HistoricalDataVenueOptions);
        // The clone's accounts are in the request's order because of the round trip, so one index
        // serves both; saved accounts are found by exact Id.
        for (var index = 0; index < clone.ExecutionAccounts.Count; index++)
        {
            var savedAccount = source?.ExecutionAccounts.FirstOrDefault(item => item.Id == request.ExecutionAccounts[index].Id);
            clone.ExecutionAccounts[index].BrokerVenueOptions = CloneVenueOptions(
                request.ExecutionAccounts[index].BrokerVenueOptions, stripSecrets, savedAccount?.BrokerVenueOptions);
        }

        // Data feeds follow the same rule: index into the request, exact Id into the saved
        // session.
        for (var index = 0; index < clone.DataFeeds.Count; index++)
        {
            var savedFeed = source?.DataFeeds.FirstOrDefault(item => item.Id == request.DataFeeds[index].Id);
            clone.DataFeeds[index].VenueOptions = CloneVenueOptions(request.DataFeeds[index].VenueOptions, stripSecrets, savedFeed?.VenueOptions);
            clone.DataFeeds[index].HistoricalVenueOptions = CloneVenueOptions(
                request.DataFeeds[index].HistoricalVenueOptions, stripSecrets, savedFeed?.HistoricalVenueOptions);
        }

        return clone;
    }

    private static LiveSessionStartRequest PreserveServerSecrets(LiveSessionStartRequest request, LiveSessionStartRequest saved)
        => CloneSession(request, false, saved);

    /// <summary>Two sessions are equivalent when they are the same once every secret is removed.</summary>
    private static bool AreSecretFreeEquivalent(LiveSessionStartRequest left, LiveSessionStartRequest right)
        => WelvoroJsonSerializer.Serialize(CloneSession(left, true, null), ReadOptions)
           == WelvoroJsonSerializer.Serialize(CloneSession(right, true, null), ReadOptions);

    /// <summary>
    /// Sessions are compared pairwise in order, so the same sessions in another order do not match.
    /// </summary>
    private static bool IsPortfolioMatch(LiveSavedSettingRecord record, LivePortfolioStartRequest request)
        => record.Portfolio is { } portfolio
           && portfolio.Sessions.Count == request.Sessions.Count
           && portfolio.Sessions.Zip(request.Sessions).All(pair => AreSecretFreeEquivalent(pair.First, pair.Second));

    private static bool IsNamedPortfolioMatch(LiveSavedSettingRecord record, LivePortfolioStartRequest request, string settingName)
        => string.Equals(record.Name, settingName, StringComparison.Ordinal) && IsPortfolioMatch(record, request);

    /// <summary>
    /// The saved sessions are read by position, so saved needs at least as many sessions as the
    /// request; IsPortfolioMatch checks for equal counts.
    /// </summary>
    private static LivePortfolioStartRequest ApplySavedPortfolioSecrets(LivePortfolioStartRequest request, LivePortfolioStartRequest saved)
        => new()
        {
            Name = request.Name,
            RunOn = request.RunOn,
            Sessions = request.Sessions.Select((session, index) => PreserveServerSecrets(session, saved.Sessions[index])).ToList(),
        };

    private static bool HasAccountSecrets(LiveExecutionAccountRequest account) => HasSecrets(account.BrokerVenueOptions);

    private static bool HasDataFeedSecrets(LiveDataFeedRequest feed)
        => HasSecrets(feed.VenueOptions) || HasSecrets(feed.HistoricalVenueOptions);

    /// <summary>
    /// Accounts are paired by exact Id; one account with the same id and the same secrets is
    /// enough.
    /// </summary>
    private static bool HasMatchingAccountSecrets(LiveExecutionAccountRequest account, LiveSessionStartRequest other)
        => other.ExecutionAccounts.Any(item => item.Id == account.Id && HaveSameSecrets(account.BrokerVenueOptions, item.BrokerVenueOptions));

    private static bool HasMatchingDataFeedSecrets(LiveDataFeedRequest feed, LiveSessionStartRequest other)
        => other.DataFeeds.Any(item => item.Id == feed.Id
            && HaveSameSecrets(feed.VenueOptions, item.VenueOptions)
            && HaveSameSecrets(feed.HistoricalVenueOptions, item.HistoricalVenueOptions));

    /// <summary>Secrets compare ordinally; null and blank are the same absent secret.</summary>
    private static bool SecretEquals(string? left, string? right)
        => string.IsNullOrWhiteSpace(left) ? string.IsNullOrWhiteSpace(right) : string.Equals(left, right, StringComparison.Ordinal);

    /// <summary>
    /// A blank value yields the saved value, which may itself be null.
    /// </summary>
    private static string? CoalesceSecret(string? value, string? saved) => string.IsNullOrWhiteSpace(value) ? saved : value;

    /// <summary>Ids compare trimmed and without case; null and blank are the same.</summary>
    private static bool SameId(string? left, string? right)
        => string.Equals(left?.Trim() ?? string.Empty, right?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike SameId, case matters here; only surrounding spaces are ignored.
    /// </summary>
    private static bool SameValue(string? left, string? right)
        => string.Equals(left?.Trim() ?? string.Empty, right?.Trim() ?? string.Empty, StringComparison.Ordinal);

    private static SimulationVenueOptions? CloneSimulation(SimulationVenueOptions? options)
        => options is null ? null : WelvoroJsonSerializer.Deserialize<SimulationVenueOptions>(WelvoroJsonSerializer.Serialize(options, ReadOptions), ReadOptions);

    /// <summary>
    /// Length and last-write ticks serve as the file's stamp; a rewrite that keeps both is not seen
    /// as a change.
    /// </summary>
    private static LiveSettingsFileStamp CreateFileStamp(string path)
    {
        var file = new FileInfo(path);
        return new LiveSettingsFileStamp(path, file.Length, file.LastWriteTimeUtc.Ticks);
    }

    /// <summary>
    /// Names sort without case; equal names then sort by id ordinally, so the order is the same on
    /// every load.
    /// </summary>
    private static int CompareRecords(LiveSavedSettingRecord left, LiveSavedSettingRecord right)
    {
        var byName = StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
        return byName != 0 ? byName : string.CompareOrdinal(left.Id, right.Id);
    }

    /// <summary>A record without an id takes its file's name.</summary>
    private static LiveSavedSettingRecord NormalizeRecord(LiveSavedSettingRecord record, string fileId)
        => !string.IsNullOrWhiteSpace(record.Id)
            ? record
            : new LiveSavedSettingRecord
            {
                Id = fileId,
                Type = record.Type,
                Name = record.Name,
                CreatedAtUtc = record.CreatedAtUtc,
                UpdatedAtUtc = record.UpdatedAtUtc,
                Session = record.Session,
                Portfolio = record.Portfolio,
                Children = record.Children,
            };

    /// <summary>
    /// A missing file or a root that is not an object gives an empty set of bindings; text that is
    /// not JSON makes JsonNode.Parse throw.
    /// </summary>
    private JsonObject LoadCredentialBindings()
        => File.Exists(CredentialBindingsPath) && JsonNode.Parse(File.ReadAllText(CredentialBindingsPath)) is JsonObject bindings
            ? bindings
            : new JsonObject();

    /// <summary>
    /// Convert.ToHexString gives 64 upper-case hex digits for the UTF-8 bytes.
    /// </summary>
    private static string ComputeHash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Blank ids become null before TradingVenueIds.Normalize is called.
    /// </summary>
    private static string? NormalizeId(string? id) => string.IsNullOrWhiteSpace(id) ? null : TradingVenueIds.Normalize(id);

    private static bool HasCredentialMaterial(JsonObject node)
        => LegacyPlaintextCredentialPropertyNames.Any(name => !string.IsNullOrWhiteSpace(GetString(node, name)));

    /// <summary>
    /// A binding is needed when the id normalizes to a value and the binding property is absent or
    /// JSON null; a present but non-object value does not count as needed.
    /// </summary>
    private static bool NeedsCredentialBinding(JsonObject session, (string IdKey, string BindingKey) keys)
        => NormalizeId(GetString(session, keys.IdKey)) != null && session[keys.BindingKey] == null;

    private static bool HasCredentialBinding(JsonObject session, (string IdKey, string BindingKey) keys)
        => session[keys.BindingKey] is JsonObject;

    /// <summary>
    /// A node is a binding when it has an id and holds either plaintext material or the
    /// Catalog.qw() value.
    /// </summary>
    private static bool IsCredentialBinding((JsonObject Node, string Label) binding)
        => NormalizeId(GetString(binding.Node, Catalog.aBj())) != null
           && (HasCredentialMaterial(binding.Node) || GetString(binding.Node, Catalog.qw()) != null);

    /// <summary>A binding is referenced once it names a vault credential and holds no plaintext.</summary>
    private static bool IsReferencedBinding((JsonObject Node, string Label) binding)
        => GetString(binding.Node, Catalog.qw()) != null && !HasCredentialMaterial(binding.Node);

    /// <summary>
    /// Nodes that are not objects are left as they are.
    /// </summary>
    private static void ProcessSessionNode(JsonNode? node)
    {
        if (node is JsonObject session)
            NormalizeSessionNode(session);
    }

    private static BrokerCredentialMigrationResult CreateMigrationResult(
        string provider, string profile, string status, bool verified, string settingId, string? errorCode, long? revision)
        => new()
        {
            Provider = provider,
            Profile = profile,
            Status = status,
            Verified = verified,
            SettingId = settingId,
            ErrorCode = errorCode,
            Revision = revision,
        };

    /// <summary>
    /// A result fails only when it is not verified; an error code on a verified result does not
    /// count here.
    /// </summary>
    private static bool IsFailedMigration(BrokerCredentialMigrationResult result) => !result.Verified;

    /// <summary>Property lookup that prefers the exact name and falls back to a case-insensitive match.</summary>
    private static JsonNode? GetNode(JsonObject node, string name)
    {
        // An exact match wins; otherwise the first key that differs only in case is used, in the
        // object's property order.
        if (node.TryGetPropertyValue(name, out var value))
            return value;
        return node.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>
    /// Only case-insensitive matches are checked, so a property with a JSON null value still counts
    /// as present.
    /// </summary>
    private static bool HasProperty(JsonObject node, string name)
        => node.Any(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase));

    private static JsonObject? GetObject(JsonObject node, string name) => GetNode(node, name) as JsonObject;

    private static JsonArray? GetArray(JsonObject node, string name) => GetNode(node, name) as JsonArray;

    /// <summary>
    /// Only JSON string values are returned; numbers, booleans and objects give null.
    /// </summary>
    private static string? GetString(JsonObject node, string name)
        => GetNode(node, name) is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
