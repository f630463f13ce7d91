/*
 * Keeps saved gateway sessions in an in-memory dictionary, mirrored as one JSON file per key in an
 * "interactive-brokers-auth" folder. The constructor creates the folder and loads every file.
 * Lookups return copies. Save writes the file before updating the cache, and Remove drops both the
 * entry and the file. Every access takes the lock on _cache, and keys come from BuildKey over the
 * gateway URL, account and demo flag.
 */
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// Saved Interactive Brokers gateway sessions, one file a gateway and account in the data folder,
/// cached in memory.
/// </summary>
public sealed partial class InteractiveBrokersAuthStateStore
{
    /// <summary>
    /// Also the lock object for every read, write and file change.
    /// </summary>
    private readonly Dictionary<string, InteractiveBrokersPersistedAuthState> _cache = new(StringComparer.Ordinal);

    static InteractiveBrokersAuthStateStore()
    {
        // Files are written indented and read with the shared options.
        JsonOptions = new System.Text.Json.JsonSerializerOptions(WelvoroJsonSerializer.Options) { WriteIndented = true };
        JsonReadOptions = new System.Text.Json.JsonSerializerOptions(WelvoroJsonSerializer.Options);
    }

    public InteractiveBrokersAuthStateStore(WelvoroConfiguration configuration, ILogger<InteractiveBrokersAuthStateStore> logger)
    {
        _logger = logger;
        // The data folder is resolved to an absolute path before the subfolder is added.
        _directory = Path.Combine(Path.GetFullPath(configuration.DataFolder!), "interactive-brokers-auth");
        Directory.CreateDirectory(_directory);
        // LoadAll runs under the same lock that every other member takes.
        lock (_cache)
            LoadAll();
    }

    public InteractiveBrokersPersistedAuthState? Get(string baseUrl, string accountCode, bool isDemo)
    {
        lock (_cache)
            return _cache.TryGetValue(BuildKey(baseUrl, accountCode, isDemo), out var state) ? Clone(state) : null;
    }

    public IReadOnlyList<InteractiveBrokersPersistedAuthState> GetAll()
    {
        lock (_cache)
            return _cache.Values.Select(Clone).ToList();
    }

    /// <summary>Saves the session under its gateway, account and mode, replacing an earlier one.</summary>
    public void Save(InteractiveBrokersPersistedAuthState state)
    {
        var key = BuildKey(state.BaseUrl, state.AccountCode, state.IsDemo);
        // The stored copy carries the normalized URL and account, for example " du123 " becomes
        // "DU123".
        var snapshot = Clone(state) with
        {
            BaseUrl = NormalizeBaseUrl(state.BaseUrl),
            AccountCode = NormalizeAccountCode(state.AccountCode)
        };
        lock (_cache)
        {
            // The file is written first, so if the write throws the cache keeps its old entry.
            WriteSnapshot(snapshot, key);
            _cache[key] = snapshot;
        }
    }

    /// <summary>Forgets the saved session; false when there was none.</summary>
    public bool Remove(string baseUrl, string accountCode, bool isDemo)
    {
        var key = BuildKey(baseUrl, accountCode, isDemo);
        lock (_cache)
        {
            var path = BuildPath(key);
            // The non-short-circuit | always removes the cache entry and also checks the file; the
            // result is true when either existed.
            var existed = _cache.Remove(key) | File.Exists(path);
            File.Delete(path);
            return existed;
        }
    }

    private string BuildPath(string key) => Path.Combine(_directory, key + ".json");

    /// <summary>
    /// A record with-expression makes a shallow copy; reference-typed members stay shared.
    /// </summary>
    private static InteractiveBrokersPersistedAuthState Clone(InteractiveBrokersPersistedAuthState state) => state with { };

    /// <summary>
    /// Example: a base URL with a trailing slash, upper-case letters and spaces is reduced to
    /// trimmed lower case with no trailing slash.
    /// </summary>
    private static string NormalizeBaseUrl(string baseUrl) => baseUrl.Trim().TrimEnd('/').ToLowerInvariant();

    private static string NormalizeAccountCode(string accountCode) => accountCode.Trim().ToUpperInvariant();
}
