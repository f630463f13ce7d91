/*
 * Returns the id of a text row that has just been added to a screener.
 */
namespace WELVORO.Api.Models;

public sealed record ScreenerTextRowAddedResponse
{
    public required string RowId { get; init; }
}
