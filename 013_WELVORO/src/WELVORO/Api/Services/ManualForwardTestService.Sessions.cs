/*
 * Keeps manual-forward replay sessions in memory and serves every request on them. A public method
 * finds the session by id, waits for preparation and for queued step commands, then takes the
 * session's ProcessGate, so slice processing, order actions and snapshots run one at a time.
 * Playback is a background runner that replays one slice a tick. A step command instead adds to
 * PendingSteps, which ProcessPendingAsync works off before the next read. Status, decision,
 * drawing and participant changes queue a history record, and requests for an id no longer in
 * memory fall back to that stored record.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Api.Services.Screener;
using WELVORO.Core.Events;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.MarketDepth;
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;
using WELVORO.Screener;
using WELVORO.Screener.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The session engine: a session's strategies are prepared from their backtests, the replay window is
/// cut into slices at the bar ends of their bars, and each slice feeds its bars to every strategy's
/// engine. The first strategy's engine is the session's one account, where orders placed by hand go.
/// </summary>
public sealed partial class ManualForwardTestService
{
    /// <summary>
    /// Sessions by id, with ordinal keys. CancelAndRemoveSessionAsync removes an entry;
    /// StopSessionAsync leaves the session here, so it stays readable from memory.
    /// </summary>
    private readonly ConcurrentDictionary<string, ManualForwardSession> _sessions = new(StringComparer.Ordinal);

    /// <summary>
    /// History is optional. Without it, ListHistoryAsync returns an empty list and
    /// QueueHistoryWrite does nothing.
    /// </summary>
    public ManualForwardTestService(
        BacktestService backtest,
        LiveTradingService liveTrading,
        ScreenerManager screener,
        WebSocketHandler websocket,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        ManualForwardHistoryStore? history = null)
    {
        _backtest = backtest;
        _liveTrading = liveTrading;
        _screener = screener;
        _websocket = websocket;
        _loggerFactory = loggerFactory;
        _logger = Microsoft.Extensions.Logging.LoggerFactoryExtensions.CreateLogger<ManualForwardTestService>(loggerFactory);
        _history = history;
    }

    internal Action<string>? CountingStatusBarsForTesting
    {
        get => _countingStatusBarsForTesting;
        set => _countingStatusBarsForTesting = value;
    }

    internal Func<string, string, string>? DepthDirectoryResolverForTesting
    {
        get => _depthDirectoryResolver;
        set => _depthDirectoryResolver = value;
    }

    /// <summary>
    /// Oldest first by creation time. Preparation is not awaited, so sessions still configuring or
    /// failed are listed too.
    /// </summary>
    public IReadOnlyList<ManualForwardSessionStatusResponse> ListSessions() =>
        _sessions.Values.OrderBy(session => session.CreatedAtUtc).Select(BuildStatusResponse).ToList();

    /// <summary>
    /// Only in-memory sessions count here; a stored replay gives null.
    /// </summary>
    public ManualForwardSessionStatusResponse? GetStatus(string sessionId) =>
        _sessions.TryGetValue(sessionId, out var session) ? BuildStatusResponse(session) : null;

    /// <summary>The stored replays, newest first.</summary>
    public async Task<IReadOnlyList<ManualForwardHistorySummary>> ListHistoryAsync(CancellationToken cancellationToken = default)
    {
        if (_history is null)
            return [];
        return (await _history.ListAsync(cancellationToken).ConfigureAwait(false))
            .OrderByDescending(summary => summary.CreatedUtc)
            .ToList();
    }

    /// <summary>
    /// Returns null for an unknown session before the command is checked, so a null command on an
    /// unknown id does not throw. The command text is trimmed and lowercased, so " Play " is
    /// accepted.
    /// </summary>
    public async Task<ManualForwardSessionStatusResponse?> ApplyPlaybackCommandAsync(string sessionId, ManualForwardPlaybackCommand command, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return null;
        ArgumentNullException.ThrowIfNull(command);
        await WaitForPreparationAsync(session, cancellationToken).ConfigureAwait(false);
        string action = (command.Command ?? string.Empty).Trim().ToLowerInvariant();
        EnsureAcceptsAction(session, action);
        switch (action)
        {
            // Status becomes Running before the runner starts, because RunPlaybackAsync leaves as
            // soon as it sees any other status.
            case "play":
                SetStatus(session, ManualForwardSessionStatus.Running);
                StartPlayback(session);
                break;
            case "pause":
                // Setting Paused stops a runner at its next status check, even if the cancellation
                // has not reached it yet.
                SetStatus(session, ManualForwardSessionStatus.Paused);
                StopPlaybackRunner(session);
                break;
            // Playback is paused first so a runner and the steps do not both advance slices. A
            // missing Steps means 1, and 0 or less is refused.
            case "step":
                int steps = command.Steps ?? 1;
                if (steps < 1)
                    throw new ManualForwardRequestException("Steps must be at least 1.", ManualForwardErrorCode.InvalidArgument);
                SetStatus(session, ManualForwardSessionStatus.Paused);
                StopPlaybackRunner(session);
                // Steps are added atomically, and ProcessPendingAsync then replays them under
                // ProcessGate before this command returns.
                Interlocked.Add(ref session.PendingSteps, steps);
                await ProcessPendingAsync(session, cancellationToken).ConfigureAwait(false);
                break;
            case "speed":
                // A running runner reads Speed before each delay, so the change takes effect from
                // its next tick without a restart.
                double speed = command.Speed ?? throw new ManualForwardRequestException("A speed command needs a speed.", ManualForwardErrorCode.InvalidArgument);
                ValidateSpeed(speed);
                session.Speed = speed;
                break;
            default:
                throw new ManualForwardRequestException("Unknown playback command '" + command.Command + "'; use play, pause, step or speed.", ManualForwardErrorCode.InvalidArgument);
        }
        // Every accepted command is broadcast before the new status is returned.
        await BroadcastStatusAsync(session).ConfigureAwait(false);
        return BuildStatusResponse(session);
    }

    public async Task<ManualForwardSnapshotResponse?> GetSnapshotAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return null;
        // Queued steps are replayed first, so the snapshot shows the state after them.
        await ProcessPendingAsync(session, cancellationToken).ConfigureAwait(false);
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var bars = new List<ManualForwardBarDto>();
            foreach (var strategy in session.Strategies.Values)
            {
                DateTime until = StrategyTimeUtc(session, strategy);
                // Bars ending after the strategy's time are dropped, and the last ChartBarCapacity
                // are kept per strategy. All strategies' bars go into one list, each tagged with
                // its strategy id by ToBarDto.
                bars.AddRange(GetSymbolBars(strategy, strategy.Prepared.PrimaryInstrument.Symbol)
                    .Where(bar => bar.EndTime <= until)
                    .TakeLast(session.Request.ChartBarCapacity)
                    .Select(bar => ToBarDto(bar, strategy)));
            }
            return new ManualForwardSnapshotResponse
            {
                Session = BuildStatusResponse(session),
                Bars = bars,
                Signals = session.SignalHistory.Select(entry => entry.Signal).ToList(),
                Account = session.Authority is null ? null : BuildAccountSnapshot(session),
                Screeners = session.ScreenerRuntimes.Values.Select(BuildScreenerSnapshot).ToList()
            };
        }
        finally
        {
            session.ProcessGate.Release();
        }
    }

    public async Task<ManualForwardOrderActionResponse?> ApplyOrderActionAsync(string sessionId, ManualForwardOrderActionRequest request, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return null;
        ArgumentNullException.ThrowIfNull(request);
        // Queued steps run before the order, so the order is stamped with the time after them.
        await ProcessPendingAsync(session, cancellationToken).ConfigureAwait(false);
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        Order? order;
        // The action is parsed before the try block, but validated inside it, so a refused action
        // still releases the gate.
        string action = (request.Action ?? string.Empty).Trim().ToLowerInvariant();
        try
        {
            EnsureAcceptsAction(session, action);
            var strategy = session.Strategies.GetValueOrDefault(request.StrategyId)
                ?? throw new ManualForwardRequestException("No strategy '" + request.StrategyId + "' in this session.", ManualForwardErrorCode.InvalidArgument);
            // Whichever strategy the request names, the order goes on the shared account's engine.
            var engine = session.Authority.Engine;
            // An order needs a replay time for its timestamp, so it is refused before any slice
            // has run.
            DateTime now = session.CurrentTimeUtc ?? throw new ManualForwardRequestException("The session has not replayed a bar yet.", ManualForwardErrorCode.InvalidState);
            switch (action)
            {
                case "market":
                {
                    var config = ResolveInstrumentConfig(strategy, request.InstrumentId);
                    // The strategy's instrument is translated to the account's instrument of the
                    // same symbol. The indexer throws when MapToAuthority found no such account
                    // instrument.
                    var symbol = session.Authority.ByObserverSymbol[config.Symbol].Authority.Symbol;
                    order = engine.Orders.SubmitOrder(Order.Market(symbol, ParseQuantity(request.Quantity), ParseDirection(request.Direction), now,
                        submissionSource: OrderSubmissionSource.Manual));
                    if (order.Status is OrderStatus.Rejected)
                        throw new ManualForwardRequestException(DescribeRejection(engine, order, config.Symbol.Ticker), ManualForwardErrorCode.InvalidState);
                    // Stop loss and take profit are set by symbol after the fill. Their results
                    // are not checked here, unlike in the protect action.
                    if (request.StopLoss is decimal stop)
                        engine.Orders.SetStopLoss(symbol, stop);
                    if (request.TakeProfit is decimal target)
                        engine.Orders.SetTakeProfit(symbol, target);
                    break;
                }
                case "limit":
                    order = PlaceLimitOrder(session, strategy, request).Order;
                    break;
                // The close is a market order the other way for the whole size, with Exit intent
                // aimed at PositionId. For example, a short of -3 closes with Buy 3.
                case "close":
                {
                    var config = ResolveInstrumentConfig(strategy, request.InstrumentId);
                    var symbol = session.Authority.ByObserverSymbol[config.Symbol].Authority.Symbol;
                    var position = FindPosition(engine, symbol, request.PositionId);
                    order = engine.Orders.SubmitOrder(Order.Market(symbol, Math.Abs(position.Quantity),
                        position.IsLong ? OrderDirection.Sell : OrderDirection.Buy, now, OrderIntent.Exit, request.PositionId,
                        submissionSource: OrderSubmissionSource.Manual));
                    break;
                }
                case "cancel":
                {
                    // Depth-book limit orders are looked up first by sequence, and only while they
                    // still have quantity left. Anything else goes to the engine, and failing both
                    // is refused.
                    long id = request.OrderId ?? throw new ManualForwardRequestException("A cancel needs an order id.", ManualForwardErrorCode.InvalidArgument);
                    var book = session.ReplayDepth.BookLimits.FirstOrDefault(candidate => candidate.Sequence == id && candidate.Remaining > 0);
                    if (book is not null)
                        book.Status = OrderStatus.Cancelled;
                    else if (!engine.Orders.CancelOrder(id, now))
                        throw new ManualForwardRequestException("No pending order " + id + " to cancel.", ManualForwardErrorCode.InvalidState);
                    // Cancel and protect return no order; the response counts that as accepted.
                    order = null;
                    break;
                }
                case "protect":
                {
                    var config = ResolveInstrumentConfig(strategy, request.InstrumentId);
                    var symbol = session.Authority.ByObserverSymbol[config.Symbol].Authority.Symbol;
                    if (request.StopLoss is decimal stop && !engine.Orders.SetStopLoss(symbol, stop, request.PositionId))
                        throw new ManualForwardRequestException("The stop loss was refused.", ManualForwardErrorCode.InvalidState);
                    if (request.TakeProfit is decimal target && !engine.Orders.SetTakeProfit(symbol, target, request.PositionId))
                        throw new ManualForwardRequestException("The take profit was refused.", ManualForwardErrorCode.InvalidState);
                    order = null;
                    break;
                }
                default:
                    throw new ManualForwardRequestException("Unknown order action '" + request.Action + "'; use market, limit, close, cancel or protect.", ManualForwardErrorCode.InvalidArgument);
            }
            // Reached only when the action succeeded. The strategy's status then reads Manual
            // instead of Observing.
            strategy.TradedByHand = true;
        }
        finally
        {
            session.ProcessGate.Release();
        }
        // Broadcasting happens after the gate is released, so listeners are not served while it is
        // held.
        await BroadcastStatusAsync(session).ConfigureAwait(false);
        return new ManualForwardOrderActionResponse
        {
            SessionId = session.Id,
            Seq = Volatile.Read(ref session.Sequence),
            Accepted = order is null || order.Status is not (OrderStatus.Rejected or OrderStatus.Cancelled),
            Action = action,
            Order = order is null ? null : ToOrderDto(order),
            Account = BuildAccountSnapshot(session)
        };
    }

    public async Task<ManualForwardResultsResponse?> GetResultsAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        // A session no longer in memory answers with its stored results snapshot, or null when
        // nothing is stored.
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            var record = await LoadHistoryAsync(sessionId, cancellationToken).ConfigureAwait(false);
            return record?.SnapshotResults;
        }
        await ProcessPendingAsync(session, cancellationToken).ConfigureAwait(false);
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return BuildResults(session);
        }
        finally
        {
            session.ProcessGate.Release();
        }
    }

    public async Task<bool> StopSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return false;
        // The session stays listed and keeps its final state, so later reads are served from
        // memory.
        await FinishAsync(session, ManualForwardSessionStatus.Stopped, null, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> CancelAndRemoveSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return false;
        // Finishing first queues a final record with status Stopped. Cancelling the session's
        // token then ends preparation and any runner, and only after that is the entry removed.
        await FinishAsync(session, ManualForwardSessionStatus.Stopped, null, cancellationToken).ConfigureAwait(false);
        session.Cts.Cancel();
        return _sessions.TryRemove(sessionId, out _);
    }

    public async Task<ManualForwardReportResponse?> GetReportAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        ManualForwardResultsResponse? results;
        List<ManualForwardSignalDto> signals;
        List<(string Id, string Name, string Description)> strategies;
        Dictionary<string, long> counts;
        string title;
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            // Live sessions report their current results. The algorithm text fills each strategy's
            // description, and the label falls back to the id.
            results = await GetResultsAsync(sessionId, cancellationToken).ConfigureAwait(false);
            signals = session.SignalHistory.Select(entry => entry.Signal).ToList();
            strategies = session.Strategies.Values.Select(strategy => (strategy.Id, strategy.Request.Label ?? strategy.Id, strategy.Prepared.Request.Algorithm)).ToList();
            counts = session.Strategies.Values.ToDictionary(strategy => strategy.Id, strategy => strategy.SignalCount, StringComparer.Ordinal);
            title = session.ConfigurationName ?? session.Id;
        }
        else
        {
            var record = await LoadHistoryAsync(sessionId, cancellationToken).ConfigureAwait(false);
            if (record is null)
                return null;
            results = record.SnapshotResults;
            signals = record.SignalEntries.Select(entry => entry.Signal).ToList();
            // A stored replay has no algorithm text, so descriptions are empty and signal counts
            // are rebuilt by grouping the stored signals by strategy id.
            strategies = record.Participants.Select(participant => (participant.ParticipantId, participant.Label ?? participant.ParticipantId, string.Empty)).ToList();
            counts = signals.GroupBy(signal => signal.StrategyId, StringComparer.Ordinal).ToDictionary(group => group.Key, group => (long)group.Count(), StringComparer.Ordinal);
            title = record.SessionId;
        }
        // Without results there is no report; the signal count is passed for both count arguments.
        return results is null
            ? null
            : ManualForwardReportBuilder.Build(results, title, signals, signals.Count, signals.Count, strategies, counts);
    }

    /// <summary>Signals after sinceId, at most limit of them (1 to 5000).</summary>
    public async Task<ManualForwardSignalsResponse?> GetSignalHistoryAsync(string sessionId, long sinceId, int limit, CancellationToken cancellationToken = default)
    {
        // Arguments are checked before the session is looked up, so bad paging fails even for an
        // unknown id.
        if (sinceId < 0)
            throw new ArgumentException("sinceId must not be negative.", nameof(sinceId));
        if (limit is < 1 or > 5000)
            throw new ArgumentException("limit must be between 1 and 5000.", nameof(limit));
        List<ManualForwardSignalEntry> entries;
        DateTime start;
        DateTime end;
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            await ProcessPendingAsync(session, cancellationToken).ConfigureAwait(false);
            await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The entries are copied under the gate so slice processing cannot add to the list
                // while it is filtered.
                entries = session.SignalHistory.ToList();
            }
            finally
            {
                session.ProcessGate.Release();
            }
            start = session.Request.ForwardWindowStartUtc;
            end = session.Request.ForwardWindowEndUtc;
        }
        else
        {
            var record = await LoadHistoryAsync(sessionId, cancellationToken).ConfigureAwait(false);
            if (record is null)
                return null;
            entries = record.SignalEntries;
            start = record.Request.ForwardWindowStartUtc;
            end = record.Request.ForwardWindowEndUtc;
        }
        // Ids rise from 1 in the order signals were added. For example, 10 entries with sinceId 3
        // and limit 5 return ids 4 to 8 and report that more remain.
        var after = entries.Where(entry => entry.Id > sinceId).ToList();
        var page = after.Take(limit).ToList();
        return new ManualForwardSignalsResponse(sessionId, new DateTimeOffset(start).ToUnixTimeSeconds(), new DateTimeOffset(end).ToUnixTimeSeconds(),
            page.Count, after.Count > page.Count, after.Count == page.Count, 0, page);
    }

    public async Task<ManualForwardParticipantChangeResponse?> AddParticipantAsync(string sessionId, ManualForwardStrategyRequest request, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return null;
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.StrategyId))
            throw new ManualForwardRequestException("A participant needs a strategy id.", ManualForwardErrorCode.InvalidArgument);
        // The slow preparation runs outside ProcessGate, so playback is not held up while the
        // backtest is prepared.
        await WaitForPreparationAsync(session, cancellationToken).ConfigureAwait(false);
        EnsureAcceptsAction(session, "add participant");
        var authority = session.Strategies.Values.First();
        // A newcomer must fit the first participant's account terms, because its orders land on
        // that account.
        string? mismatch = ManualForwardAccountRules.DescribeParticipantMismatch(authority.Prepared.Request, request.Backtest, request.StrategyId);
        if (mismatch is not null)
            throw new ManualForwardRequestException(mismatch, ManualForwardErrorCode.InvalidArgument);
        var prepared = await _backtest.PrepareManualForwardAsync(request.Backtest, session.Request.ForwardWindowStartUtc, session.Request.ForwardWindowEndUtc, cancellationToken).ConfigureAwait(false);
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // AddedAtUtc is the session's current time, or null before the first slice.
            var strategy = CreateStrategy(request, prepared, session.CurrentTimeUtc);
            // MembershipGate guards the dictionary for readers that do not hold ProcessGate. A
            // duplicate id is refused.
            lock (session.MembershipGate)
            {
                if (!session.Strategies.TryAdd(strategy.Id, strategy))
                    throw new ManualForwardRequestException("The session already has a strategy '" + strategy.Id + "'.", ManualForwardErrorCode.InvalidArgument);
            }
            MapToAuthority(session, strategy);
            // The newcomer catches up to the session's time without its signals counting.
            if (session.CurrentTimeUtc is DateTime current)
                FeedStrategy(session, strategy, current, collect: false);
            // The newcomer's bar ends join the slices. NextSliceIndex is recomputed from the
            // current time, so replay continues from the same point.
            RebuildSlices(session);
        }
        finally
        {
            session.ProcessGate.Release();
        }
        return await ParticipantChangeAsync(session, "added", request.StrategyId).ConfigureAwait(false);
    }

    public async Task<ManualForwardParticipantChangeResponse?> RemoveParticipantAsync(string sessionId, string participantId, string reason, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return null;
        await WaitForPreparationAsync(session, cancellationToken).ConfigureAwait(false);
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var strategy = session.Strategies.GetValueOrDefault(participantId)
                ?? throw new ManualForwardRequestException("No participant '" + participantId + "' in this session.", ManualForwardErrorCode.InvalidArgument);
            // The first participant's engine is the shared account, so it cannot be removed.
            if (ReferenceEquals(strategy, session.Strategies.Values.First()))
                throw new ManualForwardRequestException("The session's first participant holds its account and cannot leave.", ManualForwardErrorCode.InvalidState);
            // The participant stays in Strategies with its history, and its status reads Removed.
            // Before the first slice, removal is stamped at the window start.
            strategy.RemovedAtUtc = session.CurrentTimeUtc ?? session.Request.ForwardWindowStartUtc;
            strategy.RemovalReason = reason;
            strategy.IsObserving = false;
        }
        finally
        {
            session.ProcessGate.Release();
        }
        return await ParticipantChangeAsync(session, "removed", participantId).ConfigureAwait(false);
    }

    /// <summary>A new session on a stored replay's request.</summary>
    public async Task<ManualForwardSessionStartResponse?> ReplayAgainAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        // The request comes from memory or from history. Only an in-memory session carries its
        // configuration name and id over; a stored one gives an empty name and no id.
        ManualForwardSessionStartRequest? request = _sessions.TryGetValue(sessionId, out var session)
            ? session.Request
            : (await LoadHistoryAsync(sessionId, cancellationToken).ConfigureAwait(false))?.Request;
        return request is null
            ? null
            : await StartSessionAsync(request, session?.ConfigurationName ?? string.Empty, cancellationToken, session?.ConfigurationId).ConfigureAwait(false);
    }

    public async Task<ManualForwardDecisionsResponse?> GetDecisionsAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            // Decisions do not depend on queued steps, so none are replayed before reading.
            await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return new ManualForwardDecisionsResponse { SessionId = session.Id, Decisions = session.Decisions.Values.OrderBy(decision => decision.SignalId).ToList() };
            }
            finally
            {
                session.ProcessGate.Release();
            }
        }
        var record = await LoadHistoryAsync(sessionId, cancellationToken).ConfigureAwait(false);
        return record is null ? null : new ManualForwardDecisionsResponse { SessionId = sessionId, Decisions = record.SignalDecisions };
    }

    /// <summary>One decision a signal; a later decision on the same signal replaces the earlier.</summary>
    public async Task<ManualForwardDecisionsResponse?> SetDecisionAsync(string sessionId, ManualForwardDecisionRequest request, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return null;
        ArgumentNullException.ThrowIfNull(request);
        // Checked before the gate, so an empty decision is refused without waiting.
        if (string.IsNullOrWhiteSpace(request.Decision))
            throw new ManualForwardRequestException("A decision must not be empty.", ManualForwardErrorCode.InvalidArgument);
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!session.SignalHistory.Any(entry => entry.Id == request.SignalId))
                throw new ManualForwardRequestException("No signal " + request.SignalId + " in this session.", ManualForwardErrorCode.InvalidArgument);
            // Keyed by signal id, so a repeat decision replaces the earlier one. The time is
            // wall-clock time, not replay time.
            session.Decisions[request.SignalId] = new ManualForwardSignalDecisionDto
            {
                SignalId = request.SignalId,
                Decision = request.Decision.Trim(),
                Note = request.Note,
                DecidedAtUtc = DateTime.UtcNow
            };
        }
        finally
        {
            session.ProcessGate.Release();
        }
        // The record is queued after the gate is released. GetDecisionsAsync then takes the gate
        // again to return the current list.
        QueueHistoryWrite(session);
        return await GetDecisionsAsync(sessionId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ManualForwardDrawingsResponse?> SetDrawingsAsync(string sessionId, JsonElement drawings, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return null;
        // The limit is measured in UTF-8 bytes of the raw JSON, before the gate is taken.
        if (Encoding.UTF8.GetByteCount(drawings.GetRawText()) > MaxPayloadBytes)
            throw new ManualForwardRequestException("The drawings are larger than " + MaxPayloadBytes + " bytes.", ManualForwardErrorCode.InvalidArgument);
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            session.Drawings = drawings;
            session.DrawingsUpdatedAtUtc = DateTime.UtcNow;
        }
        finally
        {
            session.ProcessGate.Release();
        }
        QueueHistoryWrite(session);
        return BuildDrawingsResponse(session.Id, session.Drawings, session.DrawingsUpdatedAtUtc);
    }

    /// <summary>The declared indicators a participant's chart shows, from its backtest's algorithm.</summary>
    public async Task<IReadOnlyList<ManualForwardDeclaredIndicatorDto>?> DeclareIndicatorsAsync(string sessionId, string participantId, ManualForwardDeclaredIndicatorsRequest request, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return null;
        ArgumentNullException.ThrowIfNull(request);
        await WaitForPreparationAsync(session, cancellationToken).ConfigureAwait(false);
        var strategy = session.Strategies.GetValueOrDefault(participantId)
            ?? throw new ManualForwardRequestException("No participant '" + participantId + "' in this session.", ManualForwardErrorCode.InvalidArgument);
        // The keys replace the earlier set and compare ignoring case. An empty set turns every
        // declared indicator on in DescribeIndicators.
        var keys = request.IndicatorKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        strategy.DeclaredIndicatorKeys = keys;
        return DescribeIndicators(_backtest.DeclaredIndicators(strategy.Prepared.Request), keys);
    }

    /// <summary>Local bars of one symbol before a session is bound, at most count of them up to endUtc.</summary>
    public async Task<ManualForwardPreviewBarsResponse> GetPreviewBarsAsync(string provider, string symbol, string timeframe, string exchange, string assetClass, DateTime? endUtc, int? count, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            throw new ManualForwardRequestException("A symbol is required.", ManualForwardErrorCode.InvalidArgument);
        // A blank timeframe means one minute, the count is clamped from 1 to 5000, and a missing
        // end means now.
        var frame = Timeframe.Parse(string.IsNullOrWhiteSpace(timeframe) ? "1m" : timeframe);
        int take = Math.Clamp(count ?? 500, 1, 5000);
        DateTime end = endUtc ?? DateTime.UtcNow;
        var engineSymbol = TradingVenueSymbolResolver.ResolveForDataFeed(symbol.Trim(), provider);
        var loader = _backtest.CreateDataLoader();
        var bars = new List<Bar>();
        // Three times the requested span is loaded to allow for gaps in the data. For example, 500
        // one-minute bars start 1500 minutes before the end, and only the last 500 loaded bars are
        // kept.
        DateTime start = end - TimeSpan.FromTicks(frame.ToTimeSpan().Ticks * take * 3);
        await foreach (var bar in loader.LoadSourceBarsAsync(engineSymbol, frame, start, end, cancellationToken).ConfigureAwait(false))
            bars.Add(bar);
        var last = bars.TakeLast(take).ToList();
        return new ManualForwardPreviewBarsResponse
        {
            Symbol = symbol.Trim(),
            Feed = provider ?? string.Empty,
            AccountId = string.Empty,
            RequestedTimeframe = timeframe ?? string.Empty,
            SourceResolution = frame.ToString(),
            ComputedAtUtc = DateTime.UtcNow,
            StartUtc = last.FirstOrDefault()?.Timestamp,
            EndUtc = last.LastOrDefault()?.EndTime,
            LoadedFromLocalData = last.Count > 0,
            Bars = last.Select(bar => BarDto.FromBar(bar, frame)).ToList()
        };
    }

    public Task<IReadOnlyList<ManualForwardDeclaredIndicatorDto>> GetPreviewDeclaredIndicatorsAsync(ManualForwardDeclaredIndicatorsPreviewRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A JSON null for the backtest deserializes to null and is refused. No keys are given, so
        // every declared indicator is on.
        var backtest = request.Backtest.Deserialize<BacktestRequest>(Serialization.WelvoroJsonOptions.KeepInitializerDefaults)
            ?? throw new ManualForwardRequestException("The backtest must be an object.", ManualForwardErrorCode.InvalidArgument);
        return Task.FromResult(DescribeIndicators(_backtest.DeclaredIndicators(backtest), []));
    }

    /// <summary>The bars an indicator preview is drawn on; the indicators are the chart's to compute.</summary>
    public Task<ManualForwardPreviewBarsResponse> GetPreviewIndicatorsAsync(ManualForwardPreviewIndicatorsRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Exchange and asset class are passed as empty.
        return GetPreviewBarsAsync(request.Feed, request.Symbol, request.Timeframe, string.Empty, string.Empty, request.EndUtc, request.Take, cancellationToken);
    }

    /// <summary>
    /// Whether the strategies can run over the window: each needs a backtest with instruments and
    /// every participant after the first must use the first one's account.
    /// </summary>
    public Task<ManualForwardPreflightResponse> PreflightAsync(ManualForwardPreflightRequest request, CancellationToken cancellationToken = default)
    {
        var problems = new List<ManualForwardPreflightProblemDto>();
        var strategies = request.Strategies ?? [];
        // Every problem found here is blocking. The window is checked only when both ends are
        // given.
        if (strategies.Count == 0)
            problems.Add(new ManualForwardPreflightProblemDto("no_strategies", "A replay needs at least one strategy.", true, [], null));
        if (request.StartUtc is DateTime start && request.EndUtc is DateTime end && end <= start)
            problems.Add(new ManualForwardPreflightProblemDto("window", "The replay window ends before it starts.", true, [], null));
        foreach (var strategy in strategies)
        {
            if (strategy.Backtest.Instruments.Count == 0)
                problems.Add(new ManualForwardPreflightProblemDto("no_instruments", strategy.StrategyId + " has no instrument.", true, [], null));
        }
        var first = strategies.FirstOrDefault();
        // Inside this loop first is never null, because Skip(1) yields only when there are at
        // least two strategies.
        foreach (var strategy in strategies.Skip(1))
        {
            if (ManualForwardAccountRules.DescribeParticipantMismatch(first!.Backtest, strategy.Backtest, strategy.StrategyId) is { } mismatch)
                problems.Add(new ManualForwardPreflightProblemDto("account", mismatch, true, strategy.Backtest.Instruments.Select(instrument => instrument.Id).ToList(), ManualForwardAccountRules.OneAccountRule));
        }
        // The account shown is the first strategy's first execution account, with empty text and
        // zero cash when there is none.
        var account = first?.Backtest.ExecutionAccounts?.FirstOrDefault();
        return Task.FromResult(new ManualForwardPreflightResponse
        {
            IsReadyForNormalLiveForwarding = problems.All(problem => !problem.Blocking),
            Account = new ManualForwardPreflightAccountDto
            {
                AccountId = account?.Id ?? string.Empty,
                AccountCurrency = account?.AccountCurrency ?? string.Empty,
                StartingCash = account?.StartingCash ?? 0m
            },
            Problems = problems,
            GeneratedAt = DateTime.UtcNow
        });
    }

    /// <summary>Turns recorded depth replay on for a strategy's primary instrument; limit orders then fill against the books.</summary>
    public async Task<ManualForwardMarketDepthResponse?> SetMarketDepthAsync(string sessionId, ManualForwardMarketDepthRequest request, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return null;
        await WaitForPreparationAsync(session, cancellationToken).ConfigureAwait(false);
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var strategy = session.Strategies.GetValueOrDefault(request.StrategyId)
                ?? throw new ManualForwardRequestException("No strategy '" + request.StrategyId + "' in this session.", ManualForwardErrorCode.InvalidArgument);
            var symbol = strategy.Prepared.PrimaryInstrument.Symbol;
            // An existing stream for the primary symbol is reused, so a repeat request does not
            // open a second one.
            var stream = session.ReplayDepth.Streams.GetValueOrDefault(symbol) ?? OpenDepthStream(session, strategy);
            return BuildDepthResponse(session, stream);
        }
        finally
        {
            session.ProcessGate.Release();
        }
    }

    public async Task<ManualForwardMarketDepthResponse?> GetMarketDepthAsync(string sessionId, string instrumentId, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
            return null;
        await ProcessPendingAsync(session, cancellationToken).ConfigureAwait(false);
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Streams are matched by instrument symbol ignoring case. No match gives null, the
            // same as an unknown session.
            var stream = session.ReplayDepth.Streams.Values.FirstOrDefault(candidate => string.Equals(candidate.InstrumentSymbol, instrumentId, StringComparison.OrdinalIgnoreCase));
            return stream is null ? null : BuildDepthResponse(session, stream);
        }
        finally
        {
            session.ProcessGate.Release();
        }
    }

    /// <summary>
    /// The synchronous form blocks until DisposeAsync has finished.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        // Only the first call does any work; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        foreach (var session in _sessions.Values)
        {
            // Runner tokens are linked to the session's token, so this also cancels every runner.
            // Each one is then awaited to its end.
            session.Cts.Cancel();
            PlaybackRunner[] runners;
            lock (session.PlaybackGate)
                runners = session.PlaybackRunners.ToArray();
            foreach (var runner in runners)
            {
                try
                {
                    if (runner.Task is not null)
                        await runner.Task.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }

    private async Task ReserveHistoryAsync(ManualForwardSession session)
    {
        // Yielding first lets the caller continue before the record is built and queued.
        await Task.Yield();
        QueueHistoryWrite(session);
    }

    /// <summary>
    /// Prepares every strategy, maps the account, feeds the warm-up and cuts the slices; the
    /// session then waits paused at the window's start, or plays when its speed says so.
    /// </summary>
    private async Task PrepareSessionAsync(ManualForwardSession session)
    {
        var token = session.Cts.Token;
        // Owner is set before anything else, because the static ProcessPendingAsync replays slices
        // through it.
        session.Owner = this;
        try
        {
            // Strategies are prepared one after another in request order. Each is added under
            // MembershipGate for readers outside ProcessGate.
            foreach (var request in session.Request.Strategies)
            {
                var prepared = await _backtest.PrepareManualForwardAsync(request.Backtest, session.Request.ForwardWindowStartUtc, session.Request.ForwardWindowEndUtc, token).ConfigureAwait(false);
                var strategy = CreateStrategy(request, prepared, null);
                lock (session.MembershipGate)
                    session.Strategies.Add(strategy.Id, strategy);
            }
            var first = session.Strategies.Values.First();
            // Authority is created before any mapping, because MapToAuthority does nothing while
            // it is null.
            session.Authority = new AuthorityAccount(first.Prepared.Engine);
            foreach (var strategy in session.Strategies.Values)
            {
                MapToAuthority(session, strategy);
                if (strategy != session.Strategies.Values.First())
                {
                    // A participant that does not fit the first one's account throws. The catch
                    // below then marks the session Failed.
                    string? mismatch = ManualForwardAccountRules.DescribeParticipantMismatch(first.Prepared.Request, strategy.Prepared.Request, strategy.Id);
                    if (mismatch is not null)
                        throw new ManualForwardRequestException(mismatch, ManualForwardErrorCode.InvalidArgument);
                }
                // Warm-up feeds the bars that end by the window start, with collection off.
                FeedStrategy(session, strategy, session.Request.ForwardWindowStartUtc, collect: false);
            }
            // Screeners come after strategies, because their row bindings are checked against
            // Strategies.
            foreach (var screener in session.Request.Screeners)
                session.ScreenerRuntimes[screener.ScreenerId] = CreateScreener(session, screener);
            session.Speed = session.Request.InitialSpeed;
            RebuildSlices(session);
            SetStatus(session, ManualForwardSessionStatus.Paused);
            // Preparation is reported complete only after the session is paused with its slices
            // cut, so callers waiting on it see a ready session.
            session.Prepared.TrySetResult();
        }
        catch (Exception failure)
        {
            // Any failure, cancellation included, marks the session Failed and passes the
            // exception to those waiting on preparation.
            session.Error = failure.Message;
            SetStatus(session, ManualForwardSessionStatus.Failed);
            session.CompletedAtUtc = DateTime.UtcNow;
            session.Prepared.TrySetException(failure);
            _logger.LogWarning(failure, "Manual-forward session {SessionId} could not be prepared", session.Id);
        }
        // Both outcomes are recorded and broadcast.
        QueueHistoryWrite(session);
        await BroadcastStatusAsync(session).ConfigureAwait(false);
    }

    private async Task RunPlaybackAsync(ManualForwardSession session, PlaybackRunner runner)
    {
        // The runner's token is linked to the session's token, so either cancels it.
        var token = runner.Cancellation!.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                bool more;
                await session.ProcessGate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    // A status other than Running ends the runner quietly, which is how a pause
                    // stops it.
                    if (!string.Equals(session.Status, ManualForwardSessionStatus.Running, StringComparison.Ordinal))
                        return;
                    // ProcessSlice reports false after replaying the final slice. With 3 slices,
                    // ticks 1 and 2 continue and tick 3 replays the last slice, then completes the
                    // session.
                    more = ProcessSlice(session);
                }
                finally
                {
                    session.ProcessGate.Release();
                }
                if (!more)
                {
                    // FinishAsync cancels this runner's own token, so it is given None to keep its
                    // gate wait from throwing.
                    await FinishAsync(session, ManualForwardSessionStatus.Completed, null, CancellationToken.None).ConfigureAwait(false);
                    return;
                }
                await BroadcastStatusAsync(session).ConfigureAwait(false);
                // The delay is 1000 ms divided by speed, with a floor of 0.001 on speed. For
                // example, speed 2 waits 500 ms and speed 0.5 waits 2 seconds.
                await Task.Delay(TimeSpan.FromMilliseconds(1000d / Math.Max(session.Speed, 0.001)), token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception failure)
        {
            // Only cancellation of this runner's token is treated as a normal stop; any other
            // failure finishes the session as Failed.
            _logger.LogWarning(failure, "Manual-forward session {SessionId} playback failed", session.Id);
            await FinishAsync(session, ManualForwardSessionStatus.Failed, failure.Message, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>Replays the slices that step commands asked for.</summary>
    private static async Task ProcessPendingAsync(ManualForwardSession session, CancellationToken cancellationToken)
    {
        await WaitForPreparationAsync(session, cancellationToken).ConfigureAwait(false);
        // A quick check without the gate, so reads with no queued steps do not wait.
        if (Volatile.Read(ref session.PendingSteps) == 0)
            return;
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Comparing with 0 and swapping in 0 leaves the value unchanged, so this is an atomic
            // read.
            while (Interlocked.CompareExchange(ref session.PendingSteps, 0, 0) > 0)
            {
                Interlocked.Decrement(ref session.PendingSteps);
                // When the window runs out, the remaining steps are dropped. For example, 5 queued
                // steps with 2 slices left replay 2 slices and clear the other 3.
                if (!session.Owner!.ProcessSlice(session))
                {
                    Interlocked.Exchange(ref session.PendingSteps, 0);
                    break;
                }
            }
        }
        finally
        {
            session.ProcessGate.Release();
        }
    }

    /// <summary>Replays the next slice; false when the window is done.</summary>
    private bool ProcessSlice(ManualForwardSession session)
    {
        if (session.NextSliceIndex >= session.Slices.Count)
            return false;
        DateTime until = session.Slices[session.NextSliceIndex];
        // Current time moves to the slice end before any strategy is fed.
        session.CurrentTimeUtc = until;
        // Every strategy is fed, removed ones included, over a copy of the values.
        foreach (var strategy in session.Strategies.Values.ToList())
            FeedStrategy(session, strategy, until, collect: true);
        foreach (var stream in session.ReplayDepth.Streams.Values)
            AdvanceDepthStream(stream, until, book => MatchBookLimits(session, stream, book));
        session.NextSliceIndex++;
        return session.NextSliceIndex < session.Slices.Count;
    }

    /// <summary>Feeds a strategy its bars that end by until, and keeps the signals they raise when collect is set.</summary>
    private void FeedStrategy(ManualForwardSession session, ManualForwardStrategyRuntime strategy, DateTime until, bool collect)
    {
        var bars = strategy.Prepared.Bars;
        var signals = new List<ManualForwardSignal>();
        // The loop stops at the first bar ending after until, so bars are expected in end-time
        // order. NextBarIndex carries the position over to the next call.
        while (strategy.NextBarIndex < bars.Count && bars[strategy.NextBarIndex].EndTime <= until)
        {
            var bar = bars[strategy.NextBarIndex++];
            signals.Add(new ManualForwardSignal(strategy, bar));
            // The last bar is kept under the account's symbol; its close prices the open positions
            // in BuildAccountSnapshot.
            if (session.Authority?.ByObserverSymbol.GetValueOrDefault(bar.Symbol) is { } group)
                session.Authority.LastBars[group.Authority.Symbol] = bar;
        }
        foreach (var signal in ProcessSignals(session, signals, collect))
        {
            // Ids run 1, 2, 3 in order of adding, and SignalSequence is set to the same value.
            long id = session.SignalHistory.Count + 1;
            session.SignalHistory.Add(new ManualForwardSignalEntry { Id = id, Signal = signal with { SignalSequence = id } });
        }
    }

    private static ManualForwardStrategyRuntime CreateStrategy(ManualForwardStrategyRequest request, BacktestService.ManualForwardPreparation prepared, DateTime? addedAtUtc)
    {
        var strategy = new ManualForwardStrategyRuntime(request, prepared) { AddedAtUtc = addedAtUtc };
        // Each fill of the strategy's own algorithm is a signal to the one trading by hand.
        prepared.Engine.EventBus.Subscribe<OrderEvent>(change =>
        {
            var order = change.Order;
            // Manual orders go to the first strategy's engine too, so only fills of
            // algorithm-submitted orders become signals.
            if (!change.IsFilled || order.SubmissionSource != OrderSubmissionSource.Algorithm)
                return;
            strategy.PendingSignals.Enqueue(new ManualForwardSignalDto
            {
                SourceKind = "strategy",
                SourceId = strategy.Id,
                StrategyId = strategy.Id,
                Title = strategy.Request.Label ?? strategy.Id,
                Message = order.Direction + " " + order.FilledQuantity.ToString(CultureInfo.InvariantCulture) + " " + order.Symbol.Ticker,
                Symbol = order.Symbol.Ticker,
                Direction = order.Direction.ToString(),
                Timeframe = prepared.PrimaryInstrument.DataResolution.ToString(),
                TimestampUtc = order.FilledTime ?? order.SubmittedTime,
                EmittedAtUtc = DateTime.UtcNow,
                Source = "strategy",
                SignalLevel = order.FillPrice
            });
        });
        return strategy;
    }

    /// <summary>Each instrument of a strategy trades on the account's instrument of the same symbol.</summary>
    private static void MapToAuthority(ManualForwardSession session, ManualForwardStrategyRuntime strategy)
    {
        var authority = session.Authority;
        if (authority is null)
            return;
        // The first strategy's symbols are the account's, so its own instruments map to
        // themselves. A symbol the account lacks stays unmapped, and a later mapping of the same
        // symbol overwrites an earlier one.
        var accountSymbols = session.Strategies.Values.First().Prepared.Config.Symbols;
        foreach (var config in strategy.Prepared.Config.Symbols)
        {
            var match = accountSymbols.FirstOrDefault(candidate => candidate.Symbol == config.Symbol);
            if (match is not null)
                authority.ByObserverSymbol[config.Symbol] = new SymbolGroup(match);
        }
    }

    /// <summary>The slices are the distinct bar ends inside the window, in time order.</summary>
    private static void RebuildSlices(ManualForwardSession session)
    {
        DateTime start = session.Request.ForwardWindowStartUtc;
        DateTime end = session.Request.ForwardWindowEndUtc;
        // The sorted set removes duplicates and orders the times. For example, bars ending 10:01
        // and 10:02 in one strategy and 10:02 and 10:04 in another give slices 10:01, 10:02 and
        // 10:04.
        var ends = new SortedSet<DateTime>(session.Strategies.Values
            .SelectMany(strategy => strategy.Prepared.Bars)
            .Where(bar => IsWithinWindow(bar, start, end))
            .Select(bar => bar.EndTime));
        DateTime? current = session.CurrentTimeUtc;
        session.Slices = ends.ToList();
        // NextSliceIndex skips the slices at or before the current time. At 10:02 in the example
        // above it is 2, so 10:04 comes next.
        session.NextSliceIndex = current is DateTime now ? session.Slices.Count(slice => slice <= now) : 0;
    }

    private ManualForwardScreenerRuntime CreateScreener(ManualForwardSession session, ManualForwardScreenerRequest request)
    {
        var runtime = new ManualForwardScreenerRuntime(request.ScreenerId, request, new ScreenerSession(request.Config));
        foreach (var (rowId, strategyId) in request.Bindings)
        {
            // A binding to an unknown strategy throws during preparation, which fails the session.
            if (!session.Strategies.ContainsKey(strategyId))
                throw new ManualForwardRequestException("Screener row " + rowId + " is bound to an unknown strategy '" + strategyId + "'.", ManualForwardErrorCode.InvalidArgument);
            runtime.BindingsByRowId[rowId] = strategyId;
            if (!runtime.RowsByStrategyId.TryGetValue(strategyId, out var rows))
                runtime.RowsByStrategyId[strategyId] = rows = [];
            rows.Add(rowId);
        }
        return runtime;
    }

    private async Task FinishAsync(ManualForwardSession session, string status, string? error, CancellationToken cancellationToken)
    {
        // The runner is stopped before the gate is taken, so its current slice finishes and it
        // does not start another.
        StopPlaybackRunner(session);
        await session.ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The first finish wins. A stop after completion keeps Completed and its completion
            // time, although the record and the broadcast still go out.
            if (!IsTerminalStatus(session.Status))
            {
                session.Error = error;
                session.CompletedAtUtc = DateTime.UtcNow;
                SetStatus(session, status);
            }
        }
        finally
        {
            session.ProcessGate.Release();
        }
        QueueHistoryWrite(session);
        await BroadcastStatusAsync(session).ConfigureAwait(false);
    }

    private static void StopPlaybackRunner(ManualForwardSession session)
    {
        // Only the current runner is cancelled.
        lock (session.PlaybackGate)
            session.PlaybackRunner?.Cancellation?.Cancel();
    }

    private static void SetStatus(ManualForwardSession session, string status)
    {
        lock (session.MembershipGate)
            session.Status = status;
    }

    private void QueueHistoryWrite(ManualForwardSession session)
    {
        // Nothing is stored for a session that has neither an account nor strategies. The write
        // task is not awaited, and the record is built at the time of the call.
        if (_history is null || session.Authority is null && session.Strategies.Count == 0)
            return;
        _ = _history.QueueWriteAsync(BuildHistoryRecord(session));
    }

    private async Task<ManualForwardParticipantChangeResponse> ParticipantChangeAsync(ManualForwardSession session, string change, string participantId)
    {
        QueueHistoryWrite(session);
        await BroadcastStatusAsync(session).ConfigureAwait(false);
        return new ManualForwardParticipantChangeResponse
        {
            SessionId = session.Id,
            Seq = Volatile.Read(ref session.Sequence),
            ChangeType = change,
            ParticipantId = participantId,
            ChangedAtUtc = session.CurrentTimeUtc ?? session.Request.ForwardWindowStartUtc,
            Session = BuildStatusResponse(session),
            Account = BuildAccountSnapshot(session)
        };
    }

    private static long NextSequence(ManualForwardSession session)
    {
        long next = Interlocked.Increment(ref session.Sequence);
        // The counter is incremented before the check, so it stays at or above the ceiling once
        // reached.
        if (next >= SequenceCeiling)
            throw new InvalidOperationException("The session's sequence reached its ceiling.");
        return next;
    }

    private static bool IsTerminalStatus(string status) =>
        status is ManualForwardSessionStatus.Completed or ManualForwardSessionStatus.Stopped or ManualForwardSessionStatus.Failed;

    private static void ValidateSpeed(double speed)
    {
        // NaN is checked on its own because every comparison with NaN is false. Infinity fails the
        // upper bound.
        if (double.IsNaN(speed) || speed <= 0 || speed > 10_000)
            throw new ArgumentOutOfRangeException(nameof(speed), speed, "The speed must be above 0 and at most 10000 bars a second.");
    }

    /// <summary>
    /// A null, zero or negative quantity is refused.
    /// </summary>
    private static decimal ParseQuantity(decimal? quantity) =>
        quantity is decimal value && value > 0
            ? value
            : throw new ManualForwardRequestException("The quantity must be above zero.", ManualForwardErrorCode.InvalidArgument);

    /// <summary>
    /// Compared trimmed and ignoring case. Long and short are accepted as buy and sell.
    /// </summary>
    private static OrderDirection ParseDirection(string? direction) => direction?.Trim().ToLowerInvariant() switch
    {
        "buy" or "long" => OrderDirection.Buy,
        "sell" or "short" => OrderDirection.Sell,
        _ => throw new ManualForwardRequestException("The direction must be buy or sell.", ManualForwardErrorCode.InvalidArgument)
    };

    /// <summary>
    /// Group separators and two decimals: 1234.5 reads "1,234.50".
    /// </summary>
    private static string FormatMoney(decimal value) => value.ToString("#,0.00", CultureInfo.InvariantCulture);

    /// <summary>A bar counts in the window when it ends after the start and by the end.</summary>
    private static bool IsWithinWindow(Bar bar, DateTime startUtc, DateTime endUtc) =>
        bar.EndTime > startUtc && bar.EndTime <= endUtc;

    private static DateTime SnapshotTimeUtc(DepthSnapshot book) =>
        DateTimeOffset.FromUnixTimeMilliseconds(book.TimestampUnixMilliseconds).UtcDateTime;

    private static BacktestInstrumentRequest ResolveInstrumentRequest(ManualForwardStrategyRuntime strategy, Symbol symbol)
    {
        var config = strategy.Prepared.Config.Symbols.FirstOrDefault(candidate => candidate.Symbol == symbol)
            ?? throw new ManualForwardRequestException("The strategy does not trade " + symbol + ".", ManualForwardErrorCode.InvalidArgument);
        return strategy.Prepared.Request.Instruments.First(instrument => instrument.Id == config.InstrumentId);
    }

    private static SymbolConfig ResolveInstrumentConfig(ManualForwardStrategyRuntime strategy, string instrumentId) =>
        strategy.Prepared.Config.Symbols.FirstOrDefault(candidate => candidate.InstrumentId == instrumentId && !candidate.IsCurrencyConversionOnly)
            ?? throw new ManualForwardRequestException("The strategy has no instrument '" + instrumentId + "'.", ManualForwardErrorCode.InvalidArgument);

    /// <summary>Netting gives one position a symbol, without id; hedging one a open trade, by the trade's id.</summary>
    private static IEnumerable<(Position Position, long? Id)> EnumeratePositions(BacktestEngine engine, Symbol symbol)
    {
        // Netting yields at most one position. Hedging yields one built position per open trade,
        // with shorts as negative quantities.
        if (engine.Orders.GetAccountingMode(symbol) != PositionAccountingMode.Hedging)
        {
            if (engine.Positions.TryGetOpenPosition(symbol, out var position) && !position.IsFlat)
                yield return (position, null);
            yield break;
        }
        foreach (var trade in engine.Orders.AllTrades.Where(trade => trade.Symbol == symbol && trade.ExitTime is null))
        {
            yield return (new Position
            {
                Symbol = symbol,
                Quantity = trade.Direction == TradeDirection.Long ? trade.Quantity : -trade.Quantity,
                AveragePrice = trade.EntryPrice
            }, trade.Id);
        }
    }

    private ManualForwardStrategyStatus BuildStrategyStatus(ManualForwardSession session, ManualForwardStrategyRuntime strategy)
    {
        var authority = session.Authority;
        return new ManualForwardStrategyStatus
        {
            RunId = strategy.Id,
            Status = strategy.RemovedAtUtc is null ? session.Status : "Removed",
            TradingMode = strategy.TradedByHand ? "Manual" : "Observing",
            SafetyState = string.Empty,
            Label = strategy.Request.Label,
            Instruments = strategy.Prepared.Request.Instruments,
            ProcessedBarCount = CountStatusBars(session, strategy),
            LastBarTimestamp = strategy.NextBarIndex > 0 ? strategy.Prepared.Bars[strategy.NextBarIndex - 1].EndTime : null,
            OpenTradeCount = authority is null ? 0 : authority.Engine.Orders.AllTrades.Count(trade => trade.ExitTime is null),
            StartedAtUtc = strategy.AddedAtUtc ?? session.CreatedAtUtc,
            StoppedAtUtc = strategy.RemovedAtUtc,
            LastError = strategy.RemovalReason
        };
    }

    /// <summary>Each declared indicator with its readable name; with keys given, only those are on.</summary>
    private static IReadOnlyList<ManualForwardDeclaredIndicatorDto> DescribeIndicators(IReadOnlyList<AlgorithmIndicatorInfo> indicators, HashSet<string> keys) =>
        indicators.Zip(ManualForwardDeclaredIndicators.Lines(indicators), (indicator, line) => new ManualForwardDeclaredIndicatorDto(
            indicator.Key, line.IndicatorDeclaration, null, "algorithm", keys.Count == 0 || keys.Contains(indicator.Key), indicator)).ToList();

    private static ManualForwardScreenerStatus BuildScreenerStatus(ManualForwardScreenerRuntime screener) => new()
    {
        ScreenerId = screener.ScreenerId,
        Name = screener.Request.Config.Name,
        RowCount = screener.Request.Config.Rows.Count,
        PassingRowCount = screener.Session.GetPassingRowIds().Count
    };

    private static ManualForwardScreenerSnapshot BuildScreenerSnapshot(ManualForwardScreenerRuntime screener) => new()
    {
        ScreenerId = screener.ScreenerId,
        Columns = screener.Request.Config.Columns,
        Rows = screener.Session.BuildRows().ToList(),
        Cells = screener.Session.BuildAllCells().ToList(),
        Sparklines = screener.Session.BuildSparklines().ToList(),
        Warnings = screener.Request.Config.Columns.Where(IsIndicatorColumn).Select(column => column.Id + " is computed on replayed bars only.").ToList()
    };

    private static ManualForwardBarDto ToBarDto(Bar bar, ManualForwardStrategyRuntime? strategy) => new()
    {
        RunId = strategy?.Id ?? string.Empty,
        Symbol = bar.Symbol.Ticker,
        Timeframe = bar.Timeframe.ToString(),
        TimestampUtc = bar.Timestamp,
        Open = bar.Open,
        High = bar.High,
        Low = bar.Low,
        Close = bar.Close,
        Volume = (long)bar.Volume
    };

    private static ManualForwardDrawingsResponse BuildDrawingsResponse(string sessionId, JsonElement? drawings, DateTime? updatedAtUtc) => new()
    {
        SessionId = sessionId,
        Drawings = drawings,
        UpdatedAtUtc = updatedAtUtc
    };

    private static ManualForwardMarketDepthResponse BuildDepthResponse(ManualForwardSession session, DepthReplayStream stream) => new()
    {
        SessionId = session.Id,
        InstrumentId = stream.InstrumentSymbol,
        BookTimeUtc = stream.Latest is { } book ? SnapshotTimeUtc(book) : null,
        Bids = stream.Latest?.Bids.Select(level => new[] { level.Price, level.Size / (decimal)stream.Latest.SizeScale }).ToList() ?? [],
        Asks = stream.Latest?.Asks.Select(level => new[] { level.Price, level.Size / (decimal)stream.Latest.SizeScale }).ToList() ?? [],
        Exhausted = stream.Exhausted
    };

    private static ManualForwardAccountSnapshot BuildAccountSnapshot(ManualForwardSession session)
    {
        var authority = session.Authority;
        if (authority is null)
            return new ManualForwardAccountSnapshot();
        var engine = authority.Engine;
        var account = session.Strategies.Values.First().Prepared.Request.ExecutionAccounts?.FirstOrDefault();
        decimal startingCash = account?.StartingCash ?? 0m;
        decimal equity = engine.GetAccountEquity();
        var trades = engine.Orders.AllTrades.Select(trade => ToTradeDto(session, trade)).ToList();
        var positions = new List<ManualForwardPositionDto>();
        foreach (var (observer, group) in authority.ByObserverSymbol)
        {
            // Only entries that map an account symbol to itself are used, so each account
            // instrument is listed once even when several strategies map onto it.
            if (observer != group.Authority.Symbol)
                continue;
            // Without a last bar the price is 0, and unrealized profit is reported as 0.
            decimal price = authority.LastBars.GetValueOrDefault(group.Authority.Symbol)?.Close ?? 0m;
            foreach (var (position, id) in EnumeratePositions(engine, group.Authority.Symbol))
            {
                positions.Add(new ManualForwardPositionDto
                {
                    InstrumentId = group.Authority.InstrumentId,
                    Symbol = group.Authority.Symbol.Ticker,
                    Direction = position.IsLong ? "Long" : "Short",
                    Quantity = Math.Abs(position.Quantity),
                    AveragePrice = position.AveragePrice,
                    CurrentPrice = price,
                    UnrealizedPnl = price == 0m ? 0m : position.GetUnrealizedProfit(price),
                    PositionId = id
                });
            }
        }
        var orders = engine.Orders.PendingOrders.Select(ToOrderDto).ToList();
        return new ManualForwardAccountSnapshot
        {
            StartingCash = startingCash,
            Balance = startingCash + trades.Where(trade => !trade.IsOpen).Sum(trade => trade.Pnl),
            Equity = equity,
            FreeMargin = equity,
            Positions = positions,
            PendingOrders = orders,
            ClosedTrades = trades.Where(trade => !trade.IsOpen).ToList(),
            InstrumentMargins = BuildInstrumentMargins(session, new MarginContext(engine, authority.ByObserverSymbol, authority.LastBars)),
            Trades = trades,
            EntryOrders = orders.Where(order => order.TargetPositionId is null).ToList(),
            ExitOrders = orders.Where(order => order.TargetPositionId is not null).ToList()
        };
    }

    private static TradeDto ToTradeDto(ManualForwardSession session, Trade trade)
    {
        // A trade is credited to the first strategy whose symbols include its symbol, or to none.
        string? strategyId = session.Strategies.Values
            .FirstOrDefault(strategy => strategy.Prepared.Config.Symbols.Any(config => config.Symbol == trade.Symbol))?.Id;
        // Open trades carry no net profit yet and count as 0.
        decimal pnl = trade.NetProfit ?? 0m;
        return new TradeDto
        {
            Id = trade.Id,
            ExecutionAccountId = trade.ExecutionAccountId,
            AccountCurrency = trade.AccountCurrency,
            Symbol = trade.Symbol.Ticker,
            Direction = trade.Direction.ToString(),
            EntryTime = trade.EntryTime,
            EntryPrice = trade.EntryPrice,
            ExitTime = trade.ExitTime,
            ExitPrice = trade.ExitPrice,
            Quantity = trade.Quantity,
            CommissionAccountCurrency = trade.Commission,
            SwapAccountCurrency = trade.Swap,
            NetProfitAccountCurrency = trade.NetProfit,
            IsOpen = trade.ExitTime is null,
            StrategyId = strategyId,
            Pnl = pnl,
            AdjustedPnl = pnl,
            DurationSeconds = trade.ExitTime is DateTime exit ? (long)(exit - trade.EntryTime).TotalSeconds : null,
            EntryOrderId = trade.EntryOrderId?.ToString(CultureInfo.InvariantCulture),
            ExitOrderId = trade.ExitOrderId?.ToString(CultureInfo.InvariantCulture)
        };
    }

    private static BacktestOrderDto ToOrderDto(Order order) => new()
    {
        Id = order.Id,
        Symbol = order.Symbol.Ticker,
        Direction = order.Direction.ToString(),
        Type = order.Type.ToString(),
        Status = order.Status.ToString(),
        Quantity = order.Quantity,
        LimitPrice = order.LimitPrice,
        StopPrice = order.StopPrice,
        SubmittedTime = order.SubmittedTime,
        FillPrice = order.FillPrice,
        FilledQuantity = order.FilledQuantity,
        FilledTime = order.FilledTime,
        CancelledTime = order.CancelledTime,
        RejectReason = order.RejectReason,
        Tag = order.Tag,
        Label = order.Label,
        TargetPositionId = order.TargetPositionId,
        OrderId = order.Id.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>The engine's equity points when it kept them, else a curve rebuilt from the closed trades.</summary>
    private static (List<ManualForwardEquityPointDto>, string) BuildEquityCurve(IReadOnlyList<EquityPoint>? points, decimal startingCash, DateTime startUtc, List<TradeDto> closedTrades)
    {
        // When the engine has no points, the curve starts at starting cash and steps by each
        // closed trade's P&L in exit order. For example, 1000 with +10 and then -5 gives 1000,
        // 1010, 1005.
        if (points is { Count: > 0 })
            return (points.Select(point => new ManualForwardEquityPointDto { TimestampUtc = point.Timestamp, Equity = point.Equity }).ToList(), "engine");
        var curve = new List<ManualForwardEquityPointDto> { new() { TimestampUtc = startUtc, Equity = startingCash } };
        decimal equity = startingCash;
        foreach (var trade in closedTrades.Where(trade => trade.ExitTime.HasValue).OrderBy(trade => trade.ExitTime))
        {
            equity += trade.Pnl;
            curve.Add(new ManualForwardEquityPointDto { TimestampUtc = trade.ExitTime!.Value, Equity = equity });
        }
        return (curve, "trades");
    }

    /// <summary>
    /// A session without an account stores only its id and status as results. ResultsVersion is the
    /// session's sequence at build time.
    /// </summary>
    private ManualForwardHistoryRecord BuildHistoryRecord(ManualForwardSession session) => new()
    {
        SessionId = session.Id,
        SchemaVersion = 1,
        Mode = "manual-forward",
        CreatedUtc = session.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture),
        CompletedUtc = session.CompletedAtUtc?.ToString("O", CultureInfo.InvariantCulture),
        CreatedUtcParsed = session.CreatedAtUtc,
        CompletedUtcParsed = session.CompletedAtUtc,
        UpdatedUtcParsed = DateTime.UtcNow,
        ClosedTradeCount = session.Authority?.Engine.Orders.AllTrades.Count(trade => trade.ExitTime is not null) ?? 0,
        Request = session.Request,
        ConfigurationName = session.ConfigurationName,
        ConfigurationId = session.ConfigurationId,
        Participants = session.Strategies.Values.Select(strategy => new ManualForwardHistoryParticipant
        {
            ParticipantId = strategy.Id,
            Label = strategy.Request.Label,
            AddedAtUtc = strategy.AddedAtUtc,
            RemovedAtUtc = strategy.RemovedAtUtc,
            RemovalReason = strategy.RemovalReason,
            TradedByHand = strategy.TradedByHand
        }).ToList(),
        SnapshotResults = session.Authority is null ? new ManualForwardResultsResponse { SessionId = session.Id, Status = session.Status } : BuildResults(session),
        ResultsVersion = Volatile.Read(ref session.Sequence),
        SignalEntries = session.SignalHistory.ToList(),
        SignalDecisions = session.Decisions.Values.ToList(),
        Drawings = session.Drawings,
        DrawingsUpdatedAtUtc = session.DrawingsUpdatedAtUtc
    };

    private sealed class ManualForwardSession(string id, ManualForwardSessionStartRequest request)
    {
        public string Id { get; } = id;
        public ManualForwardSessionStartRequest Request { get; } = request;
        public string? ConfigurationName { get; init; }
        /// <summary>The service that replays the session; set when its preparation starts.</summary>
        public ManualForwardTestService? Owner { get; set; }
        public Guid? ConfigurationId { get; init; }
        public DateTime CreatedAtUtc { get; } = DateTime.UtcNow;
        public Task? HistoryReservationTask { get; set; }
        public Task? PreparationTask { get; set; }
        public object PlaybackGate { get; } = new();
        public object MembershipGate { get; } = new();
        public SemaphoreSlim ProcessGate { get; } = new(1, 1);
        public CancellationTokenSource Cts { get; } = new();
        public PlaybackRunner? PlaybackRunner { get; set; }
        public List<PlaybackRunner> PlaybackRunners { get; } = [];
        /// <summary>
        /// Continuations run asynchronously, so waiters do not resume on the thread that finishes
        /// preparation.
        /// </summary>
        public TaskCompletionSource Prepared { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Sequence and PendingSteps are fields so Interlocked and Volatile can take them by
        /// reference.
        /// </summary>
        public long Sequence;
        public int PendingSteps;
        public string Status { get; set; } = ManualForwardSessionStatus.Configuring;
        public string? Error { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
        public DateTime? CurrentTimeUtc { get; set; }
        public double Speed { get; set; } = 1;
        public List<DateTime> Slices { get; set; } = [];
        public int NextSliceIndex { get; set; }
        public Dictionary<string, ManualForwardStrategyRuntime> Strategies { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, ManualForwardScreenerRuntime> ScreenerRuntimes { get; } = new(StringComparer.Ordinal);
        public BacktestResult? FinalResult { get; set; }
        /// <summary>
        /// Null until preparation creates the account.
        /// </summary>
        public AuthorityAccount Authority { get; set; } = null!;
        public ReplayDepthState ReplayDepth { get; } = new();
        public JsonElement? Drawings { get; set; }
        public DateTime? DrawingsUpdatedAtUtc { get; set; }
        public List<ManualForwardSignalEntry> SignalHistory { get; } = [];
        public Dictionary<long, ManualForwardSignalDecisionDto> Decisions { get; } = [];
    }

    private sealed class ManualForwardStrategyRuntime(ManualForwardStrategyRequest request, BacktestService.ManualForwardPreparation prepared)
    {
        public string Id { get; } = request.StrategyId;
        public string StrategyId => Id;
        public ManualForwardStrategyRequest Request { get; } = request;
        public BacktestService.ManualForwardPreparation Prepared { get; } = prepared;
        public DateTime? AddedAtUtc { get; init; }
        public DateTime? RemovedAtUtc { get; set; }
        public string? RemovalReason { get; set; }
        public bool TradedByHand { get; set; }
        public bool IsObserving { get; set; } = true;
        /// <summary>
        /// The index of the next bar to feed. The bar before it is the last one fed, which status
        /// reports.
        /// </summary>
        public int NextBarIndex { get; set; }
        public long SignalCount { get; set; }
        public HashSet<string> DeclaredIndicatorKeys { get; set; } = [];
        public object BarCacheGate { get; } = new();
        public Dictionary<Symbol, (int, Bar[])> SymbolBarCache { get; } = [];
        public ConcurrentQueue<ManualForwardSignalDto> PendingSignals { get; } = new();
    }

    private sealed record ManualForwardSignal(ManualForwardStrategyRuntime Strategy, Bar Bar);

    private sealed class ManualForwardScreenerRuntime(string screenerId, ManualForwardScreenerRequest request, ScreenerSession session)
    {
        public string ScreenerId { get; } = screenerId;
        public ManualForwardScreenerRequest Request { get; } = request;
        public ScreenerSession Session { get; } = session;
        public Dictionary<string, List<string>> RowsByStrategyId { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> BindingsByRowId { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>The session's one account: the first strategy's engine, and which of its instruments each strategy's instrument trades on.</summary>
    private sealed class AuthorityAccount(BacktestEngine engine)
    {
        public BacktestEngine Engine { get; } = engine;
        /// <summary>
        /// Keyed by each strategy's symbol, with the account's configuration for the same symbol as
        /// the value.
        /// </summary>
        public Dictionary<Symbol, SymbolGroup> ByObserverSymbol { get; } = [];
        public Dictionary<Symbol, Bar> LastBars { get; } = [];
    }

    private sealed record SymbolGroup(SymbolConfig Authority);

    private sealed record MarginContext(BacktestEngine Engine, IReadOnlyDictionary<Symbol, SymbolGroup> ByObserverSymbol, IReadOnlyDictionary<Symbol, Bar> LastBars);

    private sealed class PlaybackRunner(CancellationToken sessionToken)
    {
        /// <summary>
        /// Linked to the session's token, so cancelling the session cancels the runner too.
        /// </summary>
        public CancellationTokenSource? Cancellation { get; } = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
        public Task? Task { get; set; }
    }

    private sealed class ReplayDepthState
    {
        public Dictionary<Symbol, DepthReplayStream> Streams { get; } = [];
        public List<BookLimitOrder> BookLimits { get; } = [];
        /// <summary>
        /// Sequences for book limit orders start at 1; cancel looks orders up by this sequence.
        /// </summary>
        public long NextOrderSequence { get; set; } = 1;
    }

    private sealed class DepthReplayStream(Symbol symbol, string instrumentSymbol, IPlannedMarketDepthReplaySource source, IEnumerator<DepthSnapshot> books)
    {
        public Symbol Symbol { get; } = symbol;
        public string InstrumentSymbol { get; } = instrumentSymbol;
        public IPlannedMarketDepthReplaySource Source { get; } = source;
        public IEnumerator<DepthSnapshot> Books { get; } = books;
        public DepthSnapshot? Pending { get; set; }
        public bool HasPending { get; set; }
        public bool Exhausted { get; set; }
        public DepthSnapshot? Latest { get; set; }
        public bool LatestPublished { get; set; }
    }

    private sealed class BookLimitOrder(long sequence, string strategyId, Symbol symbol, OrderDirection direction, decimal quantity, decimal limitPrice, DateTime placedAtUtc, string? clientOrderId)
    {
        public long Sequence { get; } = sequence;
        public string StrategyId { get; } = strategyId;
        public Symbol Symbol { get; } = symbol;
        public OrderDirection Direction { get; } = direction;
        public bool IsBuy => Direction == OrderDirection.Buy;
        public decimal Quantity { get; } = quantity;
        public decimal LimitPrice { get; } = limitPrice;
        public DateTime PlacedAtUtc { get; } = placedAtUtc;
        public string? ClientOrderId { get; } = clientOrderId;
        public decimal FilledQuantity { get; set; }
        public decimal FilledValue { get; set; }
        public DateTime? LastFillUtc { get; set; }
        public List<long> EngineOrderIds { get; } = [];
        public OrderStatus Status { get; set; } = OrderStatus.Pending;
        public string? RejectReason { get; set; }
        /// <summary>
        /// For example, quantity 5 with 2 filled leaves 3. A cancelled or rejected order leaves 0,
        /// so a second cancel of it no longer finds it among the book limits.
        /// </summary>
        public decimal Remaining => Status is OrderStatus.Cancelled or OrderStatus.Rejected ? 0 : Quantity - FilledQuantity;
    }
}
