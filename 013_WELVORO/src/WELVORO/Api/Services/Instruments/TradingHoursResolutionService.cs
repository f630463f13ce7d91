using WELVORO.Core.Configuration;
using WELVORO.Core.Contracts;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Services;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace WELVORO.Api.Services.Instruments;

/// <summary>
/// Resolves trading-hours definitions against the active data folder.
/// Responsibilities:
/// <list type="bullet">
/// <item>Determining whether a market is open at a given UTC instant
///       (<see cref="GetMarketState"/>).</item>
/// <item>Computing the next state-change instant within a given lookahead.</item>
/// </list>
/// </summary>
public sealed partial class TradingHoursResolutionService
{
    /// <summary>
    /// Maximum lookahead in days for the state-change computation.
    /// </summary>
    public const int MaxDays = 31;

    private readonly SymbolPropertiesDatabase _symbolDatabase;
    private readonly TradingHoursDefinitionStore _hoursStore;
    private readonly IOptions<WelvoroConfiguration> _welvoroConfigOptions;

    /// <summary>Compute the state of a single (market, symbol) pair at <paramref name="nowUtc"/>.</summary>
    public TradingHoursMarketState GetMarketState(string market, string symbol, DateTime nowUtc, TimeSpan lookahead)
    {
        var resolver = GetResolverOrThrow(market, out var dataFolder, out var marketName);
        var layer = resolver.Describe(symbol, market).Layer;
        // Unspecified or Local values are relabelled as UTC without conversion, so the clock
        // reading is taken as already being UTC.
        var now = nowUtc.Kind == DateTimeKind.Utc
            ? nowUtc
            : DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);

        var isOpen = resolver.IsOpen(symbol, market, now);

        // An always-open layer never changes state, so the probe loop is skipped and no next
        // change is reported.
        if (layer == TradingHoursLayer.AlwaysOpen)
            return new TradingHoursMarketState(isOpen, null, layer);

        // Walk forward in 1-minute steps until the open/closed flag flips.
        DateTime? nextChangeUtc = null;
        // Truncates to the whole minute so probes land on minute boundaries, e.g. 09:29:40 gives
        // 09:30:00 as the first probe.
        var probeStart = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
        var horizon = now + lookahead;
        // The horizon is inclusive. Each minute costs one IsOpen call, so a 31-day lookahead is up
        // to 44,640 calls. The result stays null when no flip occurs.
        for (var probe = probeStart.AddMinutes(1); probe <= horizon; probe = probe.AddMinutes(1))
        {
            if (resolver.IsOpen(symbol, market, probe) != isOpen)
            {
                nextChangeUtc = probe;
                break;
            }
        }

        return new TradingHoursMarketState(isOpen, nextChangeUtc, layer);
    }

    private MarketSchedule? ResolveSchedule(string market, out string? scheduleFile, out string? error)
    {
        error = null;
        scheduleFile = null;

        var dataFolder = _welvoroConfigOptions.Value.DataFolder;
        if (string.IsNullOrWhiteSpace(dataFolder))
            return null;

        if (string.IsNullOrWhiteSpace(market))
            return null;

        // Normalise to the direct-child stem (e.g. "NYSE") so subdir paths and
        // stale suffixes are handled uniformly.
        var nameOnly = new string(market.Trim().Where(char.IsLetterOrDigit).ToArray());
        // Input with no letters or digits resolves to no schedule, e.g. "-" strips to empty.
        if (nameOnly.Length == 0)
            return null;

        var path = Path.Combine(dataFolder, MarketScheduleManifest.StandardSubpath, nameOnly + ".json");

        if (!File.Exists(path))
        {
            // The fallback runs only when the standard path has no file.
            path = TradingVenueDataPaths.ResolveMarketSchedulePath(dataFolder, market, null) ?? string.Empty;
            if (path.Length == 0 || !File.Exists(path))
            {
                // Do not cache misses: a file created later must win over
                // this lookup result.
                return null;
            }
        }

        scheduleFile = path;

        var lastWrite = File.GetLastWriteTimeUtc(path);
        // Entries are keyed by the resolved path and reused only while the file's last-write time
        // is unchanged.
        if (_scheduleCache.TryGetValue(path, out var cached) && cached.FileWatch == lastWrite)
        {
            error = cached.Error;
            return cached.Schedule;
        }

        MarketSchedule? parsed = null;
        try
        {
            parsed = MarketSchedule.Load(path);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
        {
            error = ex.Message;
        }

        // Failed parses are cached with their error, so a broken file is not reparsed until it is
        // written again.
        _scheduleCache[path] = (lastWrite, parsed, error);
        return parsed;
    }
}
