/*
 * Runs manual forward-test sessions that replay a bounded historical window across one or more
 * strategies, so a user can place orders and watch screeners while playback advances.
 * StartSessionAsync validates the request, registers the session and starts preparation in the
 * background. Playback runners, ProcessSignals and the depth-replay helpers then feed bars and
 * order-book snapshots into the strategy engines and the session's authority engine. The history,
 * drawings and screener readers wait for preparation or pending replay and hold the session's
 * ProcessGate while reading, while status building copies membership under MembershipGate. Book
 * limit orders are queued in the session's replay-depth state and filled against later book
 * snapshots instead of being sent to the engine when placed.
 */
using System.Text.Json;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Api.Services.Screener;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.MarketDepth;
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;
using WELVORO.Screener.Models;
using Strings = WELVORO.Api.Services.Resources.ProviderCatalog;

namespace WELVORO.Api.Services;

/// <summary>
/// Executes one or more symbol strategies against the same finite historical minute stream.
/// </summary>
public sealed partial class ManualForwardTestService : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// One second as a fraction of a day, that is 1 / 86,400.
    /// </summary>
    internal const double DaysPerSecond = 1.1574074074074073e-05;
    internal const double PipMultiplier = 10000d;
    /// <summary>
    /// 24 × 60 × 60 × 1000 = 86,400,000 milliseconds in a day.
    /// </summary>
    private const double MillisecondsPerDay = 8.64e+07;
    private readonly BacktestService _backtest;
    private readonly LiveTradingService _liveTrading;
    private readonly ScreenerManager _screener;
    private readonly WebSocketHandler _websocket;
    private readonly Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<ManualForwardTestService> _logger;
    private readonly ManualForwardHistoryStore? _history;
    /// <summary>
    /// Nonzero once disposed; StartSessionAsync reads it with Volatile.Read and refuses new
    /// sessions when it is set.
    /// </summary>
    private int _disposed;
    private Func<Task>? _afterReplayRefreshForTesting;
    /// <summary>
    /// Invoked by CountStatusBars with the strategy id before each count, so tests can see every
    /// call.
    /// </summary>
    private Action<string>? _countingStatusBarsForTesting;
    internal static readonly TimeSpan RemovedSessionRetention;
    /// <summary>
    /// 2,097,152 bytes is 2 × 1024 × 1024.
    /// </summary>
    internal const int MaxPayloadBytes = 2097152;
    private static readonly TimeSpan HistoryRetention;
    private static readonly HashSet<string> SupportedTimeframes;
    private const int BarsNotificationPageSize = 300;
    private static readonly JsonSerializerOptions HostServiceJsonOptions;
    internal const long SequenceCeiling = 9_000_000_000_000;
    private const int DepthStreamBufferBars = 20;
    private const int MaximumDepthStreamPeekBars = 2_000;
    /// <summary>
    /// When the DepthDirectoryResolverForTesting value read by OpenDepthStream is set, it replaces
    /// normal depth-source planning, and a null directory from it leaves no source, which
    /// OpenDepthStream reports as a request error.
    /// </summary>
    private Func<string, string, string>? _depthDirectoryResolver;

    public const string BookLimitOrderTag = "replay-book";

    /// <summary>
    /// Returns at once with Configuring status and sequence 0; preparation runs on the thread pool,
    /// so preparation failures reach callers only through later status reads or waits, not through
    /// this task.
    /// </summary>
    public Task<ManualForwardSessionStartResponse> StartSessionAsync(
        ManualForwardSessionStartRequest request,
        string configurationName,
        CancellationToken cancellationToken = default,
        Guid? configurationId = null)
    {
        // The disposal check comes before any work, so a disposed service never registers a
        // session or starts preparation.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        request = Normalize(request);
        // The "N" format writes the Guid as 32 hex digits without hyphens, giving ids of "fwd_"
        // plus 32 characters.
        string id = "fwd_" + Guid.NewGuid().ToString("N");
        var session = new ManualForwardSession(id, request)
        {
            ConfigurationName = string.IsNullOrWhiteSpace(configurationName) ? null : configurationName.Trim(),
            ConfigurationId = configurationId
        };
        // The history reservation is started only when a store exists, and it runs alongside
        // preparation rather than before it.
        if (_history is not null)
            session.HistoryReservationTask = ReserveHistoryAsync(session);
        // StartPlayback takes the same PlaybackGate, so playback cannot start for this session
        // until it is registered and PreparationTask is assigned.
        lock (session.PlaybackGate)
        {
            // A Guid collision is treated as an error and is not retried with a new id.
            if (!_sessions.TryAdd(id, session))
                throw new InvalidOperationException("Forward-test session identifier collided: " + id + Strings.CL());
            // The websocket job buffer is created before preparation is started for this id.
            _websocket.InitializeJobBuffer(id);
            // Passing CancellationToken.None means Task.Run never skips the delegate; stopping
            // preparation is left to the session itself.
            session.PreparationTask = Task.Run(() => PrepareSessionAsync(session), CancellationToken.None);
        }
        return Task.FromResult(new ManualForwardSessionStartResponse
        {
            SessionId = id,
            Status = ManualForwardSessionStatus.Configuring,
            Sequence = 0,
            CreatedAtUtc = session.CreatedAtUtc
        });
    }

    /// <summary>
    /// Clamps the clock to the strategy's lifetime: it starts from the session clock, else the add
    /// time, else the window start, then lifts it to AddedAtUtc if earlier and caps it at
    /// RemovedAtUtc unless the strategy was traded by hand. Example: session at 10:30, added 10:00,
    /// removed 10:15 gives 10:15, or 10:30 when TradedByHand is set.
    /// </summary>
    private static DateTime StrategyTimeUtc(ManualForwardSession session, ManualForwardStrategyRuntime strategy)
    {
        DateTime current = session.CurrentTimeUtc ?? strategy.AddedAtUtc ?? session.Request.ForwardWindowStartUtc;
        if (strategy.AddedAtUtc is DateTime added && current < added)
            current = added;
        if (strategy.RemovedAtUtc is DateTime removed && !strategy.TradedByHand && removed < current)
            current = removed;
        return current;
    }

    /// <summary>
    /// Caches each symbol's bars sorted by Timestamp then EndTime, keyed with the total bar count
    /// at build time; when Prepared.Bars has grown, the count differs and the array is rebuilt.
    /// Callers share the returned array and must not modify it.
    /// </summary>
    private static Bar[] GetSymbolBars(ManualForwardStrategyRuntime strategy, Symbol symbol)
    {
        // The lock keeps concurrent callers from rebuilding at the same time and writing the cache
        // dictionary together.
        lock (strategy.BarCacheGate)
        {
            int count = strategy.Prepared.Bars.Count;
            if (strategy.SymbolBarCache.TryGetValue(symbol, out var cached) && cached.Item1 == count)
                return cached.Item2;
            Bar[] bars = strategy.Prepared.Bars
                .Where(bar => bar.Symbol == symbol)
                .OrderBy(bar => bar.Timestamp)
                .ThenBy(bar => bar.EndTime)
                .ToArray();
            strategy.SymbolBarCache[symbol] = (count, bars);
            return bars;
        }
    }

    /// <summary>
    /// Starts a runner unless the session is cancelled or a runner is active; a still-running task
    /// blocks a new runner only while its own Cancellation is null or not requested, so a runner
    /// being cancelled can be replaced while it winds down.
    /// </summary>
    private void StartPlayback(ManualForwardSession session)
    {
        lock (session.PlaybackGate)
        {
            if (session.Cts.IsCancellationRequested)
                return;
            var current = session.PlaybackRunner;
            if (current is not null)
            {
                var running = current.Task;
                if (running is not null && !running.IsCompleted)
                {
                    var cancellation = current.Cancellation;
                    if (cancellation is null || !cancellation.IsCancellationRequested)
                        return;
                }
            }
            var runner = new PlaybackRunner(session.Cts.Token);
            session.PlaybackRunner = runner;
            // Each runner is kept in PlaybackRunners as well as becoming the current runner.
            session.PlaybackRunners.Add(runner);
            // Task is assigned inside the lock, so any later StartPlayback call sees this runner
            // with its Task set.
            runner.Task = Task.Run(() => RunPlaybackAsync(session, runner), CancellationToken.None);
        }
    }

    /// <summary>
    /// For each signal, feeds the bar to the strategy engine only while the strategy is observing,
    /// passes it to every bound screener row whose symbol matches the bar's ticker without regard
    /// to case, then drains PendingSignals. Every drained signal increments SignalCount, but DTOs
    /// are returned only when collect is true, so callers can advance without building results.
    /// </summary>
    private List<ManualForwardSignalDto> ProcessSignals(
        ManualForwardSession session,
        IReadOnlyList<ManualForwardSignal> signals,
        bool collect)
    {
        var result = new List<ManualForwardSignalDto>();
        foreach (var signal in signals)
        {
            if (signal.Strategy.IsObserving)
                signal.Strategy.Prepared.Engine.ProcessLiveBar(signal.Bar, signal.Strategy.Prepared.Request.FillMarketOrdersOnBarClose);
            foreach (var screener in session.ScreenerRuntimes.Values)
            {
                // A strategy with no bound rows in a screener yields an empty list, so it is
                // skipped.
                foreach (var rowId in screener.RowsByStrategyId.GetValueOrDefault(signal.Strategy.Id) ?? new List<string>())
                {
                    // Single throws when a bound row id is missing from Config.Rows or appears
                    // twice, so RowsByStrategyId must stay in step with the screener
                    // configuration.
                    if (screener.Request.Config.Rows.Single(row => row.RowId == rowId).Symbol
                        .Equals(signal.Bar.Symbol.Ticker, StringComparison.OrdinalIgnoreCase))
                        screener.Session.OnBar(rowId, signal.Bar);
                }
            }
            // Draining after the engine and screeners have seen the bar means signals queued while
            // this bar was processed are included.
            while (signal.Strategy.PendingSignals.TryDequeue(out var pending))
            {
                signal.Strategy.SignalCount++;
                if (collect)
                    result.Add(pending);
            }
        }
        return result;
    }

    /// <summary>
    /// Status, error, completion time and membership are copied together under MembershipGate so
    /// they describe one moment; slice progress and the clock are read outside the lock. Example:
    /// 40 of 160 slices processed gives progress 0.25 and 120 remaining; with no slices, progress
    /// is 0.
    /// </summary>
    private ManualForwardSessionStatusResponse BuildStatusResponse(ManualForwardSession session)
    {
        long sequence;
        string status;
        DateTime? completedAtUtc;
        string? error;
        ManualForwardStrategyRuntime[] strategies;
        ManualForwardScreenerRuntime[] screeners;
        lock (session.MembershipGate)
        {
            // Sequence is read with Volatile.Read to get its latest written value.
            sequence = Volatile.Read(ref session.Sequence);
            status = session.Status;
            error = session.Error;
            completedAtUtc = session.CompletedAtUtc;
            strategies = session.Strategies.Values.ToArray();
            screeners = session.ScreenerRuntimes.Values.ToArray();
        }
        int total = session.Slices.Count;
        int processed = session.NextSliceIndex;
        return new ManualForwardSessionStatusResponse(
            session.Id,
            sequence,
            session.ConfigurationName ?? string.Empty,
            status,
            session.Request.ForwardWindowStartUtc,
            session.CurrentTimeUtc ?? session.Request.ForwardWindowStartUtc,
            session.Request.ForwardWindowEndUtc,
            total == 0 ? 0 : (double)processed / total,
            processed,
            total - processed,
            session.CreatedAtUtc,
            completedAtUtc,
            error ?? string.Empty,
            session.Authority?.Engine.Orders.PendingOrders.Count,
            strategies.Select(strategy => BuildStrategyStatus(session, strategy)).ToList(),
            screeners.Select(screener => BuildScreenerStatus(screener)).ToList());
    }

    /// <summary>
    /// Uses the final backtest result's metrics when present and otherwise derives them from closed
    /// trades in the account snapshot. Example: closed PnLs +30, +20 and −10 give 2 wins of 3, a
    /// win rate of 66.67%, gross profit 50, gross loss 10 and profit factor 5; no losses with some
    /// profit gives decimal.MaxValue, and neither gives 0.
    /// </summary>
    private static ManualForwardResultsResponse BuildResults(ManualForwardSession session)
    {
        BacktestResult? final = session.FinalResult;
        var account = BuildAccountSnapshot(session);
        // Open trades are left out of every derived statistic.
        var trades = account.Trades.Where(trade => !trade.IsOpen).ToList();
        int wins = trades.Count(trade => trade.Pnl > 0);
        decimal grossProfit = trades.Where(trade => trade.Pnl > 0).Sum(trade => trade.Pnl);
        decimal grossLoss = Math.Abs(trades.Where(trade => trade.Pnl < 0).Sum(trade => trade.Pnl));
        var curve = BuildEquityCurve(session.Authority?.Engine.Equity.Points, account.StartingCash, session.Request.ForwardWindowStartUtc, trades);
        // Derived return: starting cash 10,000 and equity 10,500 gives 5%, and zero starting cash
        // gives 0 rather than dividing by zero. The engine's MaxDrawdown is multiplied by 100 to
        // become a percentage.
        return new ManualForwardResultsResponse
        {
            SessionId = session.Id,
            Sequence = Volatile.Read(ref session.Sequence),
            Status = session.Status,
            CurrentSimTimeUtc = session.CurrentTimeUtc,
            Account = account,
            TotalReturnPct = final?.TotalReturnPct
                ?? (account.StartingCash == 0 ? 0 : (account.Equity - account.StartingCash) / account.StartingCash * 100m),
            MaxDrawdownPct = final?.MaxDrawdownPct
                ?? (session.Authority?.Engine.Equity.MaxDrawdown ?? 0) * 100m,
            ProfitFactor = final?.ProfitFactor
                ?? (grossLoss == 0 ? (grossProfit > 0 ? decimal.MaxValue : 0) : grossProfit / grossLoss),
            WinRate = final?.WinRate
                ?? (trades.Count == 0 ? 0 : (decimal)wins / trades.Count * 100m),
            TotalTrades = final?.TotalTrades ?? trades.Count,
            EquityCurve = curve.Item1,
            SourcePath = curve.Item2
        };
    }

    /// <summary>
    /// In hedging mode a position id is required because one symbol can hold several positions;
    /// otherwise the first enumerated entry whose id equals positionId is returned, and no match
    /// throws.
    /// </summary>
    private static Position FindPosition(BacktestEngine engine, Symbol symbol, long? positionId)
    {
        if (!positionId.HasValue && engine.Orders.GetAccountingMode(symbol) == PositionAccountingMode.Hedging)
            throw new InvalidOperationException($"{Strings.ajd()}{symbol}{Strings.Bc()}");
        foreach (var (position, id) in EnumeratePositions(engine, symbol))
        {
            if (id == positionId)
                return position;
        }
        throw new InvalidOperationException($"{Strings.ajE()}{symbol}{Strings.Bc()}");
    }

    /// <summary>
    /// Emits one entry per non-conversion symbol of each strategy that has an authority mapping and
    /// a positive last close. Margin for one unit at that close is computed only when the authority
    /// symbol has no margin schedule id; with a schedule, or when the calculation throws one of the
    /// listed exception types, 0 is reported.
    /// </summary>
    private static List<ManualForwardInstrumentMarginDto> BuildInstrumentMargins(ManualForwardSession session, MarginContext margin)
    {
        var result = new List<ManualForwardInstrumentMarginDto>();
        foreach (var strategy in session.Strategies.Values)
        {
            foreach (var config in strategy.Prepared.Config.Symbols)
            {
                if (config.IsCurrencyConversionOnly)
                    continue;
                if (!margin.ByObserverSymbol.TryGetValue(config.Symbol, out var group))
                    continue;
                if (!margin.LastBars.TryGetValue(group.Authority.Symbol, out var bar))
                    continue;
                // A zero or negative close cannot price an opening margin, so such symbols get no
                // entry.
                if (bar.Close <= 0)
                    continue;
                decimal? marginPerUnit = null;
                if (string.IsNullOrWhiteSpace(group.Authority.MarginScheduleId))
                {
                    try
                    {
                        marginPerUnit = margin.Engine.Orders.CalculateOpeningMargin(group.Authority.Symbol, 1m, bar.Close);
                    }
                    catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArithmeticException)
                    {
                    }
                }
                var instrument = ResolveInstrumentRequest(strategy, config.Symbol);
                result.Add(new ManualForwardInstrumentMarginDto(instrument.Id, instrument.Symbol, strategy.Id, marginPerUnit ?? 0m, null));
            }
        }
        return result;
    }

    /// <summary>
    /// Counts the strategy's bars inside the forward window from its add time, dropping bars that
    /// end after removal unless it was traded by hand. Every call scans all of Prepared.Bars.
    /// </summary>
    private int CountStatusBars(ManualForwardSession session, ManualForwardStrategyRuntime strategy)
    {
        CountingStatusBarsForTesting?.Invoke(strategy.Id);
        DateTime start = strategy.AddedAtUtc ?? session.Request.ForwardWindowStartUtc;
        int count = 0;
        foreach (var bar in strategy.Prepared.Bars)
        {
            if (!IsWithinWindow(bar, start, session.Request.ForwardWindowEndUtc))
                continue;
            // The negated comparison keeps a bar that ends exactly at removal: with removal at
            // 10:15, a bar ending 10:15 counts and one ending 10:16 does not.
            if (strategy.RemovedAtUtc is DateTime removed && !strategy.TradedByHand && !(bar.EndTime <= removed))
                continue;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Requires UTC bounds, an end strictly after the start, at least one strategy, non-negative
    /// warmup, a valid speed, and non-blank strategy and screener ids that are unique under ordinal
    /// comparison, so "A" and "a" differ. Only ChartBarCapacity is rewritten, clamped to
    /// 100..20,000: 50 becomes 100 and 50,000 becomes 20,000, returned in a copy made by with.
    /// </summary>
    private static ManualForwardSessionStartRequest Normalize(ManualForwardSessionStartRequest request)
    {
        ArgumentNullException.ThrowIfNull(request, Strings.dF());
        // Unspecified or Local kinds are rejected, not converted.
        if (request.ForwardWindowStartUtc.Kind != DateTimeKind.Utc || request.ForwardWindowEndUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentException(Strings.ajJ(), Strings.dF());
        if (request.ForwardWindowEndUtc <= request.ForwardWindowStartUtc)
            throw new ArgumentException(Strings.ajj(), Strings.dF());
        if (request.Strategies.Count == 0)
            throw new ArgumentException(Strings.ajK(), Strings.dF());
        if (request.WarmupDays < 0)
            throw new ArgumentOutOfRangeException(Strings.dF(), Strings.ajk());
        ValidateSpeed(request.InitialSpeed);
        int chartBarCapacity = Math.Clamp(request.ChartBarCapacity, 100, 20000);
        var strategyIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var strategy in request.Strategies)
        {
            if (string.IsNullOrWhiteSpace(strategy.StrategyId) || !strategyIds.Add(strategy.StrategyId))
                throw new ArgumentException(Strings.ajL(), Strings.dF());
        }
        var screenerIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var screener in request.Screeners)
        {
            if (string.IsNullOrWhiteSpace(screener.ScreenerId) || !screenerIds.Add(screener.ScreenerId))
                throw new ArgumentException(Strings.ajl(), Strings.dF());
        }
        return request with { ChartBarCapacity = chartBarCapacity };
    }

    /// <summary>
    /// When the engine's latest margin refusal belongs to this order, the message names side,
    /// invariant-formatted quantity, and required and free margin in the account currency;
    /// otherwise the trimmed reject reason, or a default when blank, is used. Only the most recent
    /// refusal is consulted, so an older refusal for the same order falls back to the reject
    /// reason.
    /// </summary>
    private static string DescribeRejection(BacktestEngine engine, Order order, string symbolLabel)
    {
        if (engine.Orders.LastMarginRefusal is { } refusal && refusal.OrderId == order.Id)
        {
            string side = order.IsBuy ? Strings.ajo() : Strings.ajO();
            string quantity = order.Quantity.ToString(Strings.ajP(), System.Globalization.CultureInfo.InvariantCulture);
            return $"{Strings.ajp()}{side}{Strings.BI()}{quantity}{Strings.BI()}{symbolLabel}{Strings.ajQ()}{FormatMoney(refusal.RequiredMargin)}{Strings.BI()}{refusal.AccountCurrency}{Strings.aJN()}{FormatMoney(refusal.FreeMargin)}{Strings.BI()}{refusal.AccountCurrency}{Strings.ajq()}"
                + Strings.ajR();
        }
        string reason = string.IsNullOrWhiteSpace(order.RejectReason)
            ? Strings.ajr()
            : order.RejectReason.Trim();
        return Strings.ajS() + reason;
    }

    /// <summary>
    /// Refuses actions while the session is terminal, still configuring, or in one further status,
    /// checked in that order so a terminal status decides the message first.
    /// </summary>
    private static void EnsureAcceptsAction(ManualForwardSession session, string action)
    {
        if (IsTerminalStatus(session.Status))
            throw new ManualForwardRequestException(
                $"{Strings.aKa()}{session.Status}{Strings.aKB()}{action}{Strings.Bc()}",
                Strings.ajx());
        if (string.Equals(session.Status, ManualForwardSessionStatus.Configuring, StringComparison.Ordinal))
            throw new ManualForwardRequestException(Strings.aKb() + action + Strings.Bc(), Strings.ajx());
        if (string.Equals(session.Status, Strings.aKC(), StringComparison.Ordinal))
            throw new ManualForwardRequestException(Strings.aKc() + action + Strings.aKD(), Strings.aKd());
    }

    /// <summary>
    /// Four provider values map to fixed labels and any other provider is used as its own label; a
    /// non-blank account id is appended trimmed.
    /// </summary>
    private static string FormatAccountLabel(string provider, string accountId)
    {
        string label;
        if (provider == Strings.mB())
            label = Strings.aaD();
        else if (provider == Strings.fe())
            label = Strings.TG();
        else if (provider == Strings.Ff())
            label = Strings.Fm();
        else if (provider == Strings.Cp())
            label = Strings.KQ();
        else
            label = provider;
        if (string.IsNullOrWhiteSpace(accountId))
            return label;
        return label + Strings.aKj() + accountId.Trim();
    }

    /// <summary>
    /// Plans a depth source for the strategy's primary instrument over the forward window, from the
    /// test resolver or from the backtest data folder with depth replay forced at 100 levels, and
    /// opens a book enumerator. The listed exception types become part of a
    /// ManualForwardRequestException message; other exceptions propagate. The stream is registered
    /// under its Symbol and, if the clock is already set, advanced to it without emitting books.
    /// </summary>
    private DepthReplayStream OpenDepthStream(ManualForwardSession session, ManualForwardStrategyRuntime strategy)
    {
        var instrument = ResolveInstrumentRequest(strategy, strategy.Prepared.PrimaryInstrument.Symbol);
        DateTime start = session.Request.ForwardWindowStartUtc;
        DateTime end = session.Request.ForwardWindowEndUtc;
        var symbol = TradingVenueSymbolResolver.ResolveForDataFeed(instrument.Symbol, instrument.DataFeedId);
        string label = Strings.aKx() + instrument.DataFeedId + Strings.Dx() + symbol.Ticker;
        IPlannedMarketDepthReplaySource? source = null;
        string? error = null;
        try
        {
            var resolver = DepthDirectoryResolverForTesting;
            if (resolver is not null)
            {
                string? directory = resolver(symbol.Ticker, instrument.DataFeedId);
                if (directory is not null)
                    source = FileMarketDepthReplaySource.Plan(directory, label, start, end);
            }
            else
            {
                source = global::Backtesting.BacktestInstrumentResolver.PlanMarketDepthSources(
                    _backtest.DataFolder,
                    new App.Collections.SingleItemList<(BacktestInstrumentRequest, Symbol)>(
                        (instrument with { ReplayMarketDepth = true, MarketDepthLevels = 100 }, symbol)),
                    start,
                    end)[instrument.Id];
            }
        }
        catch (Exception failure) when (failure is InvalidOperationException or ArgumentException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            error = failure.Message;
        }
        if (source is null)
        {
            throw new ManualForwardRequestException(
                Strings.aKY() + instrument.Symbol + Strings.Cx() + label + Strings.aKy()
                + start.ToString(Strings.wL()) + Strings.aJN() + end.ToString(Strings.wL()) + Strings.aKZ()
                + (error is null ? string.Empty : Strings.Cx() + error + Strings.tQ()),
                Strings.aKz());
        }
        DateTime? first = source.FirstTimestampUtc;
        // Reading starts ten minutes before the first stored book but never before the window
        // start: start 09:00 with first book 09:30 reads from 09:20, while a first book at 09:05
        // reads from 09:00.
        DateTime readFrom = first is DateTime firstUtc && firstUtc - TimeSpan.FromMinutes(10) > start
            ? firstUtc - TimeSpan.FromMinutes(10)
            : start;
        var stream = new DepthReplayStream(
            strategy.Prepared.PrimaryInstrument.Symbol,
            instrument.Symbol,
            source,
            ((IMarketDepthReplaySource)source).ReadBooks(readFrom, end, 100).GetEnumerator());
        // Dictionary Add throws if this symbol already has a stream, so each symbol holds at most
        // one.
        session.ReplayDepth.Streams.Add(stream.Symbol, stream);
        if (session.CurrentTimeUtc is DateTime current)
            AdvanceDepthStream(stream, current, null);
        return stream;
    }

    /// <summary>
    /// Consumes books up to and including untilUtc, keeping one look-ahead book in Pending so a
    /// book past the limit is not lost; each consumed book becomes Latest, is marked unpublished
    /// and goes to onBook. Example: books at 10:00, 10:01 and 10:02 with untilUtc 10:01 consume the
    /// first two and leave 10:02 pending. Once exhausted, the enumerator is not moved again.
    /// </summary>
    private static void AdvanceDepthStream(DepthReplayStream stream, DateTime untilUtc, Action<DepthSnapshot>? onBook)
    {
        while (true)
        {
            if (!stream.HasPending)
            {
                if (stream.Exhausted)
                    return;
                if (!stream.Books.MoveNext())
                {
                    stream.Exhausted = true;
                    return;
                }
                stream.Pending = stream.Books.Current;
                stream.HasPending = true;
            }
            var book = stream.Pending;
            if (SnapshotTimeUtc(book) > untilUtc)
                return;
            stream.HasPending = false;
            stream.Latest = book;
            stream.LatestPublished = false;
            onBook?.Invoke(book);
            stream.Pending = null;
        }
    }

    private void MatchBookLimits(ManualForwardSession session, DepthReplayStream stream, DepthSnapshot book)
    {
        DateTime bookTime = SnapshotTimeUtc(book);
        decimal bought = 0;
        decimal sold = 0;
        var orders = session.ReplayDepth.BookLimits
            .Where(order => order.Symbol == stream.Symbol && order.Remaining > 0 && order.PlacedAtUtc <= bookTime)
            .OrderBy(order => order.PlacedAtUtc)
            .ThenBy(order => order.Sequence)
            .ToList();
        foreach (var order in orders)
        {
            decimal available = order.IsBuy
                ? book.Asks.Where(level => level.Price <= order.LimitPrice).Sum(level => level.Size) / book.SizeScale - bought
                : book.Bids.Where(level => level.Price >= order.LimitPrice).Sum(level => level.Size) / book.SizeScale - sold;
            if (available <= 0)
                continue;
            decimal fill = Math.Min(order.Remaining, available);
            // An order whose fill fails does not reduce the liquidity left for later orders.
            if (!TryFillBookLimit(session, order, fill, bookTime))
                continue;
            if (order.IsBuy)
                bought += fill;
            else
                sold += fill;
        }
    }

    /// <summary>
    /// Mirrors a book fill into the authority engine by submitting a limit order for the fill
    /// quantity and then applying a simulated fill at the limit price. A cancelled, rejected or
    /// expired submission marks the book order rejected; a failed fill cancels the engine order and
    /// leaves the book order as it was. On success the status becomes Filled once Remaining reaches
    /// zero, else PartiallyFilled.
    /// </summary>
    private bool TryFillBookLimit(ManualForwardSession session, BookLimitOrder order, decimal quantity, DateTime timeUtc)
    {
        var engine = session.Authority.Engine;
        var submitted = engine.Orders.SubmitOrder(Order.Limit(
            session.Authority.ByObserverSymbol[order.Symbol].Authority.Symbol,
            quantity,
            order.Direction,
            order.LimitPrice,
            timeUtc,
            default,
            null,
            order.ClientOrderId,
            null,
            null,
            null,
            default));
        if (submitted.Status is OrderStatus.Cancelled or OrderStatus.Rejected or OrderStatus.Expired)
        {
            order.RejectReason = submitted.RejectReason ?? Strings.akA();
            order.Status = OrderStatus.Rejected;
            return false;
        }
        if (!engine.Orders.ApplySimulatedFillDelta(submitted.Id, quantity, order.LimitPrice, timeUtc))
        {
            engine.Orders.CancelOrder(submitted.Id, timeUtc);
            return false;
        }
        order.FilledQuantity += quantity;
        order.FilledValue += quantity * order.LimitPrice;
        order.LastFillUtc = timeUtc;
        order.EngineOrderIds.Add(submitted.Id);
        order.Status = order.Remaining <= 0 ? OrderStatus.Filled : OrderStatus.PartiallyFilled;
        return true;
    }

    /// <summary>
    /// Validates quantity, direction and a positive limit, and refuses stop-loss or take-profit. A
    /// symbol with a depth stream gets a queued BookLimitOrder that reaches the engine only when a
    /// book matches; otherwise the order goes straight to the authority engine. Exactly one of
    /// Order and BookOrder is non-null in the result.
    /// </summary>
    private static (Order? Order, BookLimitOrder? BookOrder, string Message) PlaceLimitOrder(
        ManualForwardSession session,
        ManualForwardStrategyRuntime strategy,
        ManualForwardOrderActionRequest request)
    {
        decimal quantity = ParseQuantity(request.Quantity);
        OrderDirection direction = ParseDirection(request.Direction);
        if (request.LimitPrice is not decimal limit || limit <= 0)
            throw new ManualForwardRequestException(Strings.aka(), Strings.ajx());
        if (request.StopLoss.HasValue || request.TakeProfit.HasValue)
            throw new ManualForwardRequestException(Strings.akB(), Strings.ajx());
        Symbol symbol = ResolveInstrumentConfig(strategy, request.InstrumentId).Symbol;
        // Value throws when the clock is unset, so limits can be placed only once the session has
        // a current time.
        DateTime now = session.CurrentTimeUtc.Value;
        if (session.ReplayDepth.Streams.ContainsKey(symbol))
        {
            var depth = session.ReplayDepth;
            // Post-increment gives each book order a unique sequence, used to break placement-time
            // ties in MatchBookLimits.
            long sequence = depth.NextOrderSequence++;
            var bookOrder = new BookLimitOrder(sequence, strategy.Id, symbol, direction, quantity, limit, now, request.ClientOrderId);
            session.ReplayDepth.BookLimits.Add(bookOrder);
            return (null, bookOrder,
                $"{Strings.akb()}{direction}{Strings.BI()}{quantity}{Strings.dO()}{limit}{Strings.akC()}");
        }
        var order = session.Authority.Engine.Orders.SubmitOrder(Order.Limit(
            session.Authority.ByObserverSymbol[symbol].Authority.Symbol,
            quantity,
            direction,
            limit,
            now,
            default,
            null,
            request.ClientOrderId,
            null,
            null,
            null,
            default));
        return (order, null,
            $"{Strings.akb()}{direction}{Strings.BI()}{quantity}{Strings.dO()}{limit}{Strings.akc()}");
    }

    /// <summary>
    /// True only for Indicator columns whose indicator type contains one marker value, or whose
    /// output key equals one of four values, ignoring case; a null output key gives false.
    /// </summary>
    private static bool IsIndicatorColumn(ScreenerColumnSpec column)
    {
        if (column.Kind != ScreenerColumnKind.Indicator)
            return false;
        if (!string.IsNullOrWhiteSpace(column.IndicatorType)
            && column.IndicatorType.Contains(Strings.bO(), StringComparison.OrdinalIgnoreCase))
            return true;
        if (column.OutputKey is null)
            return false;
        return column.OutputKey.Equals(Strings.bO(), StringComparison.OrdinalIgnoreCase)
            || column.OutputKey.Equals(Strings.Rz(), StringComparison.OrdinalIgnoreCase)
            || column.OutputKey.Equals(Strings.RZ(), StringComparison.OrdinalIgnoreCase)
            || column.OutputKey.Equals(Strings.np(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// While Configuring, waits for the Prepared task; afterwards it awaits that task only when
    /// faulted, which rethrows the preparation error, and otherwise returns at once. The token
    /// cancels only the wait.
    /// </summary>
    private static async Task WaitForPreparationAsync(ManualForwardSession session, CancellationToken cancellationToken)
    {
        if (string.Equals(session.Status, ManualForwardSessionStatus.Configuring, StringComparison.Ordinal))
        {
            await session.Prepared.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            return;
        }
        if (session.Prepared.Task.IsFaulted)
            await session.Prepared.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Errors from processing are absorbed here; only an OperationCanceledException raised while
    /// this token is cancelled reaches the caller.
    /// </summary>
    private static async Task RunReplayAsync(ManualForwardSession session, CancellationToken cancellationToken)
    {
        try
        {
            await ProcessPendingAsync(session, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Returns false when there is no store. A session still in memory must be terminal, and active
    /// tells the store whether it is.
    /// </summary>
    public async Task<bool> DeleteHistoryAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (_history is null)
            return false;
        bool active = _sessions.TryGetValue(sessionId, out var session);
        if (session is not null && !IsTerminalStatus(session.Status))
            throw new ManualForwardRequestException(Strings.EdM(), Strings.ajx());
        return await _history.DeleteAsync(sessionId, active, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A live session is read under ProcessGate after preparation; otherwise drawings come from
    /// stored history, and null means neither exists.
    /// </summary>
    public async Task<ManualForwardDrawingsResponse?> GetDrawingsAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            await WaitForPreparationAsync(session, cancellationToken).ConfigureAwait(false);
            await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return BuildDrawingsResponse(session.Id, session.Drawings, session.DrawingsUpdatedAtUtc);
            }
            finally
            {
                session.ProcessGate.Release();
            }
        }
        var record = await LoadHistoryAsync(sessionId, cancellationToken).ConfigureAwait(false);
        return record is null
            ? null
            : BuildDrawingsResponse(sessionId, record.Drawings, record.DrawingsUpdatedAtUtc);
    }

    /// <summary>
    /// Deletion is checked before and again after the gate wait, so a deletion made while waiting
    /// still yields null.
    /// </summary>
    public async Task<ManualForwardHistoryRecord?> GetHistoryAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (_history?.IsDeleted(sessionId) ?? false)
            return null;
        if (!_sessions.TryGetValue(sessionId, out var session))
            return await LoadHistoryAsync(sessionId, cancellationToken).ConfigureAwait(false);
        await WaitForPreparationAsync(session, cancellationToken).ConfigureAwait(false);
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return (_history?.IsDeleted(sessionId) ?? false) ? null : BuildHistoryRecord(session);
        }
        finally
        {
            session.ProcessGate.Release();
        }
    }

    /// <summary>
    /// Limit is clamped to 1..5000, and pending replay is processed before the gate is taken so
    /// rows are current. The page holds the last bars ending strictly before beforeUtc. Example:
    /// 800 recent bars with limit 300 return 300 and Complete is false; limit 1000 returns all 800
    /// and Complete is true.
    /// </summary>
    public async Task<ManualForwardBarsResponse?> GetScreenerRowBarsAsync(
        string sessionId,
        string screenerId,
        string rowId,
        int limit,
        DateTime? beforeUtc,
        CancellationToken cancellationToken = default)
    {
        limit = Math.Clamp(limit, 1, 5000);
        if (!_sessions.TryGetValue(sessionId, out var session))
            return null;
        await ProcessPendingAsync(session, cancellationToken).ConfigureAwait(false);
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!session.ScreenerRuntimes.TryGetValue(screenerId, out var screener))
                return null;
            var recent = screener.Session.TryGetRowRecentBars(rowId);
            if (recent is not { } found)
                return null;
            DateTime cutoff = beforeUtc ?? DateTime.MaxValue;
            string? strategyId = screener.BindingsByRowId.GetValueOrDefault(rowId);
            var strategy = strategyId is not null ? session.Strategies.GetValueOrDefault(strategyId) : null;
            var bars = found.Item2
                .Where(bar => bar.EndTime < cutoff)
                .TakeLast(limit)
                .Select(bar => ToBarDto(bar, strategy))
                .ToList();
            return new ManualForwardBarsResponse
            {
                SessionId = session.Id,
                Symbol = found.Item1.Symbol,
                Timeframe = found.Item1.Timeframe,
                Complete = found.Item2.Count <= bars.Count,
                Bars = bars
            };
        }
        finally
        {
            session.ProcessGate.Release();
        }
    }

    public async Task<ManualForwardScreenerSnapshot?> GetScreenerSnapshotAsync(
        string sessionId,
        string screenerId,
        CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return null;
        // Pending replay runs before taking ProcessGate, so the snapshot reflects bars already
        // due.
        await ProcessPendingAsync(session, cancellationToken).ConfigureAwait(false);
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return session.ScreenerRuntimes.TryGetValue(screenerId, out var screener)
                ? BuildScreenerSnapshot(screener)
                : null;
        }
        finally
        {
            session.ProcessGate.Release();
        }
    }

    private async Task<ManualForwardHistoryRecord?> LoadHistoryAsync(string sessionId, CancellationToken cancellationToken)
    {
        if (_history is null)
            return null;
        return await _history.LoadAsync(sessionId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the next sequence before building the payload, so the message carries a freshly
    /// allocated number.
    /// </summary>
    private async Task BroadcastStatusAsync(ManualForwardSession session)
    {
        long sequence = NextSequence(session);
        await _websocket.BroadcastManualForwardAsync(session.Id, new ManualForwardStatusWsMessage
        {
            SessionId = session.Id,
            Sequence = sequence,
            Session = BuildStatusResponse(session)
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Record equality compares members by value, but its List members compare by reference, so two
    /// keys with equal list contents in separate lists are not equal.
    /// </summary>
    private sealed record ManualForwardRequestKey(
        string DataFolder,
        string StrategyId,
        string Symbol,
        bool ReplayMarketDepth,
        bool ExtendedHours,
        string Timeframe,
        int ChartBarCapacity,
        BacktestRequest Request,
        BacktestRequest EffectiveRequest,
        BacktestExecutionAccountRequest ExecutionAccount,
        List<BacktestInstrumentRequest> Instruments,
        IReadOnlyList<ChartIndicatorDefinition> Indicators,
        List<ManualForwardPreflightProblemDto> Problems);
}
