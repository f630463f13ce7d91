/*
 * Holds the market commentary topic name as a compile-time string constant.
 */
namespace WELVORO.Platform.Contracts.MarketCommentary;

public static class MarketCommentaryTopics
{
    public const string MarketCommentary = "market-commentary";
}
