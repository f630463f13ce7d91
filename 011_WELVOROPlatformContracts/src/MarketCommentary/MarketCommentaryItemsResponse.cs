namespace WELVORO.Platform.Contracts.MarketCommentary;

/// <summary>Withdraw request. Scoped to a run (see <see cref="RunId"/>)
/// exactly like publish: withdrawing under a different RunId than the
/// one that published the item reports it as not found. An
/// unknown/already-withdrawn key reports as NotFound.</summary>
public sealed class MarketCommentaryWithdrawRequest
{
    /// <summary>
    /// RunId is required, so every withdrawal is tied to a run just as every publish is.
    /// </summary>
    public required string RunId { get; init; }
    public required IReadOnlyList<MarketCommentaryWithdrawal> Items { get; init; }
}

/// <summary>One withdrawal target, keyed the way the model knows it: by
/// the same caller-assigned <see cref="Key"/> it submitted the curation
/// with. <see cref="Reason"/> is required — every write needs a
/// reason.</summary>
public sealed class MarketCommentaryWithdrawal
{
    public required string Key { get; init; }
    /// <summary>
    /// required only forces Reason to be set, and an empty string still satisfies it.
    /// </summary>
    public required string Reason { get; init; }
}

/// <summary>Result of a withdraw request. Changed/Unchanged/NotFound/
/// Rejected.Count together account for every submitted entry, mirroring
/// the publish response's own accounting invariant.</summary>
public sealed class MarketCommentaryWithdrawResponse
{
    public required long Revision { get; init; }
    /// <summary>
    /// Example: four submitted entries might split as two in Changed, one in NotFound and one in
    /// Rejected.
    /// </summary>
    public required IReadOnlyList<string> Changed { get; init; }
    public required IReadOnlyList<string> Unchanged { get; init; }
    public required IReadOnlyList<string> NotFound { get; init; }
    public required IReadOnlyList<MarketCommentaryRejectedItem> Rejected { get; init; }
}
