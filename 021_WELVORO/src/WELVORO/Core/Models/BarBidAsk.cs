/*
 * Immutable value pairing bid-side and ask-side open, high, low, close prices with volumes.
 */
namespace WELVORO.Core.Models;

public readonly record struct BarBidAsk(
    decimal BidOpen, decimal BidHigh, decimal BidLow, decimal BidClose, long BidVolume,
    decimal AskOpen, decimal AskHigh, decimal AskLow, decimal AskClose, long AskVolume);
