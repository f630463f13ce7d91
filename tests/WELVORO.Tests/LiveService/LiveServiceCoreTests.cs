/*
 * Drives ArchiveCache.GetOrLoadAsync with a loader that counts its calls and stays pending on a
 * TaskCompletionSource. Two requests for the same key therefore overlap while the load is in
 * flight. The first caller receives the loaded window, the second is marked as served from the
 * cache, and the counter ends at one. A key whose source is blank comes back with a null window.
 */
using Backtesting;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using Xunit;

namespace WELVORO.Tests.LiveService;

/// <summary>The bar-archive cache of the live service: one load per series, shared by its callers.</summary>
public sealed class LiveServiceCoreTests
{
    /// <summary>
    /// Only the source differs between calls; every other field of the key is fixed.
    /// </summary>
    private static ArchiveBarSeriesKey Key(string source) => new(
        source, BarSeriesVariant.Raw, new Symbol("EURUSD", default, default), "venue", Timeframe.Minute,
        default(BarPeriodAlignment), new DateTime(2026, 1, 1), new DateTime(2026, 1, 2), new DateTime(2026, 1, 2), 1);

    [Fact]
    public async Task ArchiveCache_SharesOneLoadBetweenCallersAndSkipsADisabledArchive()
    {
        using var cache = new ArchiveCache(4, 4, null, null);
        var loads = 0;
        var release = new TaskCompletionSource<BarWindow>();
        // Interlocked keeps the count exact if the cache calls the loader from more than one
        // thread.
        Task<BarWindow> Load(CancellationToken _) { Interlocked.Increment(ref loads); return release.Task; }

        var first = cache.GetOrLoadAsync(Key("archive"), Load, CancellationToken.None);
        var second = cache.GetOrLoadAsync(Key("archive"), Load, CancellationToken.None);
        var window = new BarWindow([], [], null!, [], DateTime.UtcNow, 0);
        // The window is released only after both requests are issued, so neither can complete
        // before the other starts.
        release.SetResult(window);

        Assert.Same(window, (await first).Window);
        Assert.True((await second).FromCache);
        Assert.Equal(1, loads);
        Assert.Null((await cache.GetOrLoadAsync(Key(" "), Load, CancellationToken.None)).Window);
    }
}
