/*
 * Turns an order-flow history HTTP request into a query result. Get normalizes the provider and
 * symbol, and ParseQuery checks every query-string option and packs the results into an
 * OrderFlowHistoryRequest inside an OrderFlowHistoryKey. A registered source is then resolved and
 * described, and OrderFlowHistoryQuery.Run produces the data that Response shapes for the caller.
 * Bad parameters surface as errors built by ArgumentError, a missing source becomes a 404
 * OrderFlowHistoryException and an oversized range a 400. BuildSessionBounds supplies the pair of
 * functions that map a timestamp to its bar's open and exclusive end, chosen by the tick, futures
 * and daily cases.
 */
using WELVORO.Api.Models;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.OrderFlow;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Services;

public sealed partial class OrderFlowHistoryService
{
    /// <summary>
    /// Registry consulted once per request to find the source for the normalized provider and
    /// symbol pair.
    /// </summary>
    private readonly IOrderFlowHistorySourceRegistry _sources;

    /// <summary>
    /// Upper bound for ticksByLevel; values from 1 through this are accepted.
    /// </summary>
    public const int MaxTicksPerLevel = 1000;

    /// <summary>
    /// The query is parsed before any source lookup, so bad parameters fail without touching the
    /// registry.
    /// </summary>
    public OrderFlowHistoryResponse Get(string provider, string symbol, IQueryCollection query, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(provider))
        {
            throw ArgumentError("Order-flow history requires a provider. Connect the chart tab to a live account or requested data provider.");
        }
        if (string.IsNullOrWhiteSpace(symbol))
        {
            throw ArgumentError("symbol is required");
        }

        // Provider is trimmed and lower-cased so the lookup and the response see one spelling,
        // while symbol is only trimmed and keeps its case.
        provider = provider.Trim().ToLowerInvariant();
        symbol = symbol.Trim();
        var parameters = ParseQuery(query, symbol, provider);
        // A missing source and a source that cannot describe the symbol report the same 404
        // source_not_found error.
        var source = _sources.Resolve(provider, symbol)
            ?? throw new OrderFlowHistoryException(404, "source_not_found", $"No order-flow history source is registered for provider '{provider}' symbol '{symbol}'.");
        var info = source.Describe(symbol)
            ?? throw new OrderFlowHistoryException(404, "source_not_found", $"No order-flow history source is registered for provider '{provider}' symbol '{symbol}'.");
        OrderFlowHistoryResult result;
        // Only these two exception types are translated: a too-large range becomes a 400 with code
        // range_too_large, other argument errors reuse their message through ArgumentError, and
        // anything else propagates.
        try
        {
            result = OrderFlowHistoryQuery.Run(source, info, parameters.Request, cancellationToken);
        }
        catch (OrderFlowRangeTooLargeException ex)
        {
            throw new OrderFlowHistoryException(400, "range_too_large", ex.Message);
        }
        catch (ArgumentException ex)
        {
            throw ArgumentError(ex.Message);
        }

        return Response(provider, info, parameters, result);
    }

    /// <summary>
    /// Reads each option, using a default when it is absent and rejecting unknown or out-of-range
    /// values with ArgumentError. The order of the checks matters because later ones depend on the
    /// resolved bar type and timeframe.
    /// </summary>
    internal static OrderFlowHistoryKey ParseQuery(IQueryCollection query, string symbol, string provider)
    {
        var from = ParseDate(query, "from");
        var to = ParseDate(query, Resources.ProviderCatalog.aFo());
        // An empty or reversed range is refused, and equal from and to counts as empty.
        if (to <= from)
        {
            throw ArgumentError(Resources.ProviderCatalog.aUj());
        }

        // A missing barType defaults to time, and the value is lower-cased so matching ignores
        // case.
        var unit = (Arg(query, "barType") ?? "time").ToLowerInvariant();
        OrderFlowBarType barType;
        if (unit == "time")
        {
            barType = OrderFlowBarType.Time;
        }
        else if (unit == Resources.ProviderCatalog.bM())
        {
            barType = OrderFlowBarType.Volume;
        }
        else
        {
            throw ArgumentError("barType must be 'time'");
        }

        // The default timeframe is 1d; an ArgumentException from Timeframe.Parse is rewritten into
        // a message listing the accepted units.
        var timeframeText = Arg(query, "timeframe") ?? "1d";
        Timeframe timeframe;
        try
        {
            timeframe = Timeframe.Parse(timeframeText);
        }
        catch (ArgumentException)
        {
            throw ArgumentError("Unsupported order-flow timeframe '" + timeframeText + "'. Use ticks, seconds, minutes, hours, days, or weeks.");
        }

        // A tick timeframe requested with time bars is promoted to tick bars, which also exempts
        // it from the week and month check below.
        if (barType == OrderFlowBarType.Time && timeframe.IsTick)
        {
            barType = OrderFlowBarType.Tick;
        }
        if (barType == OrderFlowBarType.Time
            && timeframe.Unit is Timeframe.TimeframeUnit.Week or Timeframe.TimeframeUnit.Month)
        {
            throw ArgumentError(Resources.ProviderCatalog.aUm());
        }
        // Day timeframes must be exactly one day whatever the bar type, so 1d passes and 2d is
        // rejected.
        if (timeframe.Unit == Timeframe.TimeframeUnit.Day && timeframe.Value != 1)
        {
            throw ArgumentError(Resources.ProviderCatalog.aUN());
        }

        // ticksByLevel defaults to 1; sizeFilter defaults to 0 and may be any non-negative
        // decimal.
        var ticksByLevel = Num(query, "ticksByLevel", 1);
        if (ticksByLevel < 1 || ticksByLevel > MaxTicksPerLevel)
            throw ArgumentError($"ticksByLevel must be between 1 and {MaxTicksPerLevel}.");
        var sizeFilter = Num(query, "sizeFilter", 0m);
        if (sizeFilter < 0)
            throw ArgumentError(Resources.ProviderCatalog.aUP());
        var deltaTypeText = (Arg(query, "deltaType") ?? "volume").ToLowerInvariant();
        OrderFlowDeltaType deltaType;
        if (deltaTypeText == Resources.ProviderCatalog.aUq())
        {
            deltaType = OrderFlowDeltaType.Volume;
        }
        else if (deltaTypeText == "contracts")
        {
            deltaType = OrderFlowDeltaType.Contracts;
        }
        else
        {
            throw ArgumentError(Resources.ProviderCatalog.aUr());
        }
        // include is a comma-separated flag list with empty entries dropped and blanks trimmed, so
        // " bid_ask,,bars" yields BidAsk | Bars, and a value of only commas leaves None, which
        // falls back to BidAsk.
        OrderFlowHistoryParts include = OrderFlowHistoryParts.None;
        foreach (var token in (Arg(query, "include") ?? "bid_ask").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var part = token.ToLowerInvariant();
            if (part == "bid_ask") include |= OrderFlowHistoryParts.BidAsk;
            else if (part == "bars") include |= OrderFlowHistoryParts.Bars;
            else if (part == Resources.ProviderCatalog.aUT()) include |= OrderFlowHistoryParts.Depth;
            else if (part == Resources.ProviderCatalog.aBr()) include |= OrderFlowHistoryParts.LargeTrades;
            else throw ArgumentError("include contains unsupported part '" + token + "'");
        }
        if (include == OrderFlowHistoryParts.None)
        {
            include = OrderFlowHistoryParts.BidAsk;
        }
        // depthLevels defaults to 20 and must lie within 1..100.
        var depthLevels = Num(query, "depthLevels", 20);
        if (depthLevels < 1 || depthLevels > 100)
            throw ArgumentError("depthLevels must be at least 1 so MBP uses the same backend-selected market snapshot as chart bars.");
        var largeTradeMin = Num(query, "largeTradeMin", 0m);
        if (largeTradeMin < 0)
            throw ArgumentError("largeTradeMin cannot be negative.");
        var largeTradeModeText = (Arg(query, "largeTradeMode") ?? "side").ToLowerInvariant();
        OrderFlowLargeTradeMode largeTradeMode;
        if (largeTradeModeText == "side")
            largeTradeMode = OrderFlowLargeTradeMode.Side;
        else if (largeTradeModeText == "side-aggressive")
            largeTradeMode = OrderFlowLargeTradeMode.SideAggressive;
        else if (largeTradeModeText == "aggressive")
            largeTradeMode = OrderFlowLargeTradeMode.Aggressive;
        else
            throw ArgumentError(Resources.ProviderCatalog.aUY());
        // The two delta thresholds default to 4000 and 2000 and must both be strictly positive;
        // their relative size is not checked.
        var trendDelta = Num(query, "trendDelta", 4000m);
        var reversalDelta = Num(query, "reversalDelta", 2000m);
        if (trendDelta <= 0 || reversalDelta <= 0)
            throw ArgumentError(Resources.ProviderCatalog.aUz());
        var vwapResetText = (Arg(query, "vwapReset") ?? "session").ToLowerInvariant();
        OrderFlowVwapReset vwapReset;
        if (vwapResetText == "session")
            vwapReset = OrderFlowVwapReset.Session;
        else if (vwapResetText == "daily")
            vwapReset = OrderFlowVwapReset.Daily;
        else if (vwapResetText == "never")
            vwapReset = OrderFlowVwapReset.Never;
        else
            throw ArgumentError(Resources.ProviderCatalog.aub());
        // Futures symbols use the CME calendar for their symbol and everything else uses the UTC
        // calendar; the same calendar goes into the request and into BuildSessionBounds.
        var futures = IsFutures(provider, symbol);
        var instrumentSessions = futures
            ? OrderFlowSessionCalendars.CmeForSymbol(symbol)
            : OrderFlowSessionCalendars.Utc;
        var alignment = BuildSessionBounds(futures, symbol, timeframe, instrumentSessions);
        // A tick timeframe is stored as Timeframe.Minute with BarType Tick, and the two alignment
        // functions become BarOpenUtc and BarEndUtc.
        var request = new OrderFlowHistoryRequest
        {
            Symbol = symbol,
            FromUtc = from,
            ToUtc = to,
            Calendar = instrumentSessions,
            BarType = barType,
            Timeframe = timeframe.IsTick ? Timeframe.Minute : timeframe,
            BarOpenUtc = alignment.Item1,
            BarEndUtc = alignment.Item2,
            TicksPerLevel = ticksByLevel,
            SizeFilter = sizeFilter,
            DeltaType = deltaType,
            Include = include,
            DepthLevels = depthLevels,
            LargeTradeMin = largeTradeMin,
            LargeTradeMode = largeTradeMode,
            TrendDelta = trendDelta,
            ReversalDelta = reversalDelta,
            VwapReset = vwapReset
        };
        // Labels echo the resolved choices rather than the raw query text, so a tick timeframe
        // reports "ticks" for both bar type and timeframe.
        var barTypeText = barType == OrderFlowBarType.Volume
            ? Resources.ProviderCatalog.bM()
            : barType == OrderFlowBarType.Tick ? "ticks" : "time";
        var deltaTypeLabel = deltaType == OrderFlowDeltaType.Volume
            ? "volume"
            : Resources.ProviderCatalog.auC();
        // The VWAP reset label is the enum name lower-cased, e.g. Session becomes "session".
        return new OrderFlowHistoryKey(
            request,
            timeframe.IsTick ? "ticks" : timeframe.ToString(),
            barTypeText,
            deltaTypeLabel,
            vwapReset.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Returns open and exclusive-end mappers as closures over the calendars, so each call asks for
    /// the session again. Tick bars map every timestamp to itself, making each tick its own bar.
    /// </summary>
    internal static (Func<DateTime, DateTime>, Func<DateTime, DateTime>) BuildSessionBounds(
        bool futures,
        string symbol,
        Timeframe timeframe,
        IOrderFlowSessionCalendar utcSessions)
    {
        if (timeframe.IsTick)
        {
            return (timestamp => timestamp, timestamp => timestamp);
        }

        var utcCalendar = utcSessions;
        // Non-futures bars, and futures bars that are not daily, take both bounds from the
        // calendar passed in.
        if (!futures)
        {
            return (timestamp => utcCalendar.GetSession(timestamp, timeframe).OpenUtc,
                    timestamp => utcCalendar.GetSession(timestamp, timeframe).EndExclusiveUtc);
        }

        // The exchange calendar is resolved once, when the bounds are built, from the
        // suffix-stripped symbol and today's UTC date, so every later bar reuses that calendar.
        var exchangeCalendar = FuturesChartSessionCalendars.ForSymbol(OrderFlowSessionCalendars.StripSuffix(symbol), DateOnly.FromDateTime(DateTime.UtcNow));
        if (timeframe.Unit != Timeframe.TimeframeUnit.Day)
        {
            return (timestamp => utcCalendar.GetSession(timestamp, timeframe).OpenUtc,
                    timestamp => utcCalendar.GetSession(timestamp, timeframe).EndExclusiveUtc);
        }

        // For daily futures bars, the open comes from the instrument calendar passed in, but the
        // end is the completion of the exchange session's daily bar that holds the timestamp.
        return (timestamp => utcCalendar.GetSession(timestamp, timeframe).OpenUtc,
                timestamp => exchangeCalendar.GetDailyBarCompletionUtc(timestamp));
    }

    /// <summary>
    /// Holds the parsed request plus the normalized text labels for timeframe, bar type, delta type
    /// and VWAP reset that ParseQuery derives for the response.
    /// </summary>
    internal sealed record OrderFlowHistoryKey(
        OrderFlowHistoryRequest Request,
        string Timeframe,
        string BarType,
        string DeltaType,
        string VwapReset);
}
