/*
 * Guards and helpers for starting and tearing down live sessions. They check that a
 * legacy-approved start request still matches the payload it was approved with, and compute how
 * much history to load around a session. They also decide whether daily crypto data has a coverage
 * gap and whether a target keeps its broker claim when a session is removed. The static helpers
 * depend only on their arguments, apart from the data loader query. RemoveSession and
 * FindSharedSession read the shared sessions map and the ClaimedKeys set.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WELVORO.Core.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Api.Services.Notifications;
using WELVORO.Api.Models;
using WELVORO.Data.Loading;
using Analytics.Series;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

    public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
    {
        /// <summary>
        /// Runs only when a legacy approval is present and no approval token is given. The stored
        /// original request is deserialized case-insensitively and every connection, symbol,
        /// account and confirmation field is compared. Venue options go through
        /// NormalizeVenueOptions first so equivalent forms match. Any difference throws
        /// PayloadMismatch, so the approval cannot carry over to a request with different fields.
        /// </summary>
        private static void ValidateLegacyApproval(LiveSessionStartRequest request)
        {
            var legacy = request.TrustedLegacyApproval;
            if (legacy is null || request.ApprovalToken != null)
                return;

            var original = JsonSerializer.Deserialize<LiveSessionStartRequest>(
                legacy.OriginalRequestJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (!string.Equals(request.ConnectionType, original.ConnectionType, StringComparison.Ordinal) ||
                !string.Equals(request.BrokerId, original.BrokerId, StringComparison.Ordinal) ||
                NormalizeVenueOptions(request.BrokerVenueOptions) != NormalizeVenueOptions(original.BrokerVenueOptions) ||
                !string.Equals(request.BrokerSymbol, original.BrokerSymbol, StringComparison.Ordinal) ||
                NormalizeVenueOptions(request.DataFeedVenueOptions) != NormalizeVenueOptions(original.DataFeedVenueOptions) ||
                !string.Equals(request.LiveDataSymbol, original.LiveDataSymbol, StringComparison.Ordinal) ||
                NormalizeVenueOptions(request.HistoricalDataVenueOptions) != NormalizeVenueOptions(original.HistoricalDataVenueOptions) ||
                !string.Equals(request.HistoricalDataSymbol, original.HistoricalDataSymbol, StringComparison.Ordinal) ||
                !string.Equals(request.AccountCode, original.AccountCode, StringComparison.Ordinal) ||
                request.AccountId != original.AccountId ||
                !string.Equals(request.BaseUrl, original.BaseUrl, StringComparison.Ordinal) ||
                request.IsDemo != original.IsDemo ||
                !string.Equals(request.TwsHost, original.TwsHost, StringComparison.Ordinal) ||
                request.TwsPort != original.TwsPort ||
                request.TwsClientId != original.TwsClientId ||
                request.ResizeProtectionAfterOutsideTrade != original.ResizeProtectionAfterOutsideTrade ||
                request.ConfirmPaperStopOrderDisclosure != original.ConfirmPaperStopOrderDisclosure ||
                request.ConfirmOrdersWithoutMarketData != original.ConfirmOrdersWithoutMarketData)
            {
                throw new InvalidOperationException(TrustedLegacyRequestContext.PayloadMismatch);
            }
        }

        internal static SessionWindow ComputeSessionWindow(
            DateTime requestedStart,
            DateTime? requestedEnd,
            DateTime? firstBarTime,
            DateTime? lastBarTime,
            DateTime? anchorTime,
            WeeklyTradingScheduleChartSessionCalendar calendar,
            TimeSpan warmup,
            DateTime now)
        {
            // An open-ended request runs up to now.
            var end = requestedEnd.GetValueOrDefault(now);
            // Start moves back to the first bar if that is earlier. For example, a requested start
            // of 10:00 with a first bar at 09:30 gives 09:30.
            var start = firstBarTime.HasValue && firstBarTime.GetValueOrDefault() < requestedStart
                ? firstBarTime.GetValueOrDefault()
                : requestedStart;
            // The window ends one day after the later of end and the last bar, so late bars stay
            // inside it.
            var last = lastBarTime.HasValue && lastBarTime.GetValueOrDefault() > end
                ? lastBarTime.GetValueOrDefault()
                : end;
            var windowEnd = last.AddDays(1);

            if (!anchorTime.HasValue)
                return new SessionWindow(start - warmup, windowEnd, null, null);

            var anchor = anchorTime.GetValueOrDefault();
            if (calendar == null)
                return new SessionWindow(start - warmup, windowEnd, null, null);

            // The cutoff is the aligned start minus one minute. Start is pulled back to the anchor
            // only when the calendar has session time between them, so closed hours alone do not
            // widen the window.
            var startCutoff = AlignTime(start).AddMinutes(-1);
            if (anchor < startCutoff && BrokerSessionState.HasSessionTimeBetween(calendar, anchor, startCutoff))
                start = anchor;

            DateTime? gapStart = null;
            DateTime? gapEnd = null;
            var nowCutoff = AlignTime(now).AddMinutes(-1);
            // A gap is only tracked for open-ended windows whose anchor lags behind now with
            // session time in between. If gap-start resolution yields nothing, it falls back to
            // one minute after the anchor. Gap end may stay null.
            if (!requestedEnd.HasValue && anchor < nowCutoff && BrokerSessionState.HasSessionTimeBetween(calendar, anchor, nowCutoff))
            {
                gapStart = TryResolveTime(() => ResolveGapStart(calendar, anchor)) ?? anchor.AddMinutes(1);
                gapEnd = TryResolveTime(() => ResolveGapEnd(calendar, anchor));
            }

            // Every return path subtracts warmup from start, so indicators have history before the
            // first live bar.
            return new SessionWindow(start - warmup, windowEnd, gapStart, gapEnd);
        }

        internal static bool HasCryptoCoverageGap(
            string dataRoot,
            LiveVenueConnectionOptions venue,
            Symbol symbol,
            Timeframe timeframe,
            DateTime start,
            DateTime end,
            DateTime now,
            ILogger<CryptoDataLoader> logger = null)
        {
            // Tick timeframes never report a gap.
            if (timeframe.IsTick)
                return false;

            var baseTimeframe = timeframe == Timeframe.Daily
                ? Timeframe.Daily
                : timeframe.IsSecond ? Timeframe.Second : Timeframe.Minute;
            var provider = ResolveCryptoProvider(venue);

            // Only a daily base timeframe reaches the coverage check; second and minute timeframes
            // return false here.
            if (provider == Messages.ErrorText.Qt() && baseTimeframe == Timeframe.Second)
                return false;
            if (baseTimeframe != Timeframe.Daily)
                return false;

            var stepTicks = TimeSpan.TicksPerDay;
            var from = ToUtc(start);
            var to = ToUtc(end);
            var current = ToUtc(now);

            if (to < from)
                return false;
            if (from > current)
                return false;

            // Both end and now are floored to a day boundary and the earlier one is taken, so a
            // partial current day is never required. For example, end 15:00 and now 12:00 on the
            // same day both floor to that day's midnight. If that boundary is not after from, no
            // whole day exists and a gap is reported.
            var alignedEndTicks = Math.Min(to.Ticks - to.Ticks % stepTicks, current.Ticks - current.Ticks % stepTicks);
            if (alignedEndTicks <= from.Ticks)
                return true;

            // One tick before the boundary makes the last full day the inclusive end of the
            // queried range.
            var lastCovered = new DateTime(alignedEndTicks - 1L, DateTimeKind.Utc);
            return !new CryptoDataLoader(dataRoot, logger, CryptoDataPaths.GetBinanceProvider(provider), Messages.ErrorText.fK())
                .HasCoverageGap(symbol, baseTimeframe, from, lastCovered);
        }

        /// <summary>
        /// The claim is dropped first and re-added only if closed sessions remain for the target or
        /// an active session is bound to its shared broker. It is also re-added if the target is
        /// still monitored or retained, is not stopping, and its polling is not cancelled. TryAdd
        /// lets a single caller schedule the poll. When the target cannot be kept, local closed
        /// sessions that should stop with it are stopped.
        /// </summary>
        private void RemoveSession(PositionKey target)
        {
            ClaimedKeys.TryRemove(target.Key, out _);

            var closedSessions = GetTargetSessions(target).Where(IsKeyClosed).ToList();
            var keepClaim = closedSessions.Count > 0 || GetActiveSessions().Any(session => IsBoundToSharedBroker(session, target));

            if (CanKeepTarget(target))
            {
                bool keepPolling;
                lock (target.stateLock)
                {
                    keepPolling = !keepClaim
                        && (target.Monitored || target.RetainedForOpenPositions)
                        && !target.isStopping
                        && !target.PollCts.IsCancellationRequested;
                }

                if ((keepClaim || keepPolling) && ClaimedKeys.TryAdd(target.Key, 0))
                    ScheduleTargetPoll(target, 1, true);

                return;
            }

            foreach (var session in closedSessions)
            {
                if (!session.IsRemote && ShouldStopWithTarget(session))
                    RequestSessionStop(session, 1, false);
            }
        }

        /// <summary>
        /// Only local, uncancelled sessions with a broker client on the target's shared broker key
        /// are considered, and the key compare ignores case. A session whose symbol id is in
        /// symbolIds wins immediately. Otherwise the first match encountered is returned, or null
        /// if there is none.
        /// </summary>
        private LiveSessionEntry FindSharedSession(PositionKey target, IReadOnlyCollection<long> symbolIds)
        {
            LiveSessionEntry fallback = null;
            foreach (var session in sessions.Values)
            {
                if (session.IsRemote ||
                    session.Cts.IsCancellationRequested ||
                    session.BrokerClient == null ||
                    !string.Equals(session.SharedBrokerKey, target.Key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (symbolIds.Contains(session.BrokerSymbolId))
                    return session;

                fallback ??= session;
            }

            return fallback;
        }
    }
