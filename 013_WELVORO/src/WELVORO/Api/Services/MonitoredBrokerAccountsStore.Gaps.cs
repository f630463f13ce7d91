using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;

namespace WELVORO.Api.Services;

/// <summary>
/// The roster's file (schema version and accounts, camel-case JSON in the data folder), the lock
/// every read and write holds, and its writer.
/// </summary>
public sealed partial class MonitoredBrokerAccountsStore
{
    public const string FileName = "monitored-broker-accounts.json";

    private static readonly JsonSerializerOptions RosterJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private object Gate { get; } = new();

    public MonitoredBrokerAccountsStore(WelvoroConfiguration configuration, Func<DateTime>? utcNow = null)
    {
        _path = Path.Combine(Path.GetFullPath(configuration.DataFolder ?? AppContext.BaseDirectory), FileName);
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>Every monitored account, in key order (the fleet's monitored-account list).</summary>
    public IReadOnlyList<MonitoredBrokerAccountRecord> GetAll()
    {
        lock (Gate) return GetCache().Values.OrderBy(record => record.AccountKey, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Turns an account's monitoring on, keeping the time it was first enabled, or off; the roster
    /// is rewritten. Null when the key does not parse.
    /// </summary>
    public MonitoredBrokerAccountRecord? SetEnabled(string accountKey, bool enabled)
    {
        if (!LiveAccountKey.TryParse(accountKey, out var providerId, out var accountMode, out var accountId))
            return null;
        var key = LiveAccountKey.Build(providerId, accountMode == LiveBrokerAccountModes.Paper, accountId);
        lock (Gate)
        {
            var records = GetCache();
            records.TryGetValue(key, out var existing);
            if (enabled)
                records[key] = existing ?? new MonitoredBrokerAccountRecord(key, providerId, accountMode, accountId, null, null, _utcNow(), null);
            else
                records.Remove(key);
            Persist(records);
            return existing ?? (enabled ? records[key] : new MonitoredBrokerAccountRecord(key, providerId, accountMode, accountId, null, null, default, null));
        }
    }

    /// <summary>A profile or account identity compares trimmed; blank is no identity.</summary>
    private static string? NormalizeIdentity(string? identity, bool isPaper) =>
        string.IsNullOrWhiteSpace(identity) ? null : identity.Trim();

    /// <summary>Rewrites the whole roster; the cache already holds the records.</summary>
    private void Persist(Dictionary<string, MonitoredBrokerAccountRecord> records)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var document = new StoreDocument
        {
            SchemaVersion = SchemaVersion,
            Accounts = records.Values.Select(record => new StoredAccount
            {
                AccountKey = record.AccountKey,
                AccountProfileId = record.AccountProfileId,
                CredentialCacheAccountId = record.CredentialCacheAccountId,
                EnabledAtUtc = record.EnabledAtUtc,
                InteractiveBrokersConnection = record.InteractiveBrokersConnection
            }).ToList()
        };
        OwnerOnlyAtomicFile.WriteAllText(_path, JsonSerializer.Serialize(document, RosterJson));
    }

    private sealed class StoreDocument
    {
        public int SchemaVersion { get; init; }
        public List<StoredAccount> Accounts { get; init; } = [];
    }

    private sealed class StoredAccount
    {
        public string? AccountKey { get; init; }
        public string? AccountProfileId { get; init; }
        public long? CredentialCacheAccountId { get; init; }
        public DateTime EnabledAtUtc { get; init; }
        public MonitoredIBConnection? InteractiveBrokersConnection { get; init; }
    }
}
