/*
 * Checks that CachedDataLoader answers reads inside a preloaded period from memory and sends other
 * reads to the wrapped loader. It also checks that a tick optimization with no ticks loaded is
 * stopped early. CountingLoader stands in for the file loader and counts minute reads, so each
 * assertion can see whether the files were touched.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Services;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Xunit;

namespace WELVORO.Tests.OptimizationApi;

public class CachedDataLoaderTests
{
    private static readonly Symbol Spy = new("SPY", AssetClass.Equity, Market.USA);
    private static readonly DateTime Start = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Serves ten minute bars from Start to Start + 9, filtered inclusively, and counts each call.
    /// </summary>
    private sealed class CountingLoader : IDataLoader
    {
        public int MinuteReads;

        public async IAsyncEnumerable<Bar> LoadMinuteBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The count goes up when enumeration starts, not for each bar, so one read of the
            // range counts once.
            MinuteReads++;
            for (var minute = 0; minute < 10; minute++)
            {
                var time = Start.AddMinutes(minute);
                if (time >= startDate && time <= endDate)
                    yield return new Bar(symbol, time, 100m, 101m, 99m, 100m, 10L, Timeframe.Minute, 0L, null, null);
            }
            await Task.CompletedTask;
        }

        public async IAsyncEnumerable<Tick> LoadTicksAsync(Symbol symbol, DateTime startDate, DateTime endDate, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await Task.CompletedTask;
            yield break;
        }

        /// <summary>
        /// These throw, so any daily or second-bar read in these tests would fail them.
        /// </summary>
        public IAsyncEnumerable<Bar> LoadDailyBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IAsyncEnumerable<Bar> LoadSecondBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public bool HasData(Symbol symbol, Timeframe timeframe, DateTime date) => true;
        public (DateTime? Start, DateTime? End) GetAvailableDateRange(Symbol symbol, Timeframe timeframe) => (Start, Start.AddMinutes(9));
    }

    [Fact]
    public async Task CandidatesInsideThePreloadedPeriodReadMemoryAndOthersTheFiles()
    {
        var files = new CountingLoader();
        var cache = new CachedDataLoader(files, NullLogger<CachedDataLoader>.Instance);
        // A 5-minute preload is still built from minute bars, with one read of the whole period.
        await cache.PreloadAsync([Spy], Start, Start.AddMinutes(9), Timeframe.Minutes(5), CancellationToken.None);
        Assert.Equal(1, files.MinuteReads);

        // A range inside the preload comes from memory with both ends included, and the read count
        // stays at 1.
        var inside = await cache.LoadMinuteBarsAsync(Spy, Start.AddMinutes(2), Start.AddMinutes(4)).ToListAsync();
        Assert.Equal([Start.AddMinutes(2), Start.AddMinutes(3), Start.AddMinutes(4)], inside.Select(bar => bar.Timestamp));
        Assert.Equal(1, files.MinuteReads);

        // Starting a minute before the preload sends the whole request to the files, which gives
        // the second read and all ten bars.
        Assert.Equal(10, (await cache.LoadMinuteBarsAsync(Spy, Start.AddMinutes(-1), Start.AddMinutes(9)).ToListAsync()).Count);
        Assert.Equal(2, files.MinuteReads);
    }

    [Fact]
    public async Task ATickOptimizationWithoutTicksStopsBeforeAnyCandidateRuns()
    {
        var cache = new CachedDataLoader(new CountingLoader(), NullLogger<CachedDataLoader>.Instance);
        // The fake loader yields no ticks, so the preload for Tick holds nothing.
        await cache.PreloadAsync([Spy], Start, Start.AddMinutes(9), Timeframe.Tick, CancellationToken.None);
        // The guard throws before any candidate runs, and its message names the symbol that is
        // missing.
        var error = Assert.Throws<InvalidOperationException>(() => TickSourceOptimizationPolicy.EnsurePreloadedIfTick(Timeframe.Tick, cache, NullLogger.Instance));
        Assert.Contains("SPY", error.Message);
        // A minute timeframe skips the tick check, so no exception is thrown.
        TickSourceOptimizationPolicy.EnsurePreloadedIfTick(Timeframe.Minute, cache, NullLogger.Instance);
    }
}
