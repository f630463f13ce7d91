/*
 * Accumulates trade prints into one volume profile per trading date, ordered by date, skipping
 * dates before the first trading date. The calendar supplies session and regular-hours bounds when
 * a session is first created. Total volume counts every print, but the price profiles only take
 * unfiltered prints with a known aggressor side.
 */
using WELVORO.Core.MarketData;

namespace WELVORO.Data.OrderFlow;

public sealed class OrderFlowSessionProfileBuilder
{
    private readonly SortedDictionary<DateOnly, OrderFlowSessionProfile> _sessions = [];
    private readonly IOrderFlowSessionCalendar _calendar;
    private readonly Func<decimal, decimal> _cellPrice;
    private readonly DateOnly _firstTradingDate;

    public OrderFlowSessionProfileBuilder(IOrderFlowSessionCalendar calendar, Func<decimal, decimal> cellPrice, DateOnly firstTradingDate)
    {
        _calendar = calendar;
        _cellPrice = cellPrice;
        _firstTradingDate = firstTradingDate;
    }

    /// <summary>
    /// Lets a date appear in Sessions even if it never receives a print.
    /// </summary>
    public void EnsureSession(DateOnly tradingDate)
    {
        if (tradingDate >= _firstTradingDate && !_sessions.ContainsKey(tradingDate))
            _sessions[tradingDate] = CreateSessionProfile(tradingDate);
    }

    public void Add(in OrderFlowClassifiedPrint print)
    {
        if (print.TradingDate < _firstTradingDate) return;
        OrderFlowSessionProfile session;
        if (!_sessions.TryGetValue(print.TradingDate, out session!))
            _sessions[print.TradingDate] = session = CreateSessionProfile(print.TradingDate);

        session.Volume += print.Quantity;
        // Regular hours are half-open: a print at exactly the end time falls outside. A session
        // without regular hours never counts as in them.
        var inRth = session.RthStartUtc is { } rthBegin && session.RthEndUtc is { } rthEnd && print.TimeUtc >= rthBegin && print.TimeUtc < rthEnd;
        if (inRth) session.RthVolume += print.Quantity;
        // Filtered or unknown-side prints still count toward the session and regular-hours volume
        // totals above.
        if (print.Filtered || print.Side == TradeAggressor.Unknown) return;
        var price = _cellPrice(print.Print.Price);
        AggregateInto(session.Profile, price, in print);
        if (inRth) AggregateInto(session.RthProfile, price, in print);
    }

    /// <summary>
    /// Returns a new list on each call, ordered by trading date.
    /// </summary>
    public IReadOnlyList<OrderFlowSessionProfile> Sessions => [.. _sessions.Values];

    private OrderFlowSessionProfile CreateSessionProfile(DateOnly date)
    {
        var rth = _calendar.RegularHoursUtc(date);
        return new OrderFlowSessionProfile
        {
            TradingDate = date,
            StartUtc = _calendar.SessionStartUtc(date),
            EndUtc = _calendar.SessionEndUtc(date),
            RthStartUtc = rth?.Start,
            RthEndUtc = rth?.End,
        };
    }

    private static void AggregateInto(SortedDictionary<decimal, OrderFlowCell> profile, decimal price, in OrderFlowClassifiedPrint print)
    {
        if (!profile.TryGetValue(price, out var cell))
            profile[price] = cell = new() { Price = price };
        cell.Trades++;
        // A buy aggressor lifts the ask, so its quantity goes to AskVolume; a sell hits the bid.
        // Trades still counts each print.
        if (print.Side == TradeAggressor.Buy) cell.AskVolume += print.Quantity;
        else if (print.Side == TradeAggressor.Sell) cell.BidVolume += print.Quantity;
    }
}
