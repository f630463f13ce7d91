/*
 * Finds the earliest or latest timestamp already stored in local binary files for one symbol at
 * tick, minute or daily resolution. Each public method picks one of six private scans by
 * resolution. Each scan walks the fixed category folder list, builds the expected file path
 * through GetSymbolFilePath, and skips files that are missing or whose range reader returns null.
 * It keeps the minimum or maximum value across all folders. Only the constructor-given folder and
 * market identifier are shared state, and nothing is cached, so every call reads the disk again.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Services;

/// <summary>
/// Scans the local data folder to determine the latest timestamp already on disk for a given symbol+resolution.
/// Used by the download engine to resume incrementally instead of re-downloading existing data.
/// </summary>
public sealed class LocalDataHighWatermarkResolver
{
    /// <summary>
    /// Category folders searched by every scan. Because each scan takes a minimum or maximum over
    /// all of them, their order does not change the result.
    /// </summary>
    private static readonly string[] SubFolders = { StringTable.StringEntry56(), StringTable.StringEntry55(), StringTable.StringEntry57(), StringTable.StringEntry54(), StringTable.StringEntry58(), StringTable.StringEntry59(), StringTable.StringEntry60() };

    private readonly string _dataFolder;
    private readonly string _marketIdentifier;
    private readonly ILogger<LocalDataHighWatermarkResolver>? _logger;

    public LocalDataHighWatermarkResolver(string dataFolder, string marketIdentifier, ILogger<LocalDataHighWatermarkResolver>? logger = null)
    {
        // Both path parts are required up front, because every file path built later combines
        // them.
        _dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
        _marketIdentifier = marketIdentifier ?? throw new ArgumentNullException(nameof(marketIdentifier));
        _logger = logger;
    }

    /// <summary>
    /// Returns the earliest DateTime (UTC) found on disk for the given symbol and resolution across all category folders,
    /// or null if no local data exists.
    /// </summary>
    public DateTime? GetEarliestTimestampUtc(string symbol, DownloadResolution resolution)
    {
        // A null, empty or whitespace symbol returns null without touching the disk, so callers
        // cannot tell it apart from "no local data".
        if (string.IsNullOrWhiteSpace(symbol))
            return null;

        if (resolution == DownloadResolution.Tick)
        {
            return ScanTicksEarliestUtc(symbol);
        }

        if (resolution == DownloadResolution.Daily)
        {
            return ScanDailiesEarliestUtc(symbol);
        }

        if (resolution == DownloadResolution.Minute)
        {
            return ScanMinutesEarliestUtc(symbol);
        }

        // Any resolution other than tick, daily or minute has no scan and reports no local data.
        return null;
    }

    /// <summary>
    /// Latest counterpart of GetEarliestTimestampUtc, with the same null rules and per-resolution
    /// dispatch.
    /// </summary>
    public DateTime? GetLatestTimestampUtc(string symbol, DownloadResolution resolution)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            return null;

        if (resolution == DownloadResolution.Tick)
        {
            return ScanTicksLatestUtc(symbol);
        }

        if (resolution == DownloadResolution.Daily)
        {
            return ScanDailiesLatestUtc(symbol);
        }

        if (resolution == DownloadResolution.Minute)
        {
            return ScanMinutesLatestUtc(symbol);
        }

        return null;
    }

    private DateTime? ScanTicksLatestUtc(string symbol)
    {
        // Stays null until a folder yields a readable range, so a symbol absent from every folder
        // returns null.
        DateTime? best = null;

        var folders = SubFolders;
        for (int f = 0; f < folders.Length; f++)
        {
            var folderName = folders[f];
            var file = GetSymbolFilePath(folderName, StringTable.StringEntry34(), symbol);
            if (!File.Exists(file))
                continue;

            var range = BinaryBarReader.GetTimestampRange(file);
            if (range == null)
                continue;

            // SpecifyKind only relabels the value as UTC and does not shift the clock time, so
            // stored values are taken to be UTC already.
            var candidate = DateTime.SpecifyKind(range.Value.MaxUtc, DateTimeKind.Utc);
            // The strict comparison keeps the first folder's value on ties, which yields the same
            // timestamp either way.
            if (best == null || candidate > best.Value)
                best = candidate;
        }

        return best;
    }

    private DateTime? ScanTicksEarliestUtc(string symbol)
    {
        DateTime? best = null;

        var folders = SubFolders;
        for (int f = 0; f < folders.Length; f++)
        {
            var folderName = folders[f];
            var file = GetSymbolFilePath(folderName, StringTable.StringEntry34(), symbol);
            if (!File.Exists(file))
                continue;

            var range = BinaryBarReader.GetTimestampRange(file);
            if (range == null)
                continue;

            // Same walk as the latest tick scan, but it keeps the smallest range minimum instead.
            var candidate = DateTime.SpecifyKind(range.Value.MinUtc, DateTimeKind.Utc);
            if (best == null || candidate < best.Value)
                best = candidate;
        }

        return best;
    }

    private DateTime? ScanDailiesLatestUtc(string symbol)
    {
        DateTime? best = null;

        var folders = SubFolders;
        for (int f = 0; f < folders.Length; f++)
        {
            var folderName = folders[f];
            var file = GetSymbolFilePath(folderName, StringTable.StringEntry140(), symbol);
            if (!File.Exists(file))
                continue;

            var range = BinaryBarReader.GetDateRange(file);
            if (range == null)
                continue;

            // GetDateRange returns the bar open date; the last millisecond of that day marks the whole day as present.
            var candidate = DateTime.SpecifyKind(range.Value.MaxDate.AddDays(1).AddMilliseconds(-1), DateTimeKind.Utc);
            // For example, a MaxDate at midnight of day D becomes 23:59:59.999 of D, so a resume
            // from this value starts after that whole day.
            if (best == null || candidate > best.Value)
                best = candidate;
        }

        return best;
    }

    private DateTime? ScanDailiesEarliestUtc(string symbol)
    {
        DateTime? best = null;

        var folders = SubFolders;
        for (int f = 0; f < folders.Length; f++)
        {
            var folderName = folders[f];
            var file = GetSymbolFilePath(folderName, StringTable.StringEntry140(), symbol);
            if (!File.Exists(file))
                continue;

            var range = BinaryBarReader.GetDateRange(file);
            if (range == null)
                continue;

            // The earliest daily value stays at the bar's open date, the start of that day, with
            // no adjustment.
            var candidate = DateTime.SpecifyKind(range.Value.MinDate, DateTimeKind.Utc);
            if (best == null || candidate < best.Value)
                best = candidate;
        }

        return best;
    }

    private DateTime? ScanMinutesEarliestUtc(string symbol)
    {
        DateTime? best = null;

        var folders = SubFolders;
        for (int f = 0; f < folders.Length; f++)
        {
            var folderName = folders[f];
            // Minute files sit under their own resolution folder entry but are read with the same
            // timestamp-range reader as ticks.
            var file = GetSymbolFilePath(folderName, StringTable.StringEntry139(), symbol);
            if (!File.Exists(file))
                continue;

            var range = BinaryBarReader.GetTimestampRange(file);
            if (range == null)
                continue;

            var candidate = DateTime.SpecifyKind(range.Value.MinUtc, DateTimeKind.Utc);
            if (best == null || candidate < best.Value)
                best = candidate;
        }

        return best;
    }

    private DateTime? ScanMinutesLatestUtc(string symbol)
    {
        DateTime? best = null;

        var folders = SubFolders;
        for (int f = 0; f < folders.Length; f++)
        {
            var folderName = folders[f];
            var file = GetSymbolFilePath(folderName, StringTable.StringEntry139(), symbol);
            if (!File.Exists(file))
                continue;

            var range = BinaryBarReader.GetTimestampRange(file);
            if (range == null)
                continue;

            var candidate = DateTime.SpecifyKind(range.Value.MaxUtc, DateTimeKind.Utc);
            if (best == null || candidate > best.Value)
                best = candidate;
        }

        return best;
    }

    /// <summary>
    /// Builds the path a downloaded file would occupy under the current schema.
    /// </summary>
    private string GetSymbolFilePath(string categoryFolder, string resolutionFolder, string symbolCode)
    {
        // Only the folder matching this one entry maps to CFD. Every other category, including
        // any added later, is treated as Forex when building the file name stem.
        var assetClass = categoryFolder == StringTable.StringEntry57()
            ? AssetClass.CFD
            : AssetClass.Forex;
        // The stem depends on the asset class, so the same symbol can map to a different file name
        // in the CFD folder than elsewhere.
        var stem = DataPathResolver.GetFileNameStem(symbolCode, assetClass);
        // The layout is data folder, category, market identifier, resolution folder, then stem
        // plus a fixed suffix entry. Every scan relies on this matching where files were written.
        return Path.Combine(_dataFolder, categoryFolder, _marketIdentifier, resolutionFolder, stem + StringTable.StringEntry35());
    }
}
