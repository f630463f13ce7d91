/*
 * Read view of a book: bid and ask levels as linked lists of AMBookEntry, the best entry on each
 * side, trading status and derived prices. HasBid, HasAsk and HasBothSides let callers check for
 * empty sides before reading BestBid, BestAsk or Midprice.
 */
using System.Collections.Generic;

namespace welvoro.model.api.com.financial.marketdata
{
    public interface AMOrderBook
    {
        LinkedList<AMBookEntry> Bids { get; }
        LinkedList<AMBookEntry> Asks { get; }
        AMBookEntry BestBid { get; }
        AMBookEntry BestAsk { get; }
        InstrumentTradingStatus InstrumentTradingStatus { get; }
        double Midprice { get; }
        double VolumeWeightedMidprice { get; }
        double BidAskSpread { get; }
        bool HasBothSides();
        bool HasBid();
        bool HasAsk();
        long AmountForPrice(double price, SideEnum side);
        double PriceTo(long nUnits, bool average);
    }
}
