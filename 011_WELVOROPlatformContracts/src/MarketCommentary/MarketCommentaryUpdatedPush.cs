namespace WELVORO.Platform.Contracts.MarketCommentary;

/// <summary>Push body of the <c>market-commentary.updated</c> envelope —
/// a thin ping: consumers must re-read the item set.</summary>
public sealed class MarketCommentaryUpdatedPush
{
    /// <summary>Kind of change this push signals.</summary>
    public string Type { get; init; } = "set-changed";
    /// <summary>Store revision after the publish/withdrawal that
    /// emitted this push — the ordering/reconciliation key.</summary>
    public required long Revision { get; init; }
    /// <summary>Ids of items created or materially changed by this
    /// write. Empty when this push signals withdrawals only. Not
    /// pre-filtered to any consumer's configured scope; consumers
    /// apply their own scope before rendering.</summary>
    public required IReadOnlyList<string> ChangedItemIds { get; init; }
    /// <summary>Ids withdrawn by this write.</summary>
    public IReadOnlyList<string> WithdrawnItemIds { get; init; } = [];
}
