/*
 * Checks that ChartIndicatorSeriesBuilder can build a custom indicator supplied by a plugin loaded
 * at host start, with this test assembly serving as the plugin. The test copies the assembly and a
 * manifest into a temp folder, points the host's watched plugin folders at it, and asks for series
 * over three daily bars. TwoCloseAverage is the indicator the plugin provides.
 */
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Models;
using WELVORO.Indicators;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.Chart7;

/// <summary>A plugin indicator: the mean of the last two closes, ready from the second.</summary>
public sealed class TwoCloseAverage() : IndicatorBase("TwoCloseAverage", warmUpPeriod: 2)
{
    /// <summary>
    /// Starts at zero, so the first computed value is half the first close; the warm-up of 2 keeps
    /// that value out of the series.
    /// </summary>
    private decimal previous;

    protected override void ComputeNextValue(decimal value)
    {
        // With closes 10 and 12, this gives 11 before 12 becomes the new previous value.
        Current = (previous + value) / 2m;
        previous = value;
    }
}

public sealed class ChartIndicatorSeriesTests
{
    [Fact]
    public async Task A_loaded_plugins_indicator_is_built_over_the_bars_and_an_unknown_type_is_reported_unavailable()
    {
        // This test assembly, which holds TwoCloseAverage, is the plugin the start loads.
        var folder = Directory.CreateTempSubdirectory("chart-plugins-").FullName;
        // The copy is named ChartIndicators.dll, and the manifest below names that file as the
        // entry assembly.
        File.Copy(typeof(TwoCloseAverage).Assembly.Location, Path.Combine(folder, "ChartIndicators.dll"));
        File.WriteAllText(Path.Combine(folder, "ChartIndicators.ammplugin.json"), "{\"pluginId\":\"ChartIndicators\",\"entryAssembly\":\"ChartIndicators.dll\"}");
        // The command-line argument sets entry 0 of the watched plugin folders to the temp folder.
        await using var api = await ApiHost.StartAsync("--Plugins:WatchedFolders:0=" + folder);
        var loader = api.App.Services.GetRequiredService<PluginAlgorithmLoader>();
        var symbol = new Symbol("btc/usdt", AssetClass.Crypto, Market.Binance);
        var start = new DateTime(2026, 1, 5, 0, 0, 0, DateTimeKind.Utc);
        // Three daily bars closing at 10, 12 and 16, with open, high, low and close all equal.
        var bars = new[] { 10m, 12m, 16m }
            .Select((close, day) => new Bar(symbol, start.AddDays(day), close, close, close, close, 1L, Timeframe.Daily, 0L, null, null))
            .ToList();
        // One display bar per bar, so display indexes match bar positions.
        var display = bars.Select(bar => BarDto.FromBar(bar, Timeframe.Daily)).ToList();
        ChartIndicatorDefinition Indicator(string id, string type) => new() { Id = id, Type = ChartIndicatorType.Custom, CustomType = type };

        // "twocloseaverage" names the plugin type in a different case. "nosuch" names nothing, and
        // the third request has no custom type at all.
        var result = ChartIndicatorSeriesBuilder.BuildAvailable(
            [Indicator("avg", "twocloseaverage"), Indicator("other", "nosuch"), new() { Id = "blank", Type = ChartIndicatorType.Custom }],
            bars, display, pluginLoader: loader);

        var series = Assert.Single(result.Series);
        Assert.Equal("avg", series.IndicatorId);
        // Index 0 falls in the warm-up. After that, (10+12)/2 gives 11 and (12+16)/2 gives 14.
        Assert.Equal([(1, 11m), (2, 14m)], series.Points.Select(point => (point.DisplayBarIndex, point.Value)));
        // Only "other" is listed as unavailable; the blank request produces neither a series nor
        // an entry here.
        var unavailable = Assert.Single(result.Unavailable);
        Assert.Equal("other", unavailable.IndicatorId);
        // Build throws where BuildAvailable would only list the indicator as unavailable.
        Assert.Throws<InvalidOperationException>(() => ChartIndicatorSeriesBuilder.Build([Indicator("other", "nosuch")], bars, display, pluginLoader: loader));
    }
}
