using System.Collections.Concurrent;
using WELVORO.Core.Configuration;
using WELVORO.Core.Services;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services.Instruments;

/// <summary>The service's settings and the resolver it builds over a market's broker schedule.</summary>
public sealed partial class TradingHoursResolutionService
{
    private readonly ConcurrentDictionary<string, (DateTime FileWatch, MarketSchedule? Schedule, string? Error)> _scheduleCache =
        new(StringComparer.OrdinalIgnoreCase);

    public TradingHoursResolutionService(SymbolPropertiesDatabase symbolDatabase, TradingHoursDefinitionStore hoursStore,
        IOptions<WelvoroConfiguration> welvoroConfigOptions)
    {
        _symbolDatabase = symbolDatabase;
        _hoursStore = hoursStore;
        _welvoroConfigOptions = welvoroConfigOptions;
    }

    /// <summary>Which trading-hours layer decides the instrument's hours, and why.</summary>
    public TradingHoursResolution Describe(string market, string symbol)
        => GetResolverOrThrow(market, out _, out _).Describe(symbol, market);

    /// <summary>
    /// A resolver over the market's schedule file, when the data folder has one. Throws when no data
    /// folder is configured, or when the market's schedule file cannot be read.
    /// </summary>
    private TradingHoursResolver GetResolverOrThrow(string market, out string dataFolder, out string marketName)
    {
        dataFolder = _welvoroConfigOptions.Value.DataFolder
            ?? throw new InvalidOperationException("No data folder is configured, so trading hours cannot be resolved.");
        marketName = market.Trim();
        var schedule = ResolveSchedule(market, out var scheduleFile, out var error);
        if (error is not null)
            throw new InvalidDataException($"The schedule file {scheduleFile} for market '{marketName}' cannot be read: {error}");
        return new TradingHoursResolver(_symbolDatabase, _hoursStore, schedule);
    }
}

/// <summary>Where the data folder keeps the markets' schedule files (market-hours/&lt;market&gt;.json).</summary>
public static class MarketScheduleManifest
{
    public const string StandardSubpath = "market-hours";
}
