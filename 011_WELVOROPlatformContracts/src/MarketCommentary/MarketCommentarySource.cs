/*
 * Names one source cited by a commentary item, with its URL.
 */
namespace WELVORO.Platform.Contracts.MarketCommentary;

public sealed class MarketCommentarySource
{
    public required string Name { get; init; }
    public required string Url { get; init; }
}
