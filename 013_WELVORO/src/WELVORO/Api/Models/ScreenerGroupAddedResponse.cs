/*
 * Returns the id of a group that has just been added to a screener.
 */
namespace WELVORO.Api.Models;

public sealed record ScreenerGroupAddedResponse
{
    public required string GroupId { get; init; }
}
