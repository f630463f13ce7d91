/*
 * BarHistoryLoader works inside LiveTradingService for a single session. It passes that session's
 * bar-history requests to the owning service through its `session` and `service` fields.
 * FillGapAsync runs a fixed chain of checks to decide among three results: report the gap as
 * handled, record it as filled without fetching, or run a real backfill. SyncMinuteBarsAsync
 * backfills minute bars and, for daily sessions with a live consolidator, then replays chart bars.
 * The two fetch methods log the request and return the loaded bars.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Contracts;
using WELVORO.Core.Models;
using WELVORO.Execution;
using WELVORO.Simulation;
using WELVORO.Core;
using Microsoft.Extensions.Logging;
using WELVORO.Data;
using WELVORO.Optimization;
using Backtesting;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable, Notifications.INotificationActionExecutor
{
    private sealed partial class BarHistoryLoader : IWarmupCoverage
    {
        /// <summary>
        /// The checks run in order, and the first one that matches decides the result. Only the
        /// history-availability check and the final backfill can return false. Every other branch
        /// returns true.
        /// </summary>
        public async Task<bool> FillGapAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken)
        {
            // In historical-bars mode the result depends only on history availability. No range is
            // recorded.
            if (service.ShouldUseHistoricalBars(session))
            {
                return service.IsHistoryAvailable(session);
            }

            // With backfill turned off, the gap is reported as handled and nothing is recorded.
            if (!session.Request.BackfillMissingHistory)
            {
                return true;
            }

            if (service.HasHistoricalCoverage(session, fromUtc, toUtc))
            {
                var coveredUntilUtc = service.GetCoveredRange(session).Item2;
                // On existing coverage, the range is recorded only when no covered end is known or
                // IsCoveredUntil rejects that end against toUtc.
                if (!coveredUntilUtc.HasValue || !service.IsCoveredUntil(session, coveredUntilUtc.Value, toUtc))
                {
                    service.RecordFilledRange(session, fromUtc, toUtc);
                }

                return true;
            }

            // A gap inside the trading session only logs a warning and falls through to the skip
            // check and backfill. Outside the session, either of two range checks can mark the gap
            // filled without fetching.
            var withinSession = service.IsWithinTradingSession(session, fromUtc, toUtc);
            if (withinSession)
            {
                service.Logger.LogWarning(Localization.Messages.FEM(), session.Id, fromUtc, toUtc);
            }
            else
            {
                if (service.IsWithinAvailableRange(session, toUtc))
                {
                    service.Logger.LogInformation(Localization.Messages.FEm(), session.Id, toUtc, fromUtc);
                    service.RecordFilledRange(session, fromUtc, toUtc);
                    return true;
                }

                if (service.RequiresManualBridge(session, fromUtc, toUtc))
                {
                    service.Logger.LogInformation(Localization.Messages.FEN(), session.Id, fromUtc, toUtc);
                    service.RecordFilledRange(session, fromUtc, toUtc);
                    return true;
                }
            }

            // The skip flag marks the gap as filled without loading any bars.
            if (service.ShouldSkipGapFill(session))
            {
                service.Logger.LogInformation(Localization.Messages.FEn(), session.Id, fromUtc, toUtc);
                service.RecordFilledRange(session, fromUtc, toUtc);
                return true;
            }

            service.Logger.LogInformation(Localization.Messages.FEO(), session.Id, fromUtc, toUtc);
            // The backfill's boolean result becomes the method's result. This call passes true
            // where SyncMinuteBarsAsync passes false.
            return await service.BackfillHistoryAsync(session, fromUtc, toUtc, cancellationToken, true, null, null, null, null).ConfigureAwait(false);
        }

        public async Task SyncMinuteBarsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken)
        {
            if (!session.Request.BackfillMissingHistory)
            {
                return;
            }

            service.Logger.LogInformation(Localization.Messages.FEP(), session.Id, fromUtc, toUtc);
            // The minute backfill's result is discarded, so a failed backfill still reaches the
            // replay step.
            await service.BackfillHistoryAsync(session, fromUtc, toUtc, cancellationToken, false, Timeframe.Minute, null, null, null).ConfigureAwait(false);

            // Replay runs only for daily-resolution sessions that have a live consolidator.
            if (session.Resolution != Timeframe.Daily || session.ChartSession.LiveConsolidator == null)
            {
                return;
            }

            var replayStartUtc = GetMinuteSyncStartUtc(session);
            await service.ReplayChartBarsAsync(session, replayStartUtc, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<Bar>> FetchBarsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken)
        {
            service.Logger.LogDebug(Localization.Messages.FEp(), session.Id, fromUtc, toUtc);
            // Uses the loader's fetchOptions field, unlike FetchHistoricalBarsAsync.
            return await service.LoadBarsAsync(session, fromUtc, toUtc, cancellationToken, fetchOptions).ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<Bar>> FetchHistoricalBarsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken)
        {
            service.Logger.LogDebug(Localization.Messages.FEQ(), session.Id, fromUtc, toUtc);
            // Always requests minute bars from the venue the service resolves. It passes both the
            // historical symbol and the session symbol, plus the request's adjustment mode.
            return await service.LoadHistoricalBarsAsync(
                service.ResolveHistoryVenue(session),
                session.HistoricalSymbol,
                session.Symbol,
                session.Request.HistoricalAdjustmentMode,
                Timeframe.Minute,
                fromUtc,
                toUtc,
                cancellationToken).ConfigureAwait(false);
        }
    }
}
