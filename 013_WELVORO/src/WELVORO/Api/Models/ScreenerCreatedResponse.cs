/*
 * Returns the id of a screener that has just been created.
 */
namespace WELVORO.Api.Models;

public sealed record ScreenerCreatedResponse
{
    public required string ScreenerId { get; init; }
}
