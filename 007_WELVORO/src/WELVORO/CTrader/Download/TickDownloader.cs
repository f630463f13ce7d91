using App.Trading;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using WELVORO.CTrader.Writers;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.CTrader.Download;

/// <summary>
/// Downloads tick (quote) data from cTrader and stores it in the WELVORO binary format.
/// Processes one calendar day at a time, writing each date file immediately after
/// it's complete to keep memory usage constant regardless of date range.
/// </summary>
public sealed partial class TickDownloader
{
    private readonly CTraderClient _client;
    private readonly CTraderConfiguration _config;
    private readonly WelvoroDataWriter _writer;
    private readonly ILogger<TickDownloader>? _logger;

    /// <summary>
    /// Timeout for a single attempt at downloading one day. On timeout the day is retried.
    /// </summary>
    public TimeSpan DayTimeout
    {
        get;
        set;
    } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Maximum number of attempts per calendar day before skipping it with a warning.
    /// </summary>
    public int MaxDayRetries
    {
        get;
        set;
    } = 3;

    public TickDownloader(
        CTraderClient client,
        CTraderConfiguration config,
        WelvoroDataWriter writer,
        ILogger<TickDownloader>? logger = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _logger = logger;
    }

    /// <summary>
    /// Downloads ticks for a symbol over the specified date range.
    /// Ticks are written to .ammb files immediately after each day completes (streaming),
    /// so only one day's data is held in memory at a time.
    /// </summary>
    /// <param name="symbolName">The platform symbol name to resolve (e.g. "GBPJPY")</param>
    /// <param name="fromDate">Start date (inclusive, UTC)</param>
    /// <param name="toDate">End date (inclusive, UTC)</param>
    /// <param name="onDayCompleted">Optional callback invoked after each date file is written</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task<long> DownloadAsync(
        string symbolName,
        DateTime fromDate,
        DateTime toDate,
        Func<DateTime, Task>? onDayCompleted = null,
        CancellationToken cancellationToken = default)
    {
        if (!_client.IsConnected)
            await _client.ReconnectIfDisconnectedAsync(cancellationToken);

        var symbolId = await _client.GetSymbolIdAsync(symbolName, cancellationToken);
        if (!symbolId.HasValue)
            throw new InvalidDataException($"Symbol '{symbolName}' not found on the server.");

        var symbolDetails = await _client.GetSymbolDetailsAsync(symbolId.Value, cancellationToken);
        if (symbolDetails == null)
            throw new InvalidDataException($"Failed to retrieve symbol details for '{symbolName}'.");

        var assetClass = ResolveAssetClass(symbolName);

        _logger?.LogInformation(
            "Downloading ticks for {Symbol} from {From} to {To}",
            symbolName, fromDate, toDate);

        long totalTicks = 0;

        // Both ends are inclusive, so a single day gives 1. If fromDate is after toDate, the count
        // is zero or negative and the loop below never runs.
        var totalDays = (int)(toDate.Date - fromDate.Date).TotalDays + 1;
        var currentDay = 0;

        // Start from the last quote already stored before the first day
        var carriedQuote = LoadDayBarRange(
            _writer, symbolName, assetClass, DateTime.SpecifyKind(fromDate.Date, DateTimeKind.Utc));

        for (var date = DateTime.SpecifyKind(fromDate.Date, DateTimeKind.Utc); date <= toDate.Date; date = date.AddDays(1))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Each attempt starts from the same carried quote, so a timed-out attempt cannot leave
            // a half-advanced quote behind for the retry.
            var previousQuote = carriedQuote;
            var dayQuote = carriedQuote;

            currentDay++;
            _logger?.LogInformation(
                "[{Day}/{Total}] Downloading {Date} for {Symbol}",
                currentDay, totalDays, date, symbolName);

            var tickCount = await DownloadDayWithRetries(
                date,
                DayTimeout,
                MaxDayRetries,
                async ct =>
                {
                    var (count, nextQuote) = await DownloadDayAsync(
                        symbolName, symbolId.Value, symbolDetails, assetClass, date,
                        previousQuote, ct);
                    // This only runs after a whole day has been downloaded and written. If every
                    // attempt times out, dayQuote keeps the incoming quote and carries it forward
                    // unchanged.
                    dayQuote = nextQuote;
                    return count;
                },
                _logger,
                cancellationToken);

            carriedQuote = dayQuote;
            totalTicks += tickCount;

            _logger?.LogInformation(
                "[{Day}/{Total}] {Date} — {Ticks} quote ticks ({TotalTicks} so far)",
                currentDay, totalDays, date, tickCount, totalTicks);

            // The callback runs after that day's files are written. It also runs for days skipped
            // after exhausted retries.
            if (onDayCompleted != null)
                await onDayCompleted(date);
        }

        _logger?.LogInformation(
            "Tick download complete: {Total} total ticks for {Symbol}",
            totalTicks, symbolName);

        return totalTicks;
    }

    /// <summary>
    /// Downloads the bid and ask ticks of a single UTC day, writes the raw and merged files,
    /// and returns the number of quote ticks together with the quote carried into the next day.
    /// </summary>
    private async Task<(long TickCount, BidAskPair NextQuote)> DownloadDayAsync(
        string symbolName,
        long symbolId,
        ProtoOASymbol symbolDetails,
        AssetClass assetClass,
        DateTime utcDate,
        BidAskPair previousQuote,
        CancellationToken cancellationToken)
    {
        var from = new DateTimeOffset(utcDate, TimeSpan.Zero).ToUnixTimeMilliseconds();
        // The range covers the whole day with inclusive ends, so to = from + 86,399,999 ms and
        // consecutive days never overlap.
        var to = new DateTimeOffset(utcDate.AddDays(1).AddMilliseconds(-1), TimeSpan.Zero).ToUnixTimeMilliseconds();

        var bidTicks = new List<(long Timestamp, decimal Value)>();
        var askTicks = new List<(long Timestamp, decimal Value)>();

        await foreach (var (timestamp, relativePrice) in _client.GetTickDataAsync(symbolId, ProtoOAQuoteType.Bid, from, to, cancellationToken))
        {
            var bid = CTraderClient.ConvertRelativePrice(relativePrice);
            bidTicks.Add((timestamp, bid));
        }

        await foreach (var (timestamp, relativePrice) in _client.GetTickDataAsync(symbolId, ProtoOAQuoteType.Ask, from, to, cancellationToken))
        {
            var ask = CTraderClient.ConvertRelativePrice(relativePrice);
            askTicks.Add((timestamp, ask));
        }

        // With no ticks at all, no files are written and the incoming quote passes through
        // unchanged.
        if (bidTicks.Count == 0 && askTicks.Count == 0)
            return (0L, previousQuote);

        // Stream: write this day immediately and let GC collect the tick data
        if (bidTicks.Count > 0)
        {
            await _writer.WriteRawBidTicksAsync(
                symbolName, assetClass, utcDate,
                bidTicks.Select(t => new RawTick(t.Timestamp, t.Value)).ToList(),
                cancellationToken);
        }

        if (askTicks.Count > 0)
        {
            await _writer.WriteRawAskTicksAsync(
                symbolName, assetClass, utcDate,
                askTicks.Select(t => new RawTick(t.Timestamp, t.Value)).ToList(),
                cancellationToken);
        }

        // Merging happens after the raw writes, so raw files exist even when no quote tick can be
        // built.
        var quoteTicks = MergeQuoteTicks(bidTicks, askTicks, previousQuote, out var nextQuote);

        // Raw ticks arrived but every timestamp lacked one side or was crossed. This exception is
        // not a cancellation, so the retry helper does not catch it and the whole range download
        // stops. The raw files above are already written by then.
        if (quoteTicks.Count == 0)
            throw new InvalidDataException(
                $"Raw ticks were received for {symbolName} on {utcDate:yyyy-MM-dd}, but no quote ticks could be built because no complete bid/ask pair is available.");

        if (quoteTicks.Count > 0)
            await _writer.WriteTicksAsync(symbolName, assetClass, utcDate, quoteTicks, cancellationToken);

        _logger?.LogDebug(
            "{Date} — {BidCount} bid + {AskCount} ask ticks → {Unified} quoteticks",
            utcDate, bidTicks.Count, askTicks.Count, quoteTicks.Count);

        return (quoteTicks.Count, nextQuote);
    }

    /// <summary>
    /// Executes an async operation with per-attempt timeout.
    /// On timeout the cancellation token is triggered and the operation retried,
    /// up to retries attempts. Returns 0 after all attempts are exhausted.
    /// </summary>
    /// <param name="day">The logical calendar day being processed (for logging).</param>
    /// <param name="timeout">Max allowed time per attempt.</param>
    /// <param name="retries">Max number of attempts including the first.</param>
    /// <param name="fetchDay">The async work to perform within the timeout.</param>
    /// <param name="logger">Logger for timeout warnings.</param>
    /// <param name="cancellationToken">Outer cancellation token propagates as-is.</param>
    internal static async Task<long> DownloadDayWithRetries(
        DateTime day,
        TimeSpan timeout,
        int retries,
        Func<CancellationToken, Task<long>> fetchDay,
        ILogger? logger,
        CancellationToken cancellationToken)
    {
        // If retries is zero or negative, no attempt runs and the day counts as 0 ticks.
        for (var attempt = 1; attempt <= retries; attempt++)
        {
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A zero or negative timeout means the attempt has no time limit.
            if (timeout > TimeSpan.Zero)
                linkedCts.CancelAfter(timeout);

            try
            {
                return await fetchDay(linkedCts.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                logger?.LogWarning(
                    "{Date}: attempt {Attempt}/{Max} timed out after {Timeout}s — retrying",
                    day, attempt, retries, (int)timeout.TotalSeconds);
            }
        }

        logger?.LogWarning(
            "Skipping {Date} — exhausted {MaxRetries} attempts",
            day, retries);

        return 0;
    }

    /// <summary>
    /// Merges bid and ask ticks into QuoteTick records, one per timestamp.
    /// </summary>
    internal static List<QuoteTick> BuildQuoteTicks(
        List<(long Timestamp, decimal Value)> bidTicks,
        List<(long Timestamp, decimal Value)> askTicks)
    {
        // With no carried quote, the first tick appears only once both sides have been seen in
        // this input.
        return MergeQuoteTicks(bidTicks, askTicks, default, out _);
    }

    /// <summary>
    /// Reads the last stored quote before the given day, first from the quote tick file and
    /// otherwise from the raw bid and ask tick files.
    /// </summary>
    internal static BidAskPair LoadDayBarRange(
        WelvoroDataWriter writer,
        string symbolName,
        AssetClass assetClass,
        DateTime day)
    {
        var tickPath = writer.GetTickBinaryPath(symbolName, assetClass);

        // The merged quote file takes priority. The raw files are used only when both a bid and an
        // ask exist before the day. Otherwise both sides are null.
        var quote = ReadLastQuoteBefore(tickPath, day, BinaryBarReader.BarType.QuoteTick);
        if (quote.HasValue)
            return new BidAskPair(quote.Value.Item1, quote.Value.Item2);

        // For example, dir/name.ammb yields dir/name_Bid.ammb and dir/name_Ask.ammb, the names the writer gives the raw files.
        var basePath = Path.Combine(
            Path.GetDirectoryName(tickPath)!,
            Path.GetFileNameWithoutExtension(tickPath));

        var bid = ReadLastQuoteBefore(basePath + "_Bid.ammb", day, BinaryBarReader.BarType.TradeTick);
        var ask = ReadLastQuoteBefore(basePath + "_Ask.ammb", day, BinaryBarReader.BarType.TradeTick);

        if (bid.HasValue && ask.HasValue)
            return new BidAskPair(bid.Value.Item1, ask.Value.Item1);

        return default;
    }

    /// <summary>
    /// The last stored quote strictly before the day: bid and ask from the quote tick file, or the
    /// price twice from a raw bid or ask tick file. Null when the file is missing or holds nothing
    /// earlier.
    /// </summary>
    private static (decimal, decimal)? ReadLastQuoteBefore(string path, DateTime day, BinaryBarReader.BarType kind)
    {
        if (!File.Exists(path))
            return null;

        Tick? last = null;
        var symbol = Symbol.Parse(Path.GetFileNameWithoutExtension(path));
        foreach (var tick in BinaryBarReader.ReadTicksExactAsync(symbol, path, DateTime.MinValue, day.Date, TimeZoneInfo.Utc).ToBlockingEnumerable())
            last = tick;

        if (last is null)
            return null;
        if (kind != BinaryBarReader.BarType.QuoteTick)
            return (last.Price, last.Price);
        return last.BidPrice is { } bid && last.AskPrice is { } ask ? (bid, ask) : null;
    }

    internal static List<QuoteTick> MergeQuoteTicks(
        List<(long Timestamp, decimal Value)> bidTicks,
        List<(long Timestamp, decimal Value)> askTicks,
        BidAskPair pendingIn,
        out BidAskPair pendingOut)
    {
        // The capacity is an upper bound, because at most one tick is emitted per distinct
        // timestamp.
        var ticks = new List<QuoteTick>(bidTicks.Count + askTicks.Count);
        pendingOut = default;

        // Merge both sides into a single stream sorted by timestamp, tagging each entry
        var entries = new List<(long Ts, decimal Value, bool IsBid)>();
        foreach (var (ts, val) in bidTicks)
            entries.Add((ts, val, true));
        foreach (var (ts, val) in askTicks)
            entries.Add((ts, val, false));

        // OrderBy is a stable sort. Within one timestamp, all bids stay ahead of all asks, each in
        // arrival order, so the last value of each side is the one that counts.
        entries = entries.OrderBy(e => e.Ts).ToList();

        // The 0 is only a placeholder; haveBid and haveAsk decide whether a side is known.
        decimal lastBid = pendingIn.Bid ?? 0;
        decimal lastAsk = pendingIn.Ask ?? 0;
        bool haveBid = pendingIn.Bid.HasValue;
        bool haveAsk = pendingIn.Ask.HasValue;
        long currentTs = 0;

        int i = 0;
        while (i < entries.Count)
        {
            currentTs = entries[i].Ts;

            // Update side values for same-timestamp entries (last side value wins)
            while (i < entries.Count && entries[i].Ts == currentTs)
            {
                var (_, val, isBid) = entries[i];
                if (isBid)
                {
                    lastBid = val;
                    haveBid = true;
                }
                else
                {
                    lastAsk = val;
                    haveAsk = true;
                }
                i++;
            }

            // Emit one snapshot per timestamp once both sides are known and not crossed
            if (haveBid && haveAsk && lastBid <= lastAsk)
            {
                var dt = DateTimeOffset.FromUnixTimeMilliseconds(currentTs).UtcDateTime;
                ticks.Add(new QuoteTick(dt, lastBid, lastAsk, 0L, 0L));
            }
        }

        // The carry reflects the last values seen even if the final snapshot was crossed. A side
        // never seen, including in pendingIn, stays null.
        pendingOut = new BidAskPair(
            haveBid ? lastBid : null,
            haveAsk ? lastAsk : null);

        return ticks;
    }

    internal static AssetClass ResolveAssetClass(string symbolName)
    {
        return CTraderSymbolRules.DetermineAssetClass(symbolName);
    }

    /// <summary>
    /// Carries unpaired bid/ask values between daily chunks so streaming chunked downloads
    /// produce identical quote ticks as a single full-range download.
    /// </summary>
    internal readonly record struct BidAskPair(decimal? Bid, decimal? Ask);
}
