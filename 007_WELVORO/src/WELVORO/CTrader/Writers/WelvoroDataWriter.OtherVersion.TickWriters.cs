using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Writers;

public sealed partial class WelvoroDataWriter
{
    // -------------------------------------------------------------------------
    // Write tick data
    // -------------------------------------------------------------------------

    /// <summary>
    /// Merges new ask ticks with the existing file and writes the result.
    /// </summary>
    public async Task WriteAskTicksAsync(
        string                   symbolName,
        AssetClass               assetClass,
        IEnumerable<RawTick>     newTicks,
        CancellationToken        ct = default)
    {
        await WriteRawTickFileAsync(symbolName, assetClass, newTicks, StringTable.LoadString540(), ct);
    }

    /// <summary>
    /// Merges new bid ticks with the existing file and writes the result.
    /// </summary>
    public async Task WriteBidTicksAsync(
        string                   symbolName,
        AssetClass               assetClass,
        IEnumerable<RawTick>     newTicks,
        CancellationToken        ct = default)
    {
        await WriteRawTickFileAsync(symbolName, assetClass, newTicks, StringTable.LoadString541(), ct);
    }

    /// <summary>
    /// Merges new tick data with the existing file and writes the result.
    /// Safe to call multiple times with overlapping date ranges.
    /// </summary>
    private async Task WriteRawTickFileAsync(
        string                   symbolName,
        AssetClass               assetClass,
        IEnumerable<RawTick>     newTicks,
        string                   tag,
        CancellationToken        ct)
    {
        var ticks = newTicks.OrderBy(t => t.TimestampMs).ToList();
        var dir = Path.Combine(dataFolder, AssetClassName(assetClass), marketIdentifier, StringTable.StringEntry34());
        Directory.CreateDirectory(dir);
        var filePath = Path.Combine(dir, DataPathResolver.GetFileNameStem(symbolName, assetClass) + StringTable.LoadString542() + tag + StringTable.StringEntry35());

        LoadExistingHeader(filePath);

        var existingStart = TryGetExistingStart(filePath);
        var data = new SortedDictionary<long, List<TickRecord>>();

        // Load the existing file so new ticks are merged into it
        if (File.Exists(filePath))
        {
            await LoadExistingTicksAsync(filePath, data, ct);
        }

        // With no stored scale, the new ticks alone decide it. Otherwise the stored scale is
        // weighed against the new ticks' scale and their largest absolute price.
        var scale = existingStart is null
            ? GetDailyBarScale(ticks)
            : ChooseScale(existingStart.Value, GetDailyBarScale(ticks), MaxAbsDailyPrice(ticks));

        // Existing data was stored with another scale — bring it to the new one
        if (existingStart is not null && scale != existingStart.Value)
        {
            ThrowIfDisabled(filePath, existingStart.Value, scale);
            // Stored records are rescaled before new ticks are added, because new ticks are
            // converted with the new scale and every record must share one scale.
            RescaleDailyBars(data, existingStart.Value, scale);
        }

        foreach (var tick in ticks)
        {
            var dt      = DateTimeOffset.FromUnixTimeMilliseconds(tick.TimestampMs).UtcDateTime;
            // Builds a yyyyMMdd integer from the UTC date.
            var dateKey = dt.Year * 10000 + dt.Month * 100 + dt.Day;
            var timeMs  = (int)dt.TimeOfDay.TotalMilliseconds;
            // Time of day is below 86,400,000 ms, so it fits in the low eight digits and keys sort
            // by date, then time. Noon gives timeMs 43,200,000, so key = dateKey * 100,000,000 +
            // 43,200,000.
            var key     = dateKey * 100_000_000L + timeMs;

            AddIfAbsent(data, key, new TickRecord(dateKey, timeMs, ToScaledInt32(tick.Price, scale), 0));
        }

        await WriteBarGroupsAsync(filePath, StringTable.LoadString534(), scale, data, ct);

        logger?.LogDebug(StringTable.LoadString543(), CountAll(data), tag, symbolName);
    }
}
