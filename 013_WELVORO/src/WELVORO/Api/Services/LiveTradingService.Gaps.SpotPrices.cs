using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// A spot's mid price and an order's current price, read through TryConvertSpotPrices and
/// TryReadBidAsk.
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
}
