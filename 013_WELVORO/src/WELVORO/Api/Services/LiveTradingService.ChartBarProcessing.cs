/*
 * Handles several steps of live trading for a session: closing authoritative legacy projections on
 * matching broker deals, refreshing the risk conversion rate from spot quotes, checking and
 * comparing minute bars, reacting to market-data faults, recording closed-market gaps, and routing
 * each chart bar. State is shared through the session entry. Price and conversion fields are
 * written under SyncRoot, and recovery fields under MarketDataRecoveryGate. The fault slot is
 * guarded by MarketDataFaultGate. Fault handling always resolves the execution owner first, so
 * linked sessions share one fault and one recovery task.
 */
using System.Linq;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.CTrader.Api;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

    public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
        /// <summary>
        /// Returns true only when all three checks pass, and only then is the projection marked
        /// completed. The record must belong to this run's recovery chain, the deal must be a
        /// positive fill on the session's broker symbol, and the execution must be recognised as a
        /// legacy symbolic close. Any false result leaves the record untouched.
        /// </summary>
        private bool ProcessAuthoritativeDeal(
            LiveSessionEntry session,
            AuthoritativeSessionProjectionRecord record,
            ProtoOAExecutionEvent execution)
        {
            if (!TradeAuditStore.IsRunInRecoveryChain(session.StrategyRunId, record.OwnerStrategyRunId, record.OwnerSessionId))
            {
                return false;
            }
            var deal = execution.Deal;
            // Rejects a missing deal, a deal on another symbol, and a zero or negative filled
            // volume before any lot conversion happens.
            if (deal is null || deal.SymbolId != session.BrokerSymbolId || deal.FilledVolume <= 0)
            {
                return false;
            }
            // The broker reports volume in transport units. It is converted through the session's
            // symbol catalog so the close check compares lots against the strategy parameters.
            var lots = GetLiveSymbolCatalog(session, deal.SymbolId).ConvertTransportToLots(deal.FilledVolume);
            // The last argument tells the check whether the session still tracks the deal's
            // position as open.
            if (!IsLegacySymbolicCloseExecution(
                execution,
                session.BrokerSymbolId,
                lots,
                session.Symbol.ToString(),
                session.UserParameters.Values,
                session.openPositions.ContainsKey(deal.PositionId)))
            {
                return false;
            }
            // Completion is keyed by both the operation id and the execution hash recorded on the
            // projection.
            TradeAuditStore.MarkAuthoritativeSessionProjectionCompleted(record.OperationId, record.ExecutionSha256);
            Logger.LogWarning(
                "Closed authoritative legacy projection {OperationId} for active run owner {OwnerSessionId}/{OwnerStrategyRunId} and project run {StrategyRunId} because broker deal {DealId} closed position {PositionId}.",
                record.OperationId,
                record.OwnerSessionId,
                record.OwnerStrategyRunId,
                session.Id,
                deal.DealId,
                deal.PositionId);
            return true;
        }

        /// <summary>
        /// Turns one spot quote into the session's risk conversion rate, then applies that rate for
        /// the session's valuation currency.
        /// </summary>
        private void UpdateRiskConversionRate(LiveSessionEntry session, ProtoOASpotEvent spot)
        {
            // A quote missing either side cannot produce a rate, so the previous values are kept.
            if (!spot.HasBid || !spot.HasAsk)
            {
                return;
            }
            var bid = CTraderClient.ConvertRelativePrice((long)spot.Bid);
            var ask = CTraderClient.ConvertRelativePrice((long)spot.Ask);
            // Non-positive or crossed prices (ask below bid) are discarded rather than stored.
            if (bid <= 0 || ask <= 0 || ask < bid)
            {
                return;
            }
            // Uses the broker's millisecond timestamp when present; otherwise the local receive
            // time stands in as the observation time.
            var observedAtUtc = spot.HasTimestamp
                ? DateTimeOffset.FromUnixTimeMilliseconds(spot.Timestamp).UtcDateTime
                : DateTime.UtcNow;
            string valuationCurrency;
            decimal conversionRate;
            // Bid, ask, rate, observation time and the currency read all happen under one lock, so
            // readers never see a rate paired with a different quote.
            lock (session.SyncRoot)
            {
                session.RiskConversionBid = bid;
                session.RiskConversionAsk = ask;
                // For an inverse pair the rate is 1 divided by ask, so an ask of 1.25 gives 0.8.
                // Otherwise the bid is used directly.
                conversionRate = session.RiskConversionIsInverse
                    ? 1.0m / ask
                    : bid;
                session.RiskConversionRate = conversionRate;
                session.RiskConversionObservedAtUtc = observedAtUtc;
                valuationCurrency = session.RiskValuationCurrency;
            }
            // Called outside the lock with the values captured inside it.
            ApplyConversionRate(session, valuationCurrency, conversionRate, null);
        }

        /// <summary>
        /// Volume is compared as Volume divided by VolumeScale, so 1500 at scale 1000 equals 15 at
        /// scale 10 (both 1.5). The symbol, timestamp and OHLC must match exactly.
        /// </summary>
        private static bool AreBarsEqual(LiveBrokerMinuteBar accepted, LiveBrokerMinuteBar replayed)
            =>
                accepted.SymbolId == replayed.SymbolId
                && accepted.TimestampUnixMilliseconds == replayed.TimestampUnixMilliseconds
                && accepted.Open == replayed.Open
                && accepted.High == replayed.High
                && accepted.Low == replayed.Low
                && accepted.Close == replayed.Close
                && (decimal)accepted.Volume / accepted.VolumeScale == (decimal)replayed.Volume / replayed.VolumeScale;

        /// <summary>
        /// Throws unless the bar has a positive symbol and scale, a positive timestamp on a whole
        /// minute, and non-negative volume. Its positive OHLC prices must also be consistent: High
        /// and Low must enclose both Open and Close. For example, 90,000 ms fails the minute check
        /// (remainder 30,000) and 120,000 ms passes.
        /// </summary>
        private static void ValidateMinuteBar(LiveBrokerMinuteBar bar)
        {
            if (bar.SymbolId <= 0
                || bar.VolumeScale <= 0
                || bar.TimestampUnixMilliseconds <= 0 || bar.TimestampUnixMilliseconds % 60_000 != 0
                || bar.Volume < 0
                || bar.Open <= 0 || bar.High <= 0 || bar.Low <= 0 || bar.Close <= 0
                || bar.High < bar.Low
                || bar.High < Math.Max(bar.Open, bar.Close)
                || bar.Low > Math.Min(bar.Open, bar.Close))
            {
                throw new InvalidDataException("Minute bar symbol, volume scale, timestamp, volume or OHLC values are invalid.");
            }
        }

        /// <summary>
        /// Marks the owner session as recovering and starts the price-feed recovery in the
        /// background. It then stops the live session without persisting, and does not await
        /// StopLiveAsync.
        /// </summary>
        private void HandleMarketDataFault(LiveSessionEntry session, LiveBrokerMarketDataFault fault)
        {
            session = session.ExecutionOwner ?? session;
            Logger.LogWarning(
                "Session {SessionId} ({Symbol}) broker market-data boundary is stale; failing over to the broker's current minute-bar phase. Code={Code}; Detail={Detail}",
                session.Id,
                session.Symbol,
                fault.Code,
                fault.Description);
            SetLiveInputStatus(
                session,
                "market_data_recovering",
                fault.Description,
                fault.OccurredAtUtc);
            lock (session.MarketDataRecoveryGate)
            {
                // The task is stored under the recovery gate and runs with no cancellation token,
                // so stopping the session does not cancel it.
                session.MarketDataRecoveryTask = Task.Run(() => RecoverPriceFeedAsync(session, CancellationToken.None), CancellationToken.None);
            }
            FinishLiveStop(session, persist: false);
            _ = StopLiveAsync(session, CancellationToken.None);
        }

        /// <summary>
        /// Checks the recovery spot buffer once it holds at least 50000 events. It keeps only
        /// events that have both a bid and a timestamp, then throws a market-data fault if any were
        /// removed.
        /// </summary>
        private void DrainRecoverySpotBuffer(LiveSessionEntry session)
        {
            var lastExpectedStart = MinuteStart(ResolveExpectedMinuteBarSource(session));
            var firstOpenStart = lastExpectedStart.AddMinutes(-1);
            var firstOpenEnd = firstOpenStart.AddMinutes(1).AddTicks(-1);
            lock (session.MarketDataRecoveryGate)
            {
                // Smaller buffers are left as they are.
                if (session.MarketDataRecoverySpotBuffer.Count < 50000)
                {
                    return;
                }
                var bufferedEvents = session.MarketDataRecoverySpotBuffer
                    .Where(execution => execution.HasBid && execution.HasTimestamp)
                    .ToArray();
                // If every buffered event already has a bid and a timestamp, nothing is dropped
                // and no fault is raised.
                if (bufferedEvents.Length == session.MarketDataRecoverySpotBuffer.Count)
                {
                    return;
                }
                // The queue is rebuilt from the filtered array in its original order, so later
                // draining sees only usable events.
                session.MarketDataRecoverySpotBuffer.Clear();
                var buffered = 0;
                while (buffered < bufferedEvents.Length)
                {
                    var execution = bufferedEvents[buffered];
                    session.MarketDataRecoverySpotBuffer.Enqueue(execution);
                    buffered++;
                }
            }
            // The fault time is one minute before the expected bar's start. If the expected source
            // resolves to 10:05:30, it is reported at 10:04.
            throw new MarketDataFaultException(new LiveBrokerMarketDataFault
            {
                Code = "historic_latest_bar_phase_ambiguous",
                Description = "Buffered recovery Spot events included timestampless or non-bid observations and therefore cannot bound the recovered minute frame.",
                OccurredAtUtc = firstOpenStart,
            }, false);
        }

        /// <summary>
        /// Logs every closed-market gap. It persists gap health only when both ends were observed,
        /// the calendar is a weekly trading schedule, and the session allows persisting gap health.
        /// </summary>
        private void ProcessSessionWindows(
            LiveSessionEntry session,
            Symbol symbol,
            IChartSessionCalendar chartSessionCalendar,
            IReadOnlyList<SessionClosedGap> sessionClosedGaps)
        {
            foreach (var pair in sessionClosedGaps)
            {
                Logger.LogInformation(
                    "Session {SessionId} observed historical {Symbol} market closure between {PreviousOpenUtc} and {NextOpenUtc}; retaining the last closed canonical bar without proving current broker connectivity.",
                    session.Id,
                    symbol,
                    pair.PreviousUtc,
                    pair.NextUtc);
                if (!pair.BothEndsObserved ||
                    chartSessionCalendar is not WeeklyTradingScheduleChartSessionCalendar weeklyChartSessionCalendar ||
                    !CanPersistGapHealth(session))
                {
                    continue;
                }
                try
                {
                    // The classified gap is upserted before the recovered entry for the same range
                    // is cleared. A failure in either step is logged and the loop moves on to the
                    // next gap.
                    UpsertClassifiedGapHealth(
                        session,
                        symbol,
                        weeklyChartSessionCalendar,
                        pair.PreviousUtc,
                        pair.NextUtc);
                    ClearRecoveredGapHealth(
                        session,
                        symbol,
                        pair.PreviousUtc,
                        pair.NextUtc);
                }
                catch (Exception exception)
                {
                    Logger.LogWarning(
                        exception,
                        "Recovered an otherwise classified market gap between {PreviousOpenUtc} and {NextOpenUtc} but could not persist its close evidence for session {SessionId}.",
                        pair.PreviousUtc,
                        pair.NextUtc,
                        session.Id);
                }
            }
        }

        /// <summary>
        /// Records the first fault on the owner session and ignores later ones. It then cancels the
        /// session, resets recovery state, and completes the minute-bar channel with an exception.
        /// </summary>
        private void AbortMarketDataSession(LiveSessionEntry session, LiveBrokerMarketDataFault fault)
        {
            session = session.ExecutionOwner ?? session;
            lock (session.MarketDataFaultGate)
            {
                // Only the first fault wins, so status, cancellation and channel completion run
                // once per owner.
                if (session.MarketDataFault is not null)
                {
                    return;
                }
                session.MarketDataFault = fault;
            }
            SetLiveInputStatus(
                session,
                "market_data_faulted",
                $"Execution Spot transport for {session.Symbol} faulted and failed over to the graph subscription: {fault.Description}",
                fault.OccurredAtUtc);
            // Cancelling before clearing the recovery buffer stops producers from refilling it.
            // Completing the channel with an exception lets readers observe the fault instead of a
            // normal end.
            session.Cts.Cancel();
            lock (session.MarketDataRecoveryGate)
            {
                session.MarketDataRecoveryInProgress = false;
                session.MarketDataRecoverySpotBuffer.Clear();
            }
            session.MinuteBarChannel?.Writer.TryComplete(new InvalidOperationException(fault.Description));
        }

        /// <summary>
        /// Routes a chart bar and returns the position snapshot at its close. It returns an empty
        /// list when the bar goes to graph processing or is an identical replay of the last
        /// processed minute.
        /// </summary>
        private List<LivePositionDto> ProcessChartBar(LiveSessionEntry session, Bar bar)
        {
            var owner = session.ExecutionOwner ?? session;
            // Graph recovery bars skip the ordering checks below, because they may fall at or
            // before the last processed minute.
            if (owner.GraphSpotChannel is not null && IsGraphRecoveryBar(owner, bar))
            {
                ProcessGraphMinuteBar(session, bar);
                return new List<LivePositionDto>();
            }
            var lastProcessedTimestamp = GetLastProcessedMinuteTimestamp(session);
            if (lastProcessedTimestamp.HasValue)
            {
                // Bars older than the last processed minute are rejected outright.
                if (bar.Timestamp < lastProcessedTimestamp.Value)
                {
                    throw new InvalidDataException("Live minute bar arrived before the last processed minute.");
                }
                if (bar.Timestamp == lastProcessedTimestamp.Value)
                {
                    // A same-minute replay is ignored only if it matches the stored payload; a
                    // different payload for that minute throws.
                    if (session.LastProcessedMinuteBarPayload is not null &&
                        MatchesProcessedPayload(session.LastProcessedMinuteBarPayload, bar))
                    {
                        return new List<LivePositionDto>();
                    }
                    throw new InvalidDataException("Live minute bar replayed the last processed minute with a different payload.");
                }
            }
            if ((session.ExecutionOwner ?? session).GraphSpotChannel is not null)
            {
                ProcessGraphMinuteBar(session, bar);
                return new List<LivePositionDto>();
            }
            // Sessions with extra instruments use the multi-instrument path; otherwise the
            // single-instrument path runs.
            if (owner.AdditionalInstruments.Count > 0)
            {
                ProcessMultiInstrumentBar(session, bar);
            }
            else
            {
                ProcessMinuteBar(session, bar, true);
            }
            // The last price is updated only after the bar has been fully processed.
            session.ChartSession.LastPrice = bar.Close;
            return BuildPositionSnapshot(session, bar.Close, bar.EndTime);
        }
    }
