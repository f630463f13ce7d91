namespace WELVORO.Screener.Models;

/// <summary>
/// Bundle the UI row-id with an <c>AL[N]</c> link-color swatch id (record).
/// </summary>
public sealed record ColorLinkSpec
{
    /// <summary>user-spec ticker text written to the link bus</summary>
    public required string RowId { get; init; }
    /// <summary>1..10</summary>
    public required int LinkColorId { get; init; }
}
