/*
 * Checks that HistoricalQuoteProvider quotes only from ticks at or before the requested time. The
 * nested TickLoader serves a fixed tick array filtered to the half-open range [startDate, endDate)
 * and supports no bar loads. It reports the first and last ticks' timestamps as its available
 * range, so the array has to be non-empty and in time order.
 */
using System.Runtime.CompilerServices;
using App.Marketdata;
using App.Memory;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Xunit;

namespace WELVORO.Tests.Simulation;

public class HistoricalQuoteProviderTests
{
    private static readonly DateTime Open = new(2024, 3, 5, 14, 30, 0, DateTimeKind.Utc);

    private sealed class TickLoader(params Tick[] ticks) : IDataLoader
    {
        public async IAsyncEnumerable<Tick> LoadTicksAsync(Symbol symbol, DateTime startDate, DateTime endDate, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // A tick stamped exactly at endDate is excluded.
            foreach (var tick in ticks.Where(tick => tick.Timestamp >= startDate && tick.Timestamp < endDate))
                yield return tick;
            // The await makes this an async iterator; no real I/O happens.
            await Task.CompletedTask;
        }

        public IAsyncEnumerable<Bar> LoadDailyBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IAsyncEnumerable<Bar> LoadSecondBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IAsyncEnumerable<Bar> LoadMinuteBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public bool HasData(Symbol symbol, Timeframe timeframe, DateTime date) => true;
        /// <summary>
        /// Reads the first and last elements, so an empty tick array would throw here.
        /// </summary>
        public (DateTime? Start, DateTime? End) GetAvailableDateRange(Symbol symbol, Timeframe timeframe) => (ticks[0].Timestamp, ticks[^1].Timestamp);
    }

    [Fact]
    public void AQuoteBeforeTheFirstTickIsMissingRatherThanALaterPrice()
    {
        var symbol = Symbol.Parse("AAPL");
        // Two trades, at 14:30:30 for 100 and at 14:30:40 for 101.
        var provider = new HistoricalQuoteProvider(new TickLoader(Tick.Trade(symbol, Open.AddSeconds(30), 100m, 10), Tick.Trade(symbol, Open.AddSeconds(40), 101m, 10)));
        var simulated = new SimulatedSymbol(1, "AAPL", "AAPL", "USD", false, 2, 2, null!, null!, 100m, 0.01m, 0m, 0m, 0d, 0d, default);

        // At +10 s no tick has happened yet, so the answer is null rather than the later 100
        // trade.
        Assert.Null(provider.GetQuote(simulated, Open.AddSeconds(10)));
        // At +35 s the latest tick at or before is the +30 s trade, so the bid is 100, not the +40
        // s 101.
        Assert.Equal(100m, provider.GetQuote(simulated, Open.AddSeconds(35))!.Value.Bid);
    }
}
