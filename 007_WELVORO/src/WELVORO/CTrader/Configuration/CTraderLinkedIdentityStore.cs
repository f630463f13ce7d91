using System.Collections.Concurrent;

namespace WELVORO.CTrader.Configuration;

/// <summary>
/// Process-local registry of linked cTrader identities: the live-verified proofs
/// (<see cref="CTraderLinkedIdentity"/>) keyed by the credential-cache account that admitted them.
/// Nothing secret is held.
/// </summary>
public sealed class CTraderLinkedIdentityStore
{
    private readonly ConcurrentDictionary<long, CTraderLinkedIdentity> _identities = new();

    /// <summary>Returns the linked identities, ordered by credential-cache account id.</summary>
    public IReadOnlyList<CTraderLinkedIdentity> GetIdentities() =>
        _identities.Values.OrderBy(i => i.CredentialCacheAccountId).ToList();
}
