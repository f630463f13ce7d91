using System.Globalization;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.OrderFlow;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Services;

/// <summary>The service's sources, the request's query readers and the response it answers.</summary>
public sealed partial class OrderFlowHistoryService
{
    public OrderFlowHistoryService(IOrderFlowHistorySourceRegistry sources) => _sources = sources;

    /// <summary>The history for the request's provider (or venue) and symbol.</summary>
    public OrderFlowHistoryResponse GetHistory(HttpRequest request)
        => Get(Arg(request.Query, "provider") ?? Arg(request.Query, "venue") ?? string.Empty, Arg(request.Query, "symbol") ?? string.Empty, request.Query, request.HttpContext.RequestAborted);

    private static OrderFlowHistoryResponse Response(string provider, OrderFlowSourceInfo info, OrderFlowHistoryKey parameters, OrderFlowHistoryResult result) => new(
        provider,
        info.Symbol,
        parameters.Timeframe,
        parameters.BarType,
        parameters.DeltaType,
        parameters.VwapReset,
        info,
        result.FromUtc,
        result.ToUtc,
        result.TickSize,
        result.SizeScale,
        result.Bars,
        result.Depth,
        result.LargeTrades,
        result.Sessions,
        result.LargeTradeModeUsed?.ToString(),
        result.LargeTradeThreshold,
        result.PrintsRead,
        result.PrintsInRange,
        result.BooksRead,
        result.Warnings);

    private static OrderFlowHistoryException ArgumentError(string message) => new(400, "invalid_argument", message);

    private static string? Arg(IQueryCollection query, string name)
        => query.TryGetValue(name, out var values) && !string.IsNullOrWhiteSpace(values.ToString()) ? values.ToString().Trim() : null;

    /// <summary>A UTC time from an ISO date or date-time; required.</summary>
    private static DateTime ParseDate(IQueryCollection query, string name)
    {
        var text = Arg(query, name) ?? throw ArgumentError(name + " is required");
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : throw ArgumentError(name + " must be an ISO date or date-time");
    }

    private static T Num<T>(IQueryCollection query, string name, T fallback) where T : struct, IParsable<T>
    {
        var text = Arg(query, name);
        if (text is null) return fallback;
        return T.TryParse(text, CultureInfo.InvariantCulture, out var value) ? value : throw ArgumentError(name + " must be a number");
    }

    private static bool IsFutures(string provider, string symbol) => FuturesChartSessionCalendars.UsesFuturesSessionCalendar(provider);
}

public sealed class OrderFlowHistoryException(int statusCode, string errorCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string ErrorCode { get; } = errorCode;
}

public sealed record OrderFlowHistoryResponse(
    string Provider,
    string Symbol,
    string Timeframe,
    string BarType,
    string DeltaType,
    string VwapReset,
    OrderFlowSourceInfo Source,
    DateTime FromUtc,
    DateTime ToUtc,
    decimal? TickSize,
    long SizeScale,
    IReadOnlyList<OrderFlowBar> Bars,
    IReadOnlyList<OrderFlowDepthBar>? Depth,
    IReadOnlyList<OrderFlowLargeTrade>? LargeTrades,
    IReadOnlyList<OrderFlowSessionProfile>? Sessions,
    string? LargeTradeMode,
    decimal? LargeTradeThreshold,
    long PrintsRead,
    long PrintsInRange,
    long BooksRead,
    IReadOnlyList<string> Warnings);

/// <summary>The order-flow sources a provider serves: a registered source that can serve the symbol, else the provider's recorded ticks and books in the data folder.</summary>
public sealed class OrderFlowHistorySourceRegistry(IEnumerable<IOrderFlowHistorySource> registered, WelvoroConfiguration configuration) : IOrderFlowHistorySourceRegistry
{
    public IReadOnlyList<IOrderFlowHistorySource> Sources { get; } = [.. registered];

    public IOrderFlowHistorySource Resolve(string providerId, string symbol)
    {
        var source = Sources.FirstOrDefault(candidate => string.Equals(candidate.ProviderId, providerId, StringComparison.OrdinalIgnoreCase) && candidate.CanServe(symbol));
        if (source is not null || !TradingVenueIds.TryNormalize(providerId, out var venue))
            return source!;
        var stored = new StoredOrderFlowHistorySource(configuration.DataFolder!, venue);
        return stored.CanServe(symbol) ? stored : null!;
    }
}

/// <summary>The period of a time bar in an order-flow session calendar.</summary>
internal static class OrderFlowSessionBars
{
    /// <summary>The bar of <paramref name="timeframe"/> holding the time: a day is the trading date's session, an intraday bar is counted from the session's start and ends no later than the session.</summary>
    public static (DateTime OpenUtc, DateTime EndExclusiveUtc) GetSession(this IOrderFlowSessionCalendar calendar, DateTime timestampUtc, Timeframe timeframe)
    {
        var date = calendar.TradingDate(timestampUtc);
        var start = calendar.SessionStartUtc(date);
        var end = calendar.SessionEndUtc(date);
        if (!timeframe.IsIntraday)
            return (start, end);
        var length = timeframe.ToTimeSpan().Ticks;
        var open = start.AddTicks((timestampUtc - start).Ticks / length * length);
        var close = open.AddTicks(length);
        return (open, close < end ? close : end);
    }
}
