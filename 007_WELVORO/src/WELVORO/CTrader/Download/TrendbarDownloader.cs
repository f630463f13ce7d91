/*
 * Fetches cTrader trendbars for a symbol and turns each bar's low-plus-delta prices into decimal
 * OHLC values. It then either returns them in memory or hands them to the data writer. The four
 * period-specific download methods and RunAllAsync all go through DownloadTrendbarsAsync. That
 * method reconnects if needed, resolves the symbol ID and details, turns the date range into Unix
 * milliseconds and then streams bars from the client. GetBarsForAnalysisAsync repeats the same
 * lookup and conversion but keeps the bars in a list, and it returns an empty list instead of
 * throwing when the symbol cannot be resolved.
 */
using WELVORO.Core.Models;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using WELVORO.CTrader.Writers;
using App.Trading;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Download;

/// <summary>
/// Downloads trendbars for one symbol and period and stores them through the writer. Daily bars are
/// checked and filtered first. Minute bars are stored as received. The writer has no file for other
/// periods, so those are refused before any bar is requested.
/// </summary>
public sealed class TrendbarDownloader
{
    private readonly CTraderClient _client;
    private readonly CTraderConfiguration _config;
    private readonly WelvoroDataWriter _writer;
    /// <summary>
    /// Optional, because every log call goes through ?. so a null logger just turns logging off.
    /// </summary>
    private readonly ILogger<TrendbarDownloader>? _logger;

    /// <summary>
    /// Client, configuration and writer are required and throw ArgumentNullException when null,
    /// while the logger may be left out.
    /// </summary>
    public TrendbarDownloader(
        CTraderClient client,
        CTraderConfiguration config,
        WelvoroDataWriter writer,
        ILogger<TrendbarDownloader>? logger = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _logger = logger;
    }

    public async Task<int> DownloadDailyAsync(
        string symbolName,
        DateTime fromDate,
        DateTime toDate,
        CancellationToken cancellationToken = default)
    {
        return await DownloadTrendbarsAsync(
            symbolName, ProtoOATrendbarPeriod.D1, fromDate, toDate, cancellationToken);
    }

    public async Task<int> DownloadMinuteAsync(
        string symbolName,
        DateTime fromDate,
        DateTime toDate,
        CancellationToken cancellationToken = default)
    {
        return await DownloadTrendbarsAsync(
            symbolName, ProtoOATrendbarPeriod.M1, fromDate, toDate, cancellationToken);
    }

    /// <summary>
    /// DownloadTrendbarsAsync does not store H1, so this call throws NotSupportedException after
    /// the symbol has been resolved and before any bar is fetched.
    /// </summary>
    public async Task<int> DownloadHourlyAsync(
        string symbolName,
        DateTime fromDate,
        DateTime toDate,
        CancellationToken cancellationToken = default)
    {
        return await DownloadTrendbarsAsync(
            symbolName, ProtoOATrendbarPeriod.H1, fromDate, toDate, cancellationToken);
    }

    /// <summary>
    /// Like the hourly method, H4 reaches the NotSupportedException branch after symbol lookup, so
    /// no bars are downloaded or written.
    /// </summary>
    public async Task<int> DownloadFourHourAsync(
        string symbolName,
        DateTime fromDate,
        DateTime toDate,
        CancellationToken cancellationToken = default)
    {
        return await DownloadTrendbarsAsync(
            symbolName, ProtoOATrendbarPeriod.H4, fromDate, toDate, cancellationToken);
    }

    /// <summary>
    /// Downloads minute bars over the exact fromDate and toDate instants, without the whole-day
    /// rounding the public methods apply, so the range can start and end mid-day.
    /// </summary>
    internal Task<int> RunAllAsync(
        string symbolName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken)
        => DownloadTrendbarsAsync(symbolName, ProtoOATrendbarPeriod.M1, fromDate, toDate, cancellationToken, continueFromLast: true);

    // ── Data query for analysis ───────────────────────────────────────────────

    public async Task<List<(DateTime Timestamp, decimal Open, decimal High, decimal Low, decimal Close, long Volume)>>
        GetBarsForAnalysisAsync(
            string symbolName,
            ProtoOATrendbarPeriod period,
            DateTime fromDate,
            DateTime toDate,
            CancellationToken cancellationToken = default)
    {
        // Reconnects only when the client reports itself disconnected, and a live connection is
        // reused as is.
        if (!_client.IsConnected)
            await _client.ReconnectIfDisconnectedAsync(cancellationToken);

        var symbolId = await _client.GetSymbolIdAsync(symbolName, cancellationToken);
        // Unlike the download path, an unknown symbol or missing details gives an empty list and a
        // warning instead of an exception, so callers cannot tell this apart from a range with no
        // bars.
        if (symbolId == null)
        {
            _logger?.LogWarning("[Analysis] Symbol not found: {Symbol}", symbolName);
            return [];
        }

        var symbolDetails = await _client.GetSymbolDetailsAsync(symbolId.Value, cancellationToken);
        if (symbolDetails == null)
        {
            _logger?.LogWarning("[Analysis] Could not fetch details for: {Symbol}", symbolName);
            return [];
        }

        // The range is widened to whole UTC days: fromDate drops its time of day, and toDate
        // becomes 23:59:59.999 of its own day, so any time on the last day includes that full day.
        // SpecifyKind only relabels the value as UTC without converting it, so a local clock time
        // is read as if it were UTC.
        var fromMs = new DateTimeOffset(DateTime.SpecifyKind(fromDate.Date, DateTimeKind.Utc), TimeSpan.Zero).ToUnixTimeMilliseconds();
        var toMs   = new DateTimeOffset(DateTime.SpecifyKind(toDate.Date.AddDays(1).AddMilliseconds(-1), DateTimeKind.Utc), TimeSpan.Zero).ToUnixTimeMilliseconds();
        var bars   = new List<(DateTime, decimal, decimal, decimal, decimal, long)>();

        await foreach (var bar in _client.GetTrendbarsAsync(symbolId.Value, period, fromMs, toMs, cancellationToken))
        {
            // Timestamps arrive in minutes since the Unix epoch, and multiplying by 60,000 gives
            // milliseconds, so 30 minutes becomes 1,800,000 ms.
            var ts   = DateTimeOffset.FromUnixTimeMilliseconds(bar.UtcTimestampInMinutes * 60_000L).UtcDateTime;
            var low  = bar.Low;
            // Only the low is absolute, and open, high and close are offsets added to it, with
            // each delta cast to long first; a low of 100 with DeltaHigh 25 gives a raw high of
            // 125 before ConvertRelativePrice.
            var open = bar.Low + (long)bar.DeltaOpen;
            var high = bar.Low + (long)bar.DeltaHigh;
            var close= bar.Low + (long)bar.DeltaClose;
            // No validity check is applied here, so daily bars that DownloadTrendbarsAsync would
            // skip are still returned.
            bars.Add((ts,
                      CTraderClient.ConvertRelativePrice(open),
                      CTraderClient.ConvertRelativePrice(high),
                      CTraderClient.ConvertRelativePrice(low),
                      CTraderClient.ConvertRelativePrice(close),
                      bar.Volume));
        }

        _logger?.LogInformation("Downloaded {Count} {Period} bars for {Symbol}",
            bars.Count, period, symbolName);

        return bars;
    }

    // ── Core per-timeframe download ───────────────────────────────────────────

    private async Task<int> DownloadTrendbarsAsync(
        string symbolName,
        ProtoOATrendbarPeriod period,
        DateTime fromDate,
        DateTime toDate,
        CancellationToken cancellationToken,
        bool continueFromLast = false)
    {
        if (!_client.IsConnected)
            await _client.ReconnectIfDisconnectedAsync(cancellationToken);

        var symbolIdResult = await _client.GetSymbolIdAsync(symbolName, cancellationToken);
        // Here a missing symbol or a null detail response throws InvalidDataException, so nothing
        // is written and no count is returned.
        if (symbolIdResult == null)
            throw new InvalidDataException($"Symbol not found in cTrader: {symbolName}");

        var symbolDetails = await _client.GetSymbolDetailsAsync(symbolIdResult.Value, cancellationToken);
        if (symbolDetails == null)
            throw new InvalidDataException($"Could not fetch details for symbol: {symbolName}");

        var assetClass = ResolveAssetClass(symbolName);

        // With continueFromLast the exact instants are used; otherwise the range is rounded out to
        // whole UTC days, as in GetBarsForAnalysisAsync.
        var fromMs = new DateTimeOffset(DateTime.SpecifyKind(continueFromLast ? fromDate : fromDate.Date, DateTimeKind.Utc), TimeSpan.Zero).ToUnixTimeMilliseconds();
        var toMs   = new DateTimeOffset(DateTime.SpecifyKind(continueFromLast ? toDate : toDate.Date.AddDays(1).AddMilliseconds(-1), DateTimeKind.Utc), TimeSpan.Zero).ToUnixTimeMilliseconds();

        _logger?.LogInformation("Downloading {Period} bars for {Symbol} from {From:yyyy-MM-dd} to {To:yyyy-MM-dd}",
            period, symbolName, fromDate, toDate);

        // Counts only bars added to the list for writing, so skipped daily bars are left out of
        // the returned total.
        int barCount = 0;

        // Only daily bars are checked. Minute bars skip this block and are always stored.
        if (period == ProtoOATrendbarPeriod.D1)
        {
            var dailyBars = new List<DailyBar>();
            int skipped = 0;
            // These track the time span of the skipped bars only, for the warning after the loop.
            DateTime? earliest = null, latest = null;

            await foreach (var bar in _client.GetTrendbarsAsync(
                symbolIdResult.Value, period, fromMs, toMs, cancellationToken))
            {
                var dt     = DateTimeOffset.FromUnixTimeMilliseconds(bar.UtcTimestampInMinutes * 60_000L).UtcDateTime;
                var low    = bar.Low;
                var open   = bar.Low + (long)bar.DeltaOpen;
                var high   = bar.Low + (long)bar.DeltaHigh;
                var close  = bar.Low + (long)bar.DeltaClose;

                var decLow   = CTraderClient.ConvertRelativePrice(low);
                var decOpen  = CTraderClient.ConvertRelativePrice(open);
                var decHigh  = CTraderClient.ConvertRelativePrice(high);
                var decClose = CTraderClient.ConvertRelativePrice(close);

                // Validate prices — skip corrupt bars
                if (!bar.HasLow
                    || decLow <= 0 || decOpen <= 0 || decHigh <= 0 || decClose <= 0
                    || decHigh < Math.Max(decOpen, decClose)
                    || decLow  > Math.Min(decOpen, decClose)
                    || decHigh < decLow)
                {
                    // Reached when a bar has no low, has a non-positive price or has inconsistent
                    // extremes. For example, open 1.10, close 1.12 and high 1.11 fails because the
                    // high is below the close.
                    skipped++;
                    earliest = earliest is null || dt < earliest ? dt : earliest;
                    latest   = latest is null || dt > latest ? dt : latest;
                    continue;
                }

                // dt.Date drops the time of day, so each daily bar is keyed by its UTC date.
                dailyBars.Add(new DailyBar(dt.Date, decOpen, decHigh, decLow, decClose, bar.Volume));
                barCount++;
            }

            if (skipped > 0)
                _logger?.LogWarning("Skipped {Count} invalid daily bars for {Symbol} (first: {First:yyyy-MM-dd}, last: {Last:yyyy-MM-dd})",
                    skipped, symbolName, earliest, latest);

            // The writer is called only when at least one bar passed, so a range where every bar
            // was rejected writes nothing and returns 0.
            if (dailyBars.Count > 0)
                await _writer.WriteDailyBarsAsync(symbolName, assetClass, dailyBars, cancellationToken);
        }
        else
        {
            // The intraday writer files every bar as a minute bar, so hourly and four-hour bars
            // would be mixed into the minute file.
            if (period != ProtoOATrendbarPeriod.M1)
                throw new NotSupportedException($"Only minute and daily trendbars can be stored, not {period}.");

            // Minute bars get no price validation and are collected exactly as converted.
            var quoteBars = new List<QuoteBar>();

            await foreach (var bar in _client.GetTrendbarsAsync(
                symbolIdResult.Value, period, fromMs, toMs, cancellationToken))
            {
                var dt     = DateTimeOffset.FromUnixTimeMilliseconds(bar.UtcTimestampInMinutes * 60_000L).UtcDateTime;
                var low    = bar.Low;
                var open   = bar.Low + (long)bar.DeltaOpen;
                var high   = bar.Low + (long)bar.DeltaHigh;
                var close  = bar.Low + (long)bar.DeltaClose;

                var decLow   = CTraderClient.ConvertRelativePrice(low);
                var decOpen  = CTraderClient.ConvertRelativePrice(open);
                var decHigh  = CTraderClient.ConvertRelativePrice(high);
                var decClose = CTraderClient.ConvertRelativePrice(close);

                // The same open, high, low, close and volume values are passed twice, once for
                // each set of price fields the QuoteBar constructor takes.
                quoteBars.Add(new QuoteBar(dt, decOpen, decHigh, decLow, decClose, bar.Volume,
                    decOpen, decHigh, decLow, decClose, bar.Volume));
                barCount++;
            }

            // All collected bars go to the writer in one call, with the UTC date of the first bar
            // received as the date argument even when the range spans several days.
            if (quoteBars.Count > 0)
                await _writer.WriteMinuteBarsAsync(symbolName, assetClass, quoteBars[0].Timestamp.Date, quoteBars, cancellationToken);
        }

        _logger?.LogInformation("Downloaded {Count} {Period} bars for {Symbol}",
            barCount, period, symbolName);

        return barCount;
    }

    /// <summary>
    /// The asset class is derived from the symbol name alone, not from the fetched symbol details.
    /// </summary>
    internal static AssetClass ResolveAssetClass(string symbolName)
        => CTraderSymbolRules.DetermineAssetClass(symbolName);
}
