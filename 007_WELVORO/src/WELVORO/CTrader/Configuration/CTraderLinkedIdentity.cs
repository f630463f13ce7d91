namespace WELVORO.CTrader.Configuration;

/// <summary>
/// Immutable proof that a credential cache resolved and live-verified a specific
/// cTrader trading account.
///
/// The public cTrader Open API authenticates an application session and the
/// broker account requested after that session is established. A connected
/// application therefore cannot be classified merely by checking whether broker
/// credentials are non-empty; that state is also used for account discovery and
/// OAuth maintenance. The process-local linked registry records this stronger
/// proof for WELVORO broker operations without returning or storing secret material.
/// </summary>
public sealed record CTraderLinkedIdentity
{
    /// <summary>Gets the account selected by the credential-cache specification.</summary>
    public long CredentialCacheAccountId { get; init; }

    /// <summary>Gets the non-secret label emitted for diagnostics.</summary>
    public string Label { get; init; }

    /// <summary>Gets accounts returned by the verified snapshot, or an empty collection.</summary>
    public IReadOnlyList<long> AccountIds { get; init; } = Array.Empty<long>();

    /// <summary>Gets verified account environment flags, or an empty collection.</summary>
    public IReadOnlyDictionary<long, bool> AccountIsDemo { get; init; } = new Dictionary<long, bool>();

    /// <summary>Gets the UTC admission time.</summary>
    public DateTime LinkedAtUtc { get; init; }

    /// <summary>Gets the UTC timestamp of the admitting account snapshot when one exists.</summary>
    public DateTime? AccountsUpdatedAtUtc { get; init; }

    /// <summary>Returns unambiguous WELVORO-live account flags from a verified account response.</summary>
    public static Dictionary<long, bool> VerifiedAccountModes(IEnumerable<ProtoOACtidTraderAccount> accounts) =>
        accounts
            .Where(a => a.CtidTraderAccountId > 0 && a.HasIsLive)
            .GroupBy(a => checked((long)a.CtidTraderAccountId))
            .Where(g => g.All(a => a.IsLive == g.First().IsLive))
            .ToDictionary(g => g.Key, g => !g.First().IsLive);

    /// <summary>
    /// Requires a verified modern account row before an operational client may
    /// trade that account.
    /// </summary>
    public void RequireEnvironment(long accountId, bool isDemo)
    {
        // An account absent from the map is refused rather than given a default mode, and an empty
        // map refuses every account. If the map was built by VerifiedAccountModes, this also
        // covers rows it drops: a non-positive id, no IsLive flag, or duplicate rows that
        // disagree.
        if (!AccountIsDemo.TryGetValue(accountId, out var linkedDemo))
            throw new InvalidOperationException(
                $"Linked cTrader identity does not contain a verified environment for account {accountId}.");

        // Values are demo flags, the inverse of IsLive. For example, a row with IsLive = true is
        // stored as false, so a request with isDemo = true throws here.
        if (linkedDemo != isDemo)
            throw new InvalidOperationException(
                $"Linked cTrader identity for account {accountId} is {(linkedDemo ? "Demo" : "Live")}, but the other environment was requested.");
    }
}
