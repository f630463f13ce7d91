/*
 * Credentials are keyed by provider and profile: resolve and status reads are synchronous, while
 * update, disable and migrate writes are asynchronous and each returns a write receipt.
 */
namespace WELVORO.Core.Security;

/// <summary>Durably persists broker credentials and resolves them for connection.</summary>
public interface IBrokerCredentialService
{
    BrokerCredentialPair ResolvePair(string provider, string profile, string? endpoint = null, bool? isDemo = null,
        IReadOnlyList<string>? transportOrigins = null);

    BrokerCredentialStatus GetStatus(string provider, string profile);
    IReadOnlyList<BrokerCredentialStatus> ListProfiles(string provider);

    /// <summary>
    /// The optional endpoint, demo flag and transport origins come after the cancellation token, so
    /// callers setting them must pass the token positionally or use named arguments.
    /// </summary>
    Task<BrokerCredentialWriteReceipt> UpdateAsync(
        string provider, string profile,
        string apiKey, string apiSecret,
        long expectedRevision,
        CancellationToken cancellationToken = default, string? endpoint = null, bool? isDemo = null, IReadOnlyList<string>? transportOrigins = null);

    Task<BrokerCredentialWriteReceipt> DisableAsync(string provider, string profile, long expectedRevision,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a ready credential pair and a source label rather than a separate key and secret.
    /// </summary>
    Task<BrokerCredentialWriteReceipt> MigrateIfAbsentAsync(string provider, string profile,
        BrokerCredentialPair pair, string source,
        CancellationToken cancellationToken = default, string? endpoint = null, bool? isDemo = null,
        IReadOnlyList<string>? transportOrigins = null);
}
