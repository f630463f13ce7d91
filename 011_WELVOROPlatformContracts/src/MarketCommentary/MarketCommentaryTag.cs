/*
 * One tag on a commentary item: a typed identifier, a direction and a reason.
 */
namespace WELVORO.Platform.Contracts.MarketCommentary;

public sealed class MarketCommentaryTag
{
    public required string Type { get; init; }
    public required string Id { get; init; }
    public required string Direction { get; init; }
    public required string Reason { get; init; }
}
