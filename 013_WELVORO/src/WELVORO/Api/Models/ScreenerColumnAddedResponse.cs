/*
 * Replies for adding a screener column, with its id, and for removing one, with a flag.
 */
namespace WELVORO.Api.Models;

public sealed record ScreenerColumnAddedResponse
{
    public required string ColumnId { get; init; }
}

public sealed record ScreenerColumnRemovedResponse
{
    public bool Removed { get; init; }
}
