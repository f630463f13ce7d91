/*
 * Turns raw ticks into bars, replays live bars into a session's strategy engine and chart, and
 * reuses cached gap fetches only when they join up with the live tick buffer. It also subscribes
 * each session's handlers to its event bus, queues order commands on the session's manual command
 * queue, and decides whether a broker failure is worth retrying. Per-session state lives on
 * LiveSessionEntry, while fetchCache is shared and guarded by a lock.
 */
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Events;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Analytics.Series;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace WELVORO.Api.Services;

/// <summary>
/// Manages multiple live trading sessions: market data subscriptions, tick-to-bar pipelines,
/// strategy engines, and live order placement via a pluggable <see cref="ILiveBrokerClient"/>.
/// </summary>
public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Sorts the ticks by time and merges ticks that share a bucket start into one bar, opening a
    /// new bar whenever the bucket changes. Ticks with zero or negative prices, and ticks whose
    /// bucket starts before fromUtc, are dropped. With minute bars, ticks at 10:00:10 (5), 10:00:50
    /// (6) and 10:01:05 (4) give a 10:00 bar opened at 5 and updated with 6, then a 10:01 bar
    /// opened at 4.
    /// </summary>
    internal static IReadOnlyList<PendingBarState> BuildBarsFromTicks(
        Symbol symbol,
        Timeframe timeframe,
        DateTime fromUtc,
        IReadOnlyList<(DateTime Time, decimal Price)> ticks)
    {
        if (ticks.Count == 0)
            return Array.Empty<PendingBarState>();

        // Only second-based timeframes keep their own size; any other timeframe, hourly included,
        // is built as one-minute bars.
        var barTimeframe = timeframe.IsSecond ? timeframe : Timeframe.Minute;
        var bars = new List<PendingBarState>();
        PendingBarState? current = null;

        foreach (var (time, price) in ticks.OrderBy(t => t.Time))
        {
            if (price <= decimal.Zero)
                continue;

            var bucketStart = AlignToBarStart(barTimeframe, time);
            if (bucketStart < fromUtc)
                continue;

            if (!current.HasValue)
            {
                current = PendingBarState.Open(symbol, bucketStart, price, barTimeframe, null);
                continue;
            }

            var bar = current.Value;
            if (bar.Timestamp == bucketStart)
            {
                current = bar.WithPrice(price);
                continue;
            }

            // The ticks are sorted, so bucket starts never go backwards and each bucket is emitted
            // once.
            bars.Add(current.Value);
            current = PendingBarState.Open(symbol, bucketStart, price, barTimeframe, null);
        }

        // Flushes the last bar, which has no later tick to close it.
        if (current.HasValue)
            bars.Add(current.Value);

        return bars;
    }

    /// <summary>
    /// Each replay entry that passes ShouldReplayBar for asOfUtc is routed as follows. A primary
    /// bar goes to ProcessMinuteBar when a live consolidator exists and skips the direct engine
    /// feed. Other bars go to the engine, and then either the chart or the instrument's
    /// last-processed timestamp is updated.
    /// </summary>
    private void ApplyLiveBar(
        LiveSessionEntry session,
        List<(Bar Bar, bool IsPrimary, AdditionalInstrument Instrument)> replay,
        DateTime asOfUtc)
    {
        foreach (var (bar, isPrimary, instrument) in replay)
        {
            if (!ShouldReplayBar(bar, asOfUtc))
                continue;

            // An additional instrument without an engine symbol, or a null instrument, throws and
            // aborts the rest of the replay.
            var engineSymbol = isPrimary
                ? GetEngineSymbol(session)
                : instrument?.EngineSymbol
                    ?? throw new InvalidOperationException(
                        Localization.Messages.EngineSymbolMissingPrefix() + instrument?.RequestSymbol + Localization.Messages.EngineSymbolMissingSuffix());

            if (isPrimary)
            {
                if (session.ChartSession.LiveConsolidator != null)
                {
                    ProcessMinuteBar(session, bar, true);
                    continue;
                }
            }
            else
            {
                // Reaching this line means instrument is not null, since a null instrument already
                // threw above.
                var executionView = instrument.ExecutionView;
                if (executionView != null)
                {
                    var addedAtUtc = executionView.InstrumentDefinition?.AddedAtUtc;
                    // Bars stamped before the instrument was added are skipped entirely, so the
                    // engine never sees them.
                    if (addedAtUtc.HasValue && bar.Timestamp < addedAtUtc.Value)
                        continue;

                    ApplyInstrumentBar(session, instrument, bar);
                    executionView.ChartSession.WarmupBarsProcessed++;
                }
            }

            // The bar is passed on with its symbol replaced by the engine symbol.
            session.Engine.ProcessLiveBar(bar.WithSymbol(engineSymbol), true);

            if (isPrimary)
            {
                session.ChartSession.AppendBar(bar, session.MaxChartBars);
                session.ChartSession.LastPrice = bar.Close;
                session.ChartSession.WarmupBarsProcessed++;
                session.ChartSession.LastBarTimestamp = bar.Timestamp;
            }
            else
            {
                instrument.LastProcessedMinuteBarTimestamp = bar.Timestamp;
            }
        }
    }

    /// <summary>
    /// Only reads the cache: checking IsValueCreated keeps it from starting the lazy fetch. It
    /// returns null when the session has no buffered start, when the key is missing, or when the
    /// entry is stale (stale entries are also removed). It also returns null when the entry starts
    /// after startUtc or the fetch has not been created. Otherwise it returns an entry that is
    /// still running, or one that completed successfully and reaches the live buffer.
    /// </summary>
    private SpotFetchEntry GetOrFetchGapEntry(LiveSessionEntry session, DateTime startUtc)
    {
        var bufferedFromUtc = session.LiveSpotsBufferedFromUtc;
        if (!bufferedFromUtc.HasValue)
            return null;

        var bufferedFrom = bufferedFromUtc.Value;
        var cacheKey = NormalizeFetchKey(BuildCacheKey(session, startUtc));

        // fetchCache is shared across sessions, so every read and removal happens under this lock.
        lock (fetchCache)
        {
            if (!fetchCache.TryGetValue(cacheKey, out var entry))
                return null;

            if (DateTime.UtcNow - entry.CreatedUtc > EntryMaxAge)
            {
                fetchCache.Remove(cacheKey);
                return null;
            }

            if (entry.StartUtc > startUtc)
                return null;

            var fetch = entry.Fetch.IsValueCreated ? entry.Fetch.Value : null;
            if (fetch == null)
                return null;

            if (!fetch.IsCompleted)
                return entry;

            if (!fetch.IsCompletedSuccessfully)
                return null;

            // A gap ending at 10:05 with the buffer starting at 10:04 is accepted. If the buffer
            // started at 10:06, the result is null because a hole would remain between the fetched
            // gap and the buffered ticks.
            return fetch.Result.GapEndUtc >= bufferedFrom ? entry : null;
        }
    }

    private static string BuildCacheKey(LiveSessionEntry session, DateTime startUtc)
    {
        // Sessions sharing a data feed or broker key produce the same owner, so they share cache
        // entries. Only a session with neither key falls back to its own id.
        var owner = !string.IsNullOrWhiteSpace(session.DataFeedKey)
            ? session.DataFeedKey
            : !string.IsNullOrWhiteSpace(session.SharedBrokerKey)
                ? session.SharedBrokerKey
                : Localization.Messages.SessionKeyPrefix() + session.Id;

        // Every non-daily resolution maps to the same intraday token.
        var resolution = session.Resolution == Timeframe.Daily
            ? Localization.Messages.DailyKeyToken()
            : Localization.Messages.IntradayKeyToken();

        var separator = Localization.Messages.KeySeparator();

        // A requested symbol is trimmed and lowercased. Without one, the key falls back to the
        // ticker plus the asset class.
        var symbolKey = string.IsNullOrWhiteSpace(session.Request.Symbol)
            ? $"{session.Symbol.Ticker.ToLowerInvariant()}{separator}{session.Symbol.AssetClass}"
            : session.Request.Symbol.Trim().ToLowerInvariant();

        return $"{owner}{separator}{resolution}{separator}{symbolKey}{separator}{session.SymbolId}{separator}{startUtc.ToString(Localization.Messages.KeyTimestampFormat())}";
    }

    private void SubscribeToBusEvents(LiveSessionEntry session)
    {
        // Each handler captures this session, so events are handled in that session's context.
        session.EventBus.Subscribe<BarEvent>(evt => OnBarEventAsync(session, evt));
        session.EventBus.Subscribe<OrderEvent>(evt => OnOrderEventAsync(session, evt));
        session.EventBus.Subscribe<PositionProtectionChangedEvent>(evt => OnPositionProtectionChangedAsync(session, evt));
        session.EventBus.Subscribe<PendingOrderAmendRequestedEvent>(evt => OnPendingOrderAmendRequestedAsync(session, evt));
        session.EventBus.Subscribe<PositionReductionRequestedEvent>(evt => OnPositionReductionRequestedAsync(session, evt));
        session.EventBus.Subscribe<ClosePositionRequestedEvent>(evt => OnClosePositionRequestedAsync(session, evt));
        session.EventBus.Subscribe<CancelBrokerOrderRequestedEvent>(evt => OnCancelBrokerOrderRequestedAsync(session, evt));
        session.EventBus.Subscribe<LocalWelvoroOrderEvent>(evt => OnLocalWelvoroOrderEventAsync(session, evt));
        session.EventBus.Subscribe<TradeEvent>(evt => OnTradeEventAsync(session, evt));
        session.EventBus.Subscribe<AlgoOutputEvent>(evt => OnAlgoOutputEventAsync(session, evt));
        session.EventBus.Subscribe<UserAlertEvent>(evt => OnUserAlertEventAsync(session, evt));
    }

    private void QueueOrderCommand(LiveSessionEntry session, Order order)
    {
        // The trace records the queue depth before this order is enqueued, so the count excludes
        // it.
        RecordCommandTrace(
            session.Id,
            Localization.Messages.OrderCommandQueuedEvent(),
            order.Id,
            null,
            null,
            null,
            null,
            session.ManualCommandQueue.PendingCount,
            $"{Localization.Messages.OrderTypeLabel()}{order.Type}{Localization.Messages.OrderDirectionLabel()}{order.Direction}");

        // Runs under the session's cancellation token, with separate callbacks for completion and
        // failure.
        session.ManualCommandQueue.Enqueue(
            session.Cts.Token,
            () => ExecuteOrderCommandAsync(session, order),
            () => OnOrderCommandCompleted(session, order),
            ex => OnOrderCommandFailed(session, order, ex));
    }

    private static bool IsRetryableException(LiveSessionEntry session, Exception exception)
    {
        // With no connected client, any exception counts as retryable.
        var client = session.BrokerClient;
        if (client == null || !client.IsConnected)
            return true;

        // Walks the whole inner-exception chain, so a transient error wrapped in another exception
        // still counts.
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (current is TimeoutException
                or OperationCanceledException
                or IOException
                or ObjectDisposedException
                or SocketException
                or HttpRequestException
                or WebSocketException
                or LiveBrokerMutationIndeterminateException)
                return true;
        }

        // The message hints are checked case-insensitively, and only on the outermost exception's
        // message.
        var message = exception.Message;
        if (message.Contains(Localization.Messages.RetryableErrorHint1(), StringComparison.OrdinalIgnoreCase))
            return true;

        if (message.Contains(Localization.Messages.RetryableErrorHint2(), StringComparison.OrdinalIgnoreCase))
            return true;

        return message.Contains(Localization.Messages.RetryableErrorHint3(), StringComparison.OrdinalIgnoreCase);
    }
}
