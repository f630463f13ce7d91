/*
 * Serves one provider's stored trade and depth-book history from files under a data folder, filing
 * the provider under futures or crypto by its id. Trades come from a single tick file where one
 * exists, and from trade events in daily depth recordings for any part of the window outside the
 * tick file's key range, so callers get one stream in time order. Describe joins the tick key
 * range and the depth file timestamps into one coverage record. Depth timestamp ranges are cached
 * per path and reused until the file's length or write time changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WELVORO.Core.Futures;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Data.Loading;
using WELVORO.Data.MarketDepth;
using App.Collections;

namespace WELVORO.Data.OrderFlow;

/// <summary>Reads and inspects stored tick and depth-book history.</summary>
public sealed class StoredOrderFlowHistorySource : IOrderFlowHistorySource
{
    private readonly string _dataFolder;
    private readonly string _assetClass;
    private readonly string _providerId;
    /// <summary>
    /// Keyed by file path; a cached range is reused only while both length and last write time
    /// match, so a recording that grows is read again.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileStamp> _rangeCache = new();

    public StoredOrderFlowHistorySource(string dataFolder, string providerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        _dataFolder = dataFolder;
        // The id is trimmed and lowercased before the asset class is chosen, so path segments and
        // the basis string always use the same spelling.
        _providerId = providerId.Trim().ToLowerInvariant();
        _assetClass = TradingVenueIds.IsFuturesVenue(ProviderId)
            ? AssetClasses.Futures
            : AssetClasses.Crypto;
    }

    public static IReadOnlyList<string> DefaultProviders { get; } = ["amarv2", "amarrithmic", "amarthin", "amarcoin", "amarsto", "amarcf1"];

    public string ProviderId => _providerId;

    public bool IsFutures => _assetClass == AssetClasses.Futures;

    /// <summary>
    /// A crypto symbol containing '/' maps to its file name stem; any other symbol is trimmed and
    /// lowercased, so " ES " and "es" open the same file.
    /// </summary>
    public string TickPath(string symbol) =>
        Path.Combine(_dataFolder, _assetClass, ProviderId, "tick", CanonicalSymbol(symbol) + ".tick");

    public string DepthDirectory(string symbol) =>
        MarketDepthRecordingPaths.GetSymbolDirectory(_dataFolder, _assetClass, ProviderId, NormalizeSymbol(symbol));

    public bool CanServe(string symbol)
    {
        if (!IsValidSymbol(symbol))
            return false;
        // The symbol can be served when the tick file yields a key range or at least one depth
        // file is listed, even if that file later proves unreadable.
        return KeyRange(symbol) is not null || MarketDepthRecordingPaths.ListFiles(DepthDirectory(symbol)).Count > 0;
    }

    public OrderFlowSourceInfo? Describe(string symbol)
    {
        if (!IsValidSymbol(symbol)) return null;
        var tickRange = KeyRange(symbol);
        var files = MarketDepthRecordingPaths.ListFiles(DepthDirectory(symbol));
        if (tickRange is null && files.Count == 0) return null;
        var normalized = NormalizeSymbol(symbol);
        DateTime? depthStart = null, depthEnd = null, tickStart = null, tickEnd = null;
        decimal? tickSize = null;
        var levels = 0;
        if (tickRange is { } bounds)
        {
            tickStart = FromKey(bounds.Minimum);
            tickEnd = FromKey(bounds.Maximum);
        }

        if (files.Count > 0)
        {
            // Tick size comes from the first file's header and is replaced by the last file's if
            // that one opens; depth end is made exclusive by adding 1 ms.
            using (MarketDepthRecordingReader? first = OpenReader(files[0].Path))
            {
                depthStart = first?.FirstTimestampUtc;
                tickSize = first?.Header.TickSize;
            }
            using MarketDepthRecordingReader? last = OpenReader(files[^1].Path);
            depthEnd = last?.LastTimestampUtc is { } value ? value.AddMilliseconds(1) : null;
            levels = last?.Header.Levels ?? 0;
            tickSize = last?.Header.TickSize ?? tickSize;
        }

        // These find depth data lying strictly before the tick start or after the tick end, which
        // widens the reported window and sets the coverage label.
        var depthBefore = DepthBoundary(files, tickStart, true);
        var depthAfter = DepthBoundary(files, tickEnd, false);
        var start = MinUtc(tickStart, depthBefore);
        // End is exclusive: the latest known timestamp plus 1 ms.
        var end = MaxUtc(tickEnd, depthAfter) is { } latest ? latest.AddMilliseconds(1) : (DateTime?)null;
        var extended = depthBefore is not null || depthAfter is not null;
        // With no tick range, a null from DepthBoundary means no listed depth file produced a
        // timestamp range, hence "depth-unreadable".
        var coverage = tickRange is not null
            ? extended ? "tick+depth" : "tick"
            : extended ? "depth" : "depth-unreadable";

        // The catalog fallback, resolved for today's UTC date, is used only when no readable depth
        // header gave a tick size.
        if (tickSize is null && IsFutures && FuturesProductCatalog.TryResolveSymbol(
                normalized, DateOnly.FromDateTime(DateTime.UtcNow),
                out var product, out _))
            tickSize = product.TickSize;
        var basis = $"provider:{ProviderId};coverage:{coverage}" +
            (files.Count > 0 ? $";depthFiles:{files.Count};levels:{levels}" : ";depthFiles:none");
        return new OrderFlowSourceInfo(
            ProviderId, normalized, tickSize, false, start, end,
            depthStart, depthEnd, files.Count > 0 ? levels : 0, basis);
    }

    public IEnumerable<TradePrint> ReadTrades(
        string symbol,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        // An empty or reversed window yields nothing.
        if (!IsValidSymbol(symbol) || toUtc <= fromUtc) yield break;
        var range = KeyRange(symbol);
        if (range is null)
        {
            foreach (var trade in ReadRecordedTrades(symbol, fromUtc, toUtc, cancellationToken))
                yield return trade;
            yield break;
        }

        // The tick window is [tickStart, tickEnd) with 1 ms added to the last key. For a request
        // of 09:00 to 12:00 over a tick file holding 10:00 to 11:00, depth trades cover 09:00 to
        // 10:00, tick trades 10:00 to 11:00:00.001, and depth trades the rest, with no overlap.
        var tickStart = FromKey(range.Value.Minimum);
        var tickEnd = FromKey(range.Value.Maximum).AddMilliseconds(1);
        if (fromUtc < tickStart)
        {
            foreach (var trade in ReadRecordedTrades(symbol, fromUtc, MinUtc(toUtc, tickStart), cancellationToken))
                yield return trade;
        }
        if (toUtc > tickStart && fromUtc < tickEnd)
        {
            foreach (var trade in RichTradeTickFile.ReadTrades(TickPath(symbol), MaxUtc(fromUtc, tickStart), MinUtc(toUtc, tickEnd), cancellationToken))
                yield return trade;
        }
        if (toUtc > tickEnd)
        {
            foreach (var trade in ReadRecordedTrades(symbol, MaxUtc(fromUtc, tickEnd), toUtc, cancellationToken))
                yield return trade;
        }
    }

    public IEnumerable<DepthSnapshot> ReadBooks(
        string symbol,
        DateTime fromUtc,
        DateTime toUtc,
        int maxLevels,
        TimeSpan minInterval,
        CancellationToken cancellationToken = default)
    {
        if (!IsValidSymbol(symbol)) yield break;
        // A window that becomes empty once aligned to milliseconds yields nothing.
        if (MillisecondBounds.AlignToMilliseconds(fromUtc, toUtc) is not { } window) yield break;
        var (selected, end) = window;
        var source = FileMarketDepthReplaySource.Plan(
            DepthDirectory(symbol), $"{ProviderId}:{NormalizeSymbol(symbol)}", selected, end);
        // An interval of 0 or 1 ms passes every snapshot. Otherwise only the last snapshot in each
        // bucket of TimestampUnixMilliseconds / interval is kept: with 1000 ms and snapshots at
        // 1200, 1700 and 2100, 1700 is yielded when 2100 arrives and 2100 after the loop.
        var interval = Math.Max(0, (long)minInterval.TotalMilliseconds);
        DepthSnapshot? previous = null;
        var accepted = 0L;
        // Requested levels are clamped to 1..100.
        foreach (var snapshot in source.ReadBooks(selected, end, Math.Clamp(maxLevels, 1, 100)))
        {
            accepted++;
            // Cancellation is checked once every 1024 snapshots rather than on each one.
            if ((accepted & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
            if (interval <= 1)
            {
                yield return snapshot;
                continue;
            }
            if (previous is not null &&
                previous.TimestampUnixMilliseconds / interval != snapshot.TimestampUnixMilliseconds / interval)
                yield return previous;
            previous = snapshot;
        }
        if (previous is not null) yield return previous;
    }

    private IEnumerable<TradePrint> ReadRecordedTrades(
        string symbol,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken)
    {
        if (MillisecondBounds.AlignToMilliseconds(fromUtc, toUtc) is not { } window) yield break;
        var (start, end) = window;
        // Files are kept from the start's day through the end's day inclusive; unreadable files
        // are skipped and SymbolId is zeroed on each yielded trade.
        var firstDay = DateOnly.FromDateTime(start);
        var lastDay = DateOnly.FromDateTime(end);
        foreach (var (day, path) in MarketDepthRecordingPaths.ListFiles(DepthDirectory(symbol)))
        {
            if (day < firstDay || day > lastDay) continue;
            using var reader = OpenReader(path);
            if (reader is null) continue;
            foreach (var item in reader.ReadEvents(start, end))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (item.Kind == MarketDepthRecordKind.Trade && item.Trade is not null)
                    yield return item.Trade with { SymbolId = 0 };
            }
        }
    }

    /// <summary>
    /// Null when the tick file is missing or cannot be read, which sends callers to the depth
    /// recordings instead.
    /// </summary>
    private (long Minimum, long Maximum)? KeyRange(string symbol)
    {
        var path = TickPath(symbol);
        if (!File.Exists(path)) return null;
        try { return RichTradeTickFile.KeyRange(path); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Walks files from the front when forward is true, else from the back, and stops with null
    /// once a file's day passes the reference day. The first readable file decides: its start (or
    /// end) is returned only if strictly before (or after) from; with from null it is returned as
    /// is.
    /// </summary>
    private DateTime? DepthBoundary(IReadOnlyList<(DateOnly Day, string Path)> files, DateTime? from, bool forward)
    {
        DateOnly? fromDay = from is null ? null : DateOnly.FromDateTime(from.Value);
        for (var index = 0; index < files.Count; index++)
        {
            var item = forward ? files[index] : files[files.Count - 1 - index];
            if (fromDay is not null && (forward ? item.Day > fromDay.Value : item.Day < fromDay.Value)) return null;
            if (DepthRange(item.Path) is not { } range) continue;
            var boundary = forward ? range.Start : range.End;
            if (from is null) return boundary;
            return (forward ? boundary < from.Value : boundary > from.Value) ? boundary : null;
        }
        return null;
    }

    /// <summary>
    /// Any IO, format or access error returns null and leaves the cache unchanged; a file the
    /// reader cannot open is not cached either.
    /// </summary>
    private (DateTime Start, DateTime End)? DepthRange(string path)
    {
        try
        {
            var info = new FileInfo(path);
            var length = info.Length;
            var modified = info.LastWriteTimeUtc;
            if (_rangeCache.TryGetValue(path, out var cached) && cached.Length == length && cached.ModifiedUtc == modified)
                return cached.Range;
            using var reader = MarketDepthRecordingReader.Open(path, length);
            if (reader is null) return null;
            var range = reader.GetTimestampRangeUtc();
            _rangeCache[path] = new FileStamp(length, modified, range);
            return range;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null instead of throwing on IO, format or access errors, so one bad file only drops
    /// that file.
    /// </summary>
    private static MarketDepthRecordingReader? OpenReader(string path)
    {
        try { return MarketDepthRecordingReader.Open(path); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }

    private string NormalizeSymbol(string symbol) => symbol.Trim().ToUpperInvariant();

    private string CanonicalSymbol(string symbol) =>
        _assetClass == AssetClasses.Crypto && symbol.Contains('/')
            ? CryptoDataPaths.GetFileNameStem(symbol)
            : NormalizeSymbol(symbol).ToLowerInvariant();

    /// <summary>
    /// A blank symbol is invalid; otherwise the canonical file name must pass IsSafeSegment, and an
    /// ArgumentException while building it also counts as invalid.
    /// </summary>
    private bool IsValidSymbol(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return false;
        try { return MarketDepthRecordingPaths.IsSafeSegment(CanonicalSymbol(symbol)); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Tick file keys are turned into Unix milliseconds before becoming UTC times.
    /// </summary>
    private static DateTime FromKey(long key) =>
        DateTimeOffset.FromUnixTimeMilliseconds(RichTradeTickFile.KeyToUnixMilliseconds(key)).UtcDateTime;

    private static DateTime MinUtc(DateTime left, DateTime right) => left < right ? left : right;
    private static DateTime MaxUtc(DateTime left, DateTime right) => left > right ? left : right;
    /// <summary>
    /// A null side is ignored; both null gives null.
    /// </summary>
    private static DateTime? MinUtc(DateTime? left, DateTime? right) =>
        left is null ? right : right is null ? left : MinUtc(left.Value, right.Value);
    private static DateTime? MaxUtc(DateTime? left, DateTime? right) =>
        left is null ? right : right is null ? left : MaxUtc(left.Value, right.Value);

    /// <summary>
    /// Length and write time decide whether Range is still current; Range may itself be null when
    /// the reader found no timestamps.
    /// </summary>
    private sealed record FileStamp(long Length, DateTime ModifiedUtc, (DateTime Start, DateTime End)? Range);
}
