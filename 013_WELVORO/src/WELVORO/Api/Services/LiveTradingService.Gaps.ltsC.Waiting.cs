using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The members that ltsC's pieces call and that no file declares, which themselves call a
/// member of a piece not yet built (.50's TryConvertSpotPrices and TryReadBidAsk, .42's UpdateSpotTimestamp); this file
/// joins together with those pieces.
/// </summary>
public sealed partial class LiveTradingService
{
    /// <summary>The mid of a spot's bid and ask, once both convert to positive prices.</summary>
    private bool TryGetSpotPrice(LiveSessionEntry session, ProtoOASpotEvent spot, out decimal price)
    {
        price = 0m;
        if (!TryConvertSpotPrices(session, spot, out decimal bid, out decimal ask))
            return false;
        price = (bid + ask) / 2m;
        return true;
    }

    /// <summary>The price an order in direction would take now: the ask for a buy, the bid for a sell, else the last price.</summary>
    private decimal? ResolveOrderPrice(LiveSessionEntry session, OrderDirection direction, DateTime nowUtc)
    {
        if (TryReadBidAsk(session, session.BrokerSymbolId, out decimal bid, out decimal ask))
            return direction == OrderDirection.Buy ? ask : bid;
        return session.ChartSession.LastPrice;
    }

    /// <summary>Puts a converted quote on the session's chart; only the session's own symbol is charted.</summary>
    private void ApplyQuoteUpdate(LiveSessionEntry session, ProtoOASpotEvent spot, bool isPrimary)
    {
        if (!isPrimary || !TryConvertSpotPrices(session, spot, out decimal bid, out decimal ask))
            return;
        lock (session.ChartSession.QuoteLock)
        {
            session.ChartSession.LastBid = bid;
            session.ChartSession.LastAsk = ask;
        }
    }

    /// <summary>A quote of an additional instrument goes to the instrument's execution view, whose own symbol it is.</summary>
    private void A(LiveSessionEntry session, AdditionalInstrument instrument, ProtoOASpotEvent spot, bool isPrimary)
    {
        if (instrument.ExecutionView is { } view)
            UpdateSpotTimestamp(view, spot, isPrimary);
    }
}
