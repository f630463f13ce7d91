/*
 * Hands out shared cTrader clients, one per distinct connection identity, and disposes them all
 * when the registry is disposed. Acquire hashes the configuration into an identity key, then under
 * syncRoot either reuses the matching slot or creates a client from a cloned configuration. Each
 * lease carries a callback that decrements its slot's count through Release. Dispose marks the
 * registry disposed, empties the slot table and disposes the clients outside the lock; after that,
 * Acquire throws and Release does nothing.
 */
using WELVORO.CTrader.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace WELVORO.CTrader.Api;

/// <summary>
/// Owns reusable cTrader SDK clients keyed by exact configured connection identity.
/// </summary>
public sealed class CTraderConnectionRegistry : IDisposable
{
    /// <summary>
    /// Pairs one shared client with its count of outstanding leases; the count is only read or
    /// changed while syncRoot is held.
    /// </summary>
    private sealed class ConnectionSlot
    {
        public CTraderClient Client { get; }
        public int LeaseCount { get; set; }
        public ConnectionSlot(CTraderClient client) => Client = client;
    }

    private readonly Func<CTraderConfiguration, CTraderClient> clientFactory;
    private readonly object syncRoot = new();
    /// <summary>
    /// Keys are uppercase hex digests, so plain ordinal comparison is enough.
    /// </summary>
    private readonly Dictionary<string, ConnectionSlot> slots = new(StringComparer.Ordinal);
    private bool disposed;

    internal CTraderConnectionRegistry(Func<CTraderConfiguration, CTraderClient> clientFactory)
    {
        this.clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
    }

    /// <summary>
    /// Builds a deterministic key from endpoint, credential profile, account, and credential fingerprints without exposing secrets.
    /// </summary>
    public static string GetConnectionIdentityKey(CTraderConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Normalization happens before hashing, so a blank host and the matching default host give
        // the same key, as do port null and port 5035.
        var identity = ConnectionIdentity.FromConfiguration(configuration);
        using var buffer = new MemoryStream();
        // Strings are written length-prefixed, which keeps adjacent fields from running together.
        // The inner block disposes the writer, flushing it, before ToArray reads the buffer;
        // leaveOpen keeps the buffer usable.
        using (var writer = new BinaryWriter(buffer, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(configuration.IsDemo);
            writer.Write(identity.Host);
            writer.Write(identity.Port);
            writer.Write(identity.CredentialProfileId);
            writer.Write(identity.CredentialCacheAccountId);
            writer.Write(identity.AccountId);
            writer.Write(identity.ClientIdFingerprint);
            writer.Write(identity.ClientSecretFingerprint);
        }

        // Access and refresh tokens are not part of the key, so configurations that differ only in
        // tokens share one client, built with the first caller's tokens.
        return Convert.ToHexString(SHA256.HashData(buffer.ToArray()));
    }

    /// <summary>
    /// Acquires or creates a protected client and a non-disposable lease with an explicit operational purpose.
    /// </summary>
    public CTraderConnectionLease Acquire(CTraderConnectionPurpose purpose, CTraderConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        if (!Enum.IsDefined(purpose))
        {
            throw new ArgumentOutOfRangeException(nameof(purpose), purpose, "Connection purpose is not supported.");
        }

        // The key is hashed before taking the lock to keep that work out of the critical section.
        var key = GetConnectionIdentityKey(configuration);
        ConnectionSlot entry;

        lock (syncRoot)
        {
            ObjectDisposedException.ThrowIf(disposed, this);

            if (slots.TryGetValue(key, out entry))
            {
                entry.LeaseCount++;
                return Lease(entry, purpose);
            }

            // The factory runs inside the lock, so concurrent callers with the same key cannot
            // create two clients. The clone stops later edits to the caller's object from reaching
            // this client.
            entry = new ConnectionSlot(clientFactory(CloneConfiguration(configuration))) { LeaseCount = 1 };
            slots.Add(key, entry);
            return Lease(entry, purpose);
        }
    }

    /// <summary>
    /// Disposes every protected SDK client owned by this registry; active lease wrappers become inert.
    /// </summary>
    public void Dispose()
    {
        CTraderClient[] clients;
        lock (syncRoot)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            // Distinct ensures that a client instance appearing in several slots is disposed only
            // once. The disposal calls run after the lock is released.
            clients = slots.Values.Select(e => e.Client).Distinct().ToArray();
            slots.Clear();
        }

        for (var i = 0; i < clients.Length; i++)
        {
            clients[i].Dispose();
        }
    }

    private CTraderConnectionLease Lease(ConnectionSlot entry, CTraderConnectionPurpose purpose)
    {
        // The release callback captures the slot itself rather than its key.
        return new CTraderConnectionLease(entry.Client, purpose, () => Release(entry));
    }

    private void Release(ConnectionSlot entry)
    {
        lock (syncRoot)
        {
            if (disposed)
            {
                return;
            }

            // The count never goes below zero, even if release runs more often than acquire.
            if (entry.LeaseCount <= 0)
            {
                return;
            }

            // A slot stays in the table at zero leases, so a later Acquire with the same key
            // reuses its client.
            entry.LeaseCount--;
        }
    }

    /// <summary>
    /// Copies lifecycle settings so outer mutable objects cannot retarget a protected client later.
    /// </summary>
    private static CTraderConfiguration CloneConfiguration(CTraderConfiguration source)
    {
        return new CTraderConfiguration
        {
            CredentialProfileId = source.CredentialProfileId,
            CredentialCacheAccountId = source.CredentialCacheAccountId,
            ClientId = source.ClientId,
            ClientSecret = source.ClientSecret,
            AccessToken = source.AccessToken,
            RefreshToken = source.RefreshToken,
            AccountId = source.AccountId,
            IsDemo = source.IsDemo,
            Host = source.Host,
            Port = source.Port
        };
    }

    private sealed record ConnectionIdentity(
        string Host,
        int Port,
        string CredentialProfileId,
        long CredentialCacheAccountId,
        long AccountId,
        string ClientIdFingerprint,
        string ClientSecretFingerprint)
    {
        public static ConnectionIdentity FromConfiguration(CTraderConfiguration configuration)
        {
            // For example, Host " " with IsDemo true gives DemoHost, and Port 0 or null gives
            // 5035, while Port 443 stays 443. The host is then lowercased.
            var host = string.IsNullOrWhiteSpace(configuration.Host) ? configuration.IsDemo ? CTraderEndpoint.DemoHost : CTraderEndpoint.LiveHost : configuration.Host.Trim();
            var port = configuration.Port is > 0 ? configuration.Port.Value : 5035;
            return new ConnectionIdentity(
                host.ToLowerInvariant(),
                port,
                configuration.CredentialProfileId?.Trim() ?? string.Empty,
                configuration.CredentialCacheAccountId ?? configuration.AccountId,
                configuration.AccountId,
                Fingerprint(configuration.ClientId?.Trim() ?? string.Empty),
                Fingerprint(configuration.ClientSecret?.Trim() ?? string.Empty));
        }

        /// <summary>
        /// Only SHA-256 hex digests of the client id and secret enter the key, not their raw
        /// values.
        /// </summary>
        private static string Fingerprint(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
