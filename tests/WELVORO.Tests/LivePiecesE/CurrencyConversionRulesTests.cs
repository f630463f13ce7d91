using System.Reflection;
using System.Runtime.CompilerServices;
using OpenAPI.Net;
using WELVORO.Api.Services;
using WELVORO.Core.Models;
using WELVORO.Engine;
using Xunit;

namespace WELVORO.Tests.LivePiecesE;

/// <summary>
/// The rules of LiveTradingService.CurrencyConversion and the quote series it builds on: which
/// buffered spots become the conversion source's seed quotes, and how spots and quotes are kept.
/// </summary>
public sealed class CurrencyConversionRulesTests
{
    private static readonly Symbol EurUsd = Symbol.Parse("EURUSD");
    private static readonly DateTime Start = new(2026, 3, 2, 12, 0, 0, DateTimeKind.Utc);

    private static ProtoOASpotEvent Spot(long symbolId, DateTime at, long? bid = null, long? ask = null)
    {
        var spot = new ProtoOASpotEvent { SymbolId = symbolId, Timestamp = new DateTimeOffset(at).ToUnixTimeMilliseconds() };
        if (bid.HasValue) spot.Bid = (ulong)bid.Value;
        if (ask.HasValue) spot.Ask = (ulong)ask.Value;
        return spot;
    }

    private static Type Nested(string name) => typeof(LiveTradingService).GetNestedType(name, BindingFlags.NonPublic)!;

    private static object Invoke(object? target, string method, params object?[] args)
    {
        try
        {
            return typeof(LiveTradingService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!
                .Invoke(target, args)!;
        }
        catch (TargetInvocationException ex) { throw ex.InnerException!; }
    }

    private static void Set(object target, string property, object? value) => target.GetType().GetProperty(property)!.SetValue(target, value);

    private static T Get<T>(object target, string property) => (T)target.GetType().GetProperty(property)!.GetValue(target)!;

    [Fact]
    public void BufferedSpots_UpToTheStart_SeedTheRunAndTheRestWaitForReplay()
    {
        var config = new SymbolConfig { Symbol = EurUsd, ExecutionAccountId = "acct", InstrumentId = "eurusd-fx", DataResolution = Timeframe.Minute };
        var source = Activator.CreateInstance(Nested("CurrencySource"), nonPublic: true)!;
        Set(source, "SymbolId", 7L);
        Set(source, "Buffering", true);
        Set(source, "SymbolConfig", config);
        Set(source, "Accumulator", new LiveTradingService.SpotQuoteConverter(EurUsd, TimeSpan.FromHours(1)));

        // Another symbol's spot is ignored; the bid alone gives no quote yet; the ask completes it.
        Invoke(null, "BufferSpotEvent", source, Spot(8, Start.AddMinutes(-3), 110_000, 110_010));
        Invoke(null, "BufferSpotEvent", source, Spot(7, Start.AddMinutes(-3), bid: 108_000));
        Assert.False(Get<TaskCompletionSource<Tick>>(source, "FirstQuote").Task.IsCompleted);
        Invoke(null, "BufferSpotEvent", source, Spot(7, Start.AddMinutes(-2), ask: 108_020));
        Invoke(null, "BufferSpotEvent", source, Spot(7, Start.AddMinutes(1), 109_000, 109_020));
        Assert.Equal(3, Get<System.Collections.IList>(source, "Buffered").Count);
        Assert.Equal(Start.AddMinutes(-2), Get<TaskCompletionSource<Tick>>(source, "FirstQuote").Task.Result.Timestamp);

        var graph = Activator.CreateInstance(Nested("CurrencyGraph"), nonPublic: true)!;
        Get<System.Collections.IList>(graph, "Sources").Add(source);
        Get<System.Collections.IList>(graph, "Routes").Add(new CurrencyConversionRouteConfig
        {
            Id = "eur-usd", FromCurrency = "EUR", ToCurrency = "USD", InstrumentId = "EURUSD-FX",
            Symbol = EurUsd, SourceResolution = Timeframe.Minute, Direction = default, MaxQuoteAge = TimeSpan.FromMinutes(5),
        });
        var session = Activator.CreateInstance(Nested("LiveSessionEntry"), nonPublic: true)!;
        Set(session, "CurrencyGraph", graph);
        var run = new BacktestConfig(AlgorithmDispatchMode.SequentialOnBar) { StartDate = Start, EndDate = Start.AddDays(1), PrimaryInstrumentId = "main", ExecutionAccounts = [] };

        var built = (BacktestConfig)Invoke(RuntimeHelpers.GetUninitializedObject(typeof(LiveTradingService)), "BuildBacktestConfig", session, run);

        // Only the quote at or before the start seeds the run; replay resumes after it.
        var seed = Assert.Single(Get<List<Tick>>(graph, "SeedQuotes"));
        Assert.Equal(Start.AddMinutes(-2), seed.Timestamp);
        Assert.Equal(1.08m, seed.BidPrice);
        Assert.Equal(Start.AddMinutes(-2), Get<DateTime?>(source, "LastAppliedAt"));
        Assert.Same(config, Assert.Single(built.Symbols));
        Assert.Single(built.CurrencyConversionRoutes);
        Assert.Equal(Start, Get<DateTime>(graph, "StartUtc"));
    }

    [Fact]
    public void SpotConverter_CarriesTheOtherSideButDropsACrossedOrStaleQuote()
    {
        var converter = new LiveTradingService.SpotQuoteConverter(EurUsd, TimeSpan.FromSeconds(30));

        Assert.Null(converter.ToTick(Spot(7, Start, bid: 108_000)));
        var quote = converter.ToTick(Spot(7, Start.AddSeconds(5), ask: 108_020))!;
        Assert.Equal((1.08m, 1.0802m), (quote.BidPrice, quote.AskPrice));

        // A new bid above the carried ask crosses the quote: no tick, though the bid is kept.
        Assert.Null(converter.ToTick(Spot(7, Start.AddSeconds(10), bid: 108_030)));
        // The ask seen at +5 s is 40 s old at +45 s, older than the 30 s allowed.
        Assert.Null(converter.ToTick(Spot(7, Start.AddSeconds(45), bid: 108_010)));
        Assert.NotNull(converter.ToTick(Spot(7, Start.AddSeconds(46), ask: 108_040)));
    }

    [Fact]
    public void QuoteSeries_KeepsTheFirstAndLatestQuoteOfAMinute()
    {
        var series = new LiveTradingService.DerivedQuoteSeries(EurUsd, Timeframe.Minute);
        Tick At(int seconds, decimal bid) => Tick.Quote(EurUsd, Start.AddSeconds(seconds), bid, bid + 0.0002m, 1L, 1L, null, null, 1, 1L);

        series.AddTick(At(5, 1.08m));
        series.AddTick(At(20, 1.081m));
        series.AddTick(At(40, 1.082m));
        series.AddTick(At(40, 1.083m));
        series.AddTick(At(65, 1.084m));

        Assert.Equal([5, 40, 65], series.Quotes.Select(tick => (int)(tick.Timestamp - Start).TotalSeconds));
        Assert.Equal(1.083m, series.Quotes[1].BidPrice);
    }
}
