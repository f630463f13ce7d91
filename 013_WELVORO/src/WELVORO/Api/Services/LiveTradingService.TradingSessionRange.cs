/*
 * Resolves which broker position id a session uses for a symbol, and decides whether stored or
 * loadable history covers a requested time or range. ResolveCachedStart tries, in order, a cached
 * id, a preferred id, the newest tracked broker order for the symbol, then FindTrackedPositionId,
 * writing the last two results back to session.CachedPositionIds. GetHedgePositionId maps a broker
 * position id to one engine hedge position under session.EngineGate. HasHistoricalCoverage and
 * IsWithinAvailableRange treat internal broker symbol keys as covered, check the stored history
 * range for intraday, second and tick resolutions, and otherwise fall back to the data loader's
 * available date range. IsWithinTradingSession asks whether a completed minute bar is expected
 * inside the overlap of the request and the stored range.
 */
using System;
using System.Linq;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private long? ResolveCachedStart(LiveSessionEntry session, Symbol symbol, long? preferredPositionId)
    {
        var providerSymbol = symbol.ToProviderSymbol().ToString();
        var cacheKey = GetPositionCacheKey(session, symbol);

        // A cached id is reused only while this.HoldsOpenPosition still accepts it. A stale entry falls through
        // and may be overwritten below.
        if (session.CachedPositionIds.TryGetValue(cacheKey, out var cachedPositionId) && this.HoldsOpenPosition(session, cachedPositionId))
            return cachedPositionId;

        // A preferred id is returned whether or not it holds an open position, and neither branch
        // writes to the cache.
        if (preferredPositionId.HasValue)
        {
            if (this.HoldsOpenPosition(session, preferredPositionId.Value))
                return preferredPositionId.Value;

            return this.ResolvePositionId(session, symbol, preferredPositionId.Value);
        }

        // Casting to long? makes FirstOrDefault yield null on no match instead of 0. Among open
        // tracked orders for the provider symbol, the one with the latest UpdatedAtUtc wins.
        var latestPositionId = session.TrackedBrokerOrders
            .Where(pair => pair.Value.Symbol == providerSymbol && this.HoldsOpenPosition(session, pair.Key))
            .OrderByDescending(pair => pair.Value.UpdatedAtUtc)
            .Select(pair => (long?)pair.Key)
            .FirstOrDefault();
        if (latestPositionId.HasValue)
        {
            session.CachedPositionIds[cacheKey] = latestPositionId.Value;
            return latestPositionId.Value;
        }

        // Last fallback, reached only when no tracked order for the symbol holds an open position.
        var resolvedPositionId = FindTrackedPositionId(session, cacheKey);
        if (resolvedPositionId.HasValue)
        {
            session.CachedPositionIds[cacheKey] = resolvedPositionId.Value;
            return resolvedPositionId.Value;
        }

        return null;
    }

    /// <summary>
    /// Returns null for a non-positive id, a non-hedging session, a missing engine, or when zero or
    /// several hedge positions map to brokerPositionId.
    /// </summary>
    private static long? GetHedgePositionId(LiveSessionEntry session, long brokerPositionId)
    {
        if (brokerPositionId <= 0L)
            return null;

        // Mode, engine and positions are read under the same lock, so the mode checked is the one
        // the positions were built under.
        lock (session.EngineGate)
        {
            if (GetPositionMode(session) != PositionAccountingMode.Hedging)
                return null;

            var engine = session.Engine;
            if (engine == null)
                return null;

            // Take(2) is enough to tell one match from an ambiguous one without scanning every
            // hedge position.
            var positionIds = engine.Positions.GetHedgePositions(GetSessionLogicSymbol(session))
                .Where(position => ResolvePositionId(session, position) == brokerPositionId)
                .Select(position => position.Id)
                .Take(2)
                .ToArray();
            return positionIds.Length == 1 ? positionIds[0] : null;
        }
    }

    private bool HasHistoricalCoverage(LiveSessionEntry session, DateTime fromUtc, DateTime toUtc)
    {
        // Internal broker symbol keys are treated as always covered, on either the request symbol
        // or the historical symbol.
        if (BrokerSymbolKeys.IsInternalBrokerSymbolKey(session.Request.Symbol))
            return true;

        if (BrokerSymbolKeys.IsInternalBrokerSymbolKey(session.HistoricalSymbol.ToString()))
            return true;

        var options = GetHistoryVenue(session);
        // verified has three states. True returns at once, false is final only when IsIntradayResolution(Resolution)
        // is false, and null falls through to the checks below.
        var verified = this.HasVerifiedCoverage(session, fromUtc, IsIntradayResolution(session.Resolution) ? GetRequestedIntradayEnd(session, toUtc) : toUtc, null);
        if (verified.GetValueOrDefault())
            return true;

        if (verified == false && !IsIntradayResolution(session.Resolution))
            return false;

        // For the provider id given by Resources.ProviderCatalog.fd(), HasCryptoCoverageGap alone
        // decides the result, measured against the current UTC time.
        if (options.ProviderId == Resources.ProviderCatalog.fd())
        {
            return HasCryptoCoverageGap(
                TradingConfiguration.DataFolder,
                options,
                session.HistoricalSymbol,
                session.Resolution,
                fromUtc,
                toUtc,
                DateTime.UtcNow,
                LoggerFactory.CreateLogger<CryptoDataLoader>());
        }

        // Start of the range is compared as a UTC calendar day, so any time on that day counts.
        var fromDay = fromUtc.ToUniversalTime().Date;

        if (IsIntradayResolution(session.Resolution))
        {
            var requestedEnd = GetRequestedIntradayEnd(session, toUtc);
            var (sessionStart, sessionEnd) = this.GetStoredHistoryRange(session);
            // Coverage needs the session to start on or before the first requested day. Its end
            // must reach the requested end, or HistoryReachesEnd must accept the gap.
            var covered = sessionStart.HasValue
                && sessionStart.Value.Date <= fromDay
                && sessionEnd.HasValue
                && (sessionEnd.Value >= requestedEnd || this.HistoryReachesEnd(session, sessionEnd.Value, requestedEnd));
            if (!covered)
                return false;

            var normalized = GetHistoryVenue(session).Normalize();
            var dataSource = CTraderVenueSupport.UsesLocalHistoricalDataPaths(normalized.ProviderId)
                ? GetAccountDataFolder(normalized)
                : normalized.ProviderId;
            // Only reached when covered is true. If HistoryReachesEnd accepted a short session,
            // the range check stops at sessionEnd: for example, sessionEnd 10:00 and requestedEnd
            // 10:05 checks up to 10:00.
            var rangeEnd = sessionEnd.Value < requestedEnd ? sessionEnd.Value : requestedEnd;
            // With no data folder or provider id there is nothing to check, so coverage is
            // refused.
            if (string.IsNullOrWhiteSpace(dataSource))
                return false;

            return this.HasCoverageForRange(session.HistoricalSymbol.Ticker, dataSource, session.Resolution, fromUtc, rangeEnd, 3);
        }

        // For second and tick data, a stored range that passes is enough. If it fails, the check
        // falls through to the day-level loader range below.
        if (session.Resolution.IsSecond || session.Resolution.IsTick)
        {
            var (windowStart, windowEnd) = this.GetStoredHistoryRange(session);
            if (windowStart.HasValue
                && windowStart.Value.Date <= fromDay
                && windowEnd.HasValue
                && this.HistoryReachesEnd(session, windowEnd.Value, toUtc))
            {
                return true;
            }
        }

        // Daily data is compared by date. Other resolutions use the last completed minute, so an
        // unfinished bar is not required.
        var toDay = session.Resolution == Timeframe.Daily
            ? toUtc.ToUniversalTime().Date
            : GetLastCompletedMinute(toUtc.ToUniversalTime());
        // Clamps an end earlier than the start, so a reversed range still needs data on fromDay.
        if (toDay < fromDay)
            toDay = fromDay;

        var (availableStart, availableEnd) = this.CreateDataLoader(GetHistoryVenue(session), session.Request.HistoricalAdjustmentMode)
            .GetAvailableDateRange(session.HistoricalSymbol, session.Resolution);
        if (!availableStart.HasValue || !availableEnd.HasValue)
            return false;

        if (availableStart.Value.Date > fromDay)
            return false;

        // Only the date of the available end is compared, so any data on the final day passes.
        return availableEnd.Value.Date >= toDay.Date;
    }

    /// <summary>
    /// Checks a single timestamp. Unlike HasHistoricalCoverage, it needs HasArchiveSource and never
    /// tests the start of the available range.
    /// </summary>
    private bool IsWithinAvailableRange(LiveSessionEntry session, DateTime timestampUtc)
    {
        if (BrokerSymbolKeys.IsInternalBrokerSymbolKey(session.Request.Symbol))
            return true;

        if (BrokerSymbolKeys.IsInternalBrokerSymbolKey(session.HistoricalSymbol.ToString()))
            return true;

        if (!this.HasArchiveSource(session))
            return false;

        if (IsIntradayResolution(session.Resolution))
        {
            var requestedTime = GetRequestedIntradayEnd(session, timestampUtc);
            var sessionEnd = this.GetStoredHistoryRange(session).Item2;
            if (!sessionEnd.HasValue)
                return false;

            if (sessionEnd.Value >= requestedTime)
                return true;

            return this.HistoryReachesEnd(session, sessionEnd.Value, requestedTime);
        }

        // A second or tick window that reaches the timestamp returns true. Otherwise the day-level
        // check below decides.
        if (session.Resolution.IsSecond || session.Resolution.IsTick)
        {
            var windowEnd = this.GetStoredHistoryRange(session).Item2;
            if (windowEnd.HasValue && this.HistoryReachesEnd(session, windowEnd.Value, timestampUtc))
                return true;
        }

        var day = session.Resolution == Timeframe.Daily
            ? timestampUtc.ToUniversalTime().Date
            : GetLastCompletedMinute(timestampUtc.ToUniversalTime());

        var options = GetHistoryVenue(session);
        var (availableStart, availableEnd) = this.CreateDataLoader(options, session.Request.HistoricalAdjustmentMode)
            .GetAvailableDateRange(session.HistoricalSymbol, session.Resolution);
        // Both ends must be known, even though only the end is compared.
        if (!availableStart.HasValue || !availableEnd.HasValue)
            return false;

        return availableEnd.Value.Date >= day.Date;
    }

    /// <summary>
    /// False for non-intraday resolutions, a blank schedule key, a calendar that is not a weekly
    /// trading schedule, or a stored range missing either end.
    /// </summary>
    private bool IsWithinTradingSession(LiveSessionEntry session, DateTime fromUtc, DateTime toUtc)
    {
        if (!IsIntradayResolution(session.Resolution))
            return false;

        var calendarKey = GetScheduleKey(session);
        if (string.IsNullOrWhiteSpace(calendarKey))
            return false;

        if (!(ScheduleStore?.TryGetSessionCalendar(calendarKey, session.HistoricalSymbol.Ticker) is WeeklyTradingScheduleChartSessionCalendar))
            return false;

        var (sessionStart, sessionEnd) = this.GetStoredHistoryRange(session);
        if (!sessionStart.HasValue || !sessionEnd.HasValue)
            return false;

        // The window is the overlap of the request and the stored range. For example, a request
        // from 09:00 to 12:00 against a stored range of 10:00 to 11:00 gives 10:00 to 11:00.
        var windowStart = fromUtc.ToUniversalTime() > sessionStart.Value
            ? fromUtc.ToUniversalTime()
            : sessionStart.Value;
        var windowEnd = toUtc.ToUniversalTime() < sessionEnd.Value
            ? toUtc.ToUniversalTime()
            : sessionEnd.Value;
        // An empty or inverted overlap, such as a request that lies wholly outside the stored
        // range, has no bar to expect.
        if (windowEnd <= windowStart)
            return false;

        return this.ExpectsCompletedMinuteBar(session.HistoricalSymbol.Ticker, calendarKey, windowStart, windowEnd);
    }
}
