using System;
using System.Collections.Generic;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using Analytics.Series;
using App.Datafeeds;

namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
    {
        private string ResolveDataFeedKey(LiveSessionEntry session)
        {
            // Returns an empty string when trade prints don't apply to the session, a localized
            // reason when they apply but can't be used, and null only when every check passes. The
            // checks run in order, so the first matching condition decides the result.
            WELVORO.Core.Models.Timeframe resolution = default(WELVORO.Core.Models.Timeframe);
            string executionVenue = TradingVenueIds.Normalize(GetExecutionVenue(session).ProviderId);

            if (session.ExecutionOwner != null)
            {
                return string.Empty;
            }

            if (!ShouldUseLiveFeed(executionVenue, session.Symbol))
            {
                return string.Empty;
            }

            if (IsDataFeedOverridden(session))
            {
                return string.Empty;
            }

            // If the session has no stored venue options, they are rebuilt from the request's data
            // feed id just for this check.
            if (UsesSimulatedFeed(session.DataFeedVenueOptions ?? BuildDataFeedVenueOptions(session.Request, session.Request.DataFeedId, null)))
            {
                return string.Empty;
            }

            resolution = session.Resolution;
            // Trade prints are grouped into one-minute bars, so second and tick resolutions are
            // rejected.
            if (resolution.IsSecond || resolution.IsTick)
            {
                return Localization.Messages.SubMinuteResolutionReason();
            }

            if (session.AdditionalInstruments.Count > 0)
            {
                return Localization.Messages.AdditionalInstrumentsReason();
            }

            if (session.MarketDataClient == null || session.SymbolId <= 0)
            {
                return Localization.Messages.MarketDataUnavailableReason();
            }

            if (!LiveBrokerCapabilities.Supports<ILiveBrokerTradePrintStream>(session.MarketDataClient))
            {
                return Localization.Messages.TradePrintStreamUnsupportedReason();
            }

            return null;
        }

        /// <summary>
        /// Returns the bar that the builder closed during this call, or null if its working bar is
        /// still the same object. Held prints are applied first and incoming prints second, both
        /// under the engine gate.
        /// </summary>
        private static WELVORO.Core.Models.Bar BuildClosedBar(LiveSessionEntry session, MarketDataSubscription subscription, TradeBarBuilder builder, IReadOnlyList<TradePrint> incoming, DateTime? closeThroughUtc)
        {
            lock (session.EngineGate)
            {
                WELVORO.Core.Models.Bar previousBar = builder.WorkingBar;
                while (subscription.Held.TryDequeue(out TradePrint held))
                    ApplyHeldTradePrint(session, subscription, builder, held);
                if (incoming != null)
                    foreach (TradePrint print in incoming)
                    {
                        ApplyHeldTradePrint(session, subscription, builder, print);
                    }
                if (closeThroughUtc.HasValue)
                {
                    // Advancing to the given time can close the working bar even when no new print
                    // arrived.
                    builder.AdvanceTo(closeThroughUtc.GetValueOrDefault());
                }
                WELVORO.Core.Models.Bar currentBar = builder.WorkingBar;
                // This is a reference comparison. The builder only counts as having closed a bar
                // when WorkingBar now points to a different instance.
                if ((object)previousBar == (object)currentBar)
                {
                    return null;
                }
                return previousBar;
            }
        }

        /// <summary>
        /// Both queued and incoming prints are filtered by symbol, but only incoming prints get the
        /// validity check. If at least one print produced an opened bar, the method returns a
        /// snapshot of the still-pending minute, not a closed bar.
        /// </summary>
        private WELVORO.Core.Models.Bar DrainTradePrints(LiveSessionEntry session, MarketDataSubscription subscription, IReadOnlyList<TradePrint> incoming = null)
        {
            bool applied = false;
            while (subscription.Held.TryDequeue(out TradePrint held))
            {
                if (held.SymbolId == session.SymbolId)
                    applied |= ApplyTradePrint(session, subscription, held);
            }

            if (incoming != null)
            {
                foreach (TradePrint print in incoming)
                {
                    if (print.SymbolId == session.SymbolId && IsValidTradePrint(print))
                    {
                        applied |= ApplyTradePrint(session, subscription, print);
                    }
                }
            }

            if (!applied)
            {
                return null;
            }

            lock (session.ChartSession.BarLock)
            {
                PendingBarState? pending = session.ChartSession.PendingMinuteBar;
                return pending?.ToBar();
            }
        }

        /// <summary>
        /// Folds one print into the pending minute bar, closing and processing the previous minute
        /// when the print starts a newer one. It returns whether the resulting bar has a positive
        /// open.
        /// </summary>
        private bool ApplyTradePrint(LiveSessionEntry session, MarketDataSubscription subscription, TradePrint print)
        {
            DateTimeOffset printTime = DateTimeOffset.FromUnixTimeMilliseconds(print.TimestampUnixMilliseconds);
            DateTime printTimeUtc = printTime.UtcDateTime;
            DateTime? seedThroughUtc = subscription.SeedThroughUtc;
            // Prints at or before the subscription's seed time were already covered by seeded
            // data.
            if (seedThroughUtc.HasValue && printTimeUtc <= seedThroughUtc.GetValueOrDefault())
                return false;
            DateTime minuteStart = FloorToMinute(printTimeUtc);
            seedThroughUtc = GetTradeHistorySeedThroughUtc(session);
            // This compares the floored minute, not the raw time. With a history seed of 10:05:00,
            // a print at 10:05:30 floors to 10:05 and is dropped, while a print at 10:06:10 is
            // kept.
            if (seedThroughUtc.HasValue && minuteStart <= seedThroughUtc.GetValueOrDefault())
                return false;
            WELVORO.Core.Models.Bar closedBar = null;
            PendingBarState updated;
            lock (session.ChartSession.BarLock)
            {
                PendingBarState? pending = session.ChartSession.PendingMinuteBar;
                // If no minute is pending yet, the subscription's unopened minute serves as the
                // baseline for ordering.
                PendingBarState? current = pending ?? subscription.UnopenedMinute;
                if (current.HasValue && minuteStart < current.GetValueOrDefault().Timestamp)
                {
                    // Prints for an earlier minute than the current one are counted and ignored
                    // rather than reopening an older bar.
                    subscription.OutOfOrderPrints++;
                    return false;
                }
                if (current.HasValue && current.GetValueOrDefault().Timestamp == minuteStart)
                    updated = AddToPendingBar(current.GetValueOrDefault(), print);
                else
                    updated = OpenPendingBar(session.Symbol, minuteStart, print);
                if (pending.HasValue && pending.GetValueOrDefault().Timestamp < minuteStart)
                    closedBar = pending.GetValueOrDefault().ToBar();
                UpdatePendingMinute(session, subscription, updated);
            }
            if ((object)closedBar != null)
            {
                // The closed bar is processed outside BarLock. The updated state is written again
                // afterwards, so whatever ProcessMinuteBar does to the pending minute is
                // overwritten by the new minute.
                ProcessMinuteBar(session, closedBar, true);
                lock (session.ChartSession.BarLock)
                    UpdatePendingMinute(session, subscription, updated);
            }
            return updated.Open > 0;
        }

        private void ProcessTradeHistory(LiveSessionEntry session, DateTime nowUtc)
        {
            WELVORO.Core.Models.Bar closedBar = null;
            MarketDataSubscription subscription = session.TradeCandles;
            if (subscription == null)
                return;
            // Sessions on a coverage-clock stream return here without doing any work.
            if (subscription.Stream.UsesTradeHistoryCoverageClock)
                return;
            lock (session.MarketDataProcessingGate)
            {
                // This check is repeated inside the gate, so the feed choice is read while
                // processing is serialized.
                if (!UsesTradeCandleFeed(session))
                    return;
                if (session.ChartSession.LiveConsolidator is TradeBarBuilder builder)
                {
                    // Passing the normalized current time lets elapsed time close a bar even
                    // without a new print.
                    closedBar = BuildClosedBar(session, subscription, builder, null, MassiveLiveBrokerClient.NormalizeUtc(nowUtc));
                }
                else
                {
                    closedBar = DrainTradePrints(session, subscription);
                    // A finalized minute has already been processed there, so nulling the result
                    // keeps it from also being published below.
                    if (TryFinalizePendingMinute(session, nowUtc))
                        closedBar = null;
                }
            }
            if ((object)closedBar != null)
            {
                PublishClosedMinuteBar(session, closedBar);
            }
        }

        /// <summary>
        /// Closes the pending minute once the clock shows it is over. The minute is copied under
        /// the lock, processed outside it, and then cleared only if it is still the same minute.
        /// </summary>
        private bool TryFinalizePendingMinute(LiveSessionEntry session, DateTime nowUtc)
        {
            WELVORO.Core.Models.Bar closedBar;
            lock (session.ChartSession.BarLock)
            {
                PendingBarState? pending = session.ChartSession.PendingMinuteBar;
                if (!pending.HasValue || !IsMinuteClosed(pending.GetValueOrDefault().Timestamp, nowUtc))
                    return false;
                closedBar = pending.GetValueOrDefault().ToBar();
            }
            ProcessMinuteBar(session, closedBar, true);
            lock (session.ChartSession.BarLock)
            {
                PendingBarState? pending = session.ChartSession.PendingMinuteBar;
                // A newer minute may have replaced the pending bar while it was being processed.
                // That newer bar must not be cleared.
                if (pending.HasValue && pending.GetValueOrDefault().Timestamp == closedBar.Timestamp)
                    session.ChartSession.PendingMinuteBar = null;
            }
            return true;
        }
    }
}
