/*
 * Asks for screener rows to be removed by id, and reports how many were removed.
 */
namespace WELVORO.Api.Models;

public sealed record ScreenerRowsRemoveRequest
{
    public List<string> RowIds { get; init; } = [];
}

public sealed record ScreenerRowsRemovedResponse
{
    public int Removed { get; init; }
}
