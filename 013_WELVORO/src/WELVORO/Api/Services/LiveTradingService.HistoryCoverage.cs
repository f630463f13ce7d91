/*
 * Checks and plans stored price history for a live session. It decides whether existing bars, plus
 * any manual chart-history bridge, reach the last completed bar of a window, and whether a venue
 * has an archive source. It also enforces stored coverage for a window, throwing when coverage is
 * missing, and finds the delayed-data window still to fetch before the realtime stream. Coverage
 * bounds and cache keys are both split by resolution family: daily, second, tick, or the default
 * family. Failure logs are throttled through the shared lastConnectedAt dictionary.
 */
using System.Collections.Concurrent;
using WELVORO.Alpaca;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Binance;
using WELVORO.CTrader;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Configuration;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Engine.Native;
using WELVORO.Execution;
using WELVORO.InteractiveBrokers;
using WELVORO.Massive;
using WELVORO.Optimization;
using WELVORO.Screener;
using WELVORO.Simulation;
using Microsoft.Extensions.Logging;
using LocalizedText = global::Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable, Notifications.INotificationActionExecutor
{
    /// <summary>
    /// Determines whether the existing history, together with the manual chart-history bridge,
    /// reaches the latest completed bar of the requested window.
    /// </summary>
    private bool RequiresManualBridge(LiveSessionEntry session, DateTime startUtc, DateTime endUtc)
    {
        // A session whose requested symbol is an internal broker symbol key returns true before
        // any history range is read.
        if (BrokerSymbolKeys.IsInternalBrokerSymbolKey(session.Request.Symbol))
        {
            return true;
        }

        // The same short-circuit applies to the string form of the historical symbol.
        if (BrokerSymbolKeys.IsInternalBrokerSymbolKey(session.HistoricalSymbol.ToString()))
        {
            return true;
        }

        var (firstAvailableUtc, lastAvailableUtc) = GetExistingHistoryRange(session);
        // Overlap needs both bounds, a first bar strictly before the window end and a last bar at
        // or after the start. For example, history from 09:00 to 10:00 overlaps a window from
        // 09:30 to 11:00.
        var overlapsWindow = firstAvailableUtc.HasValue
            && lastAvailableUtc.HasValue
            && firstAvailableUtc.Value < endUtc.ToUniversalTime()
            && lastAvailableUtc.Value >= startUtc.ToUniversalTime();
        // With no overlap the method returns false, even if a bridge exists.
        if (!overlapsWindow)
        {
            return false;
        }

        // For resolutions without a completed-bar frontier, overlap alone is enough.
        if (!RequiresCompletedBarFrontier(session.Resolution))
        {
            return true;
        }

        var previousCompletedDataTimeUtc = GetPreviousCompletedDataTimeUtc(session, endUtc);
        // The null-forgiving access is sound because the overlap check already required
        // lastAvailableUtc to have a value.
        if (lastAvailableUtc!.Value >= previousCompletedDataTimeUtc)
        {
            return true;
        }

        // If stored history stops short, the bridge must reach the frontier. A session with no
        // bridge gives false.
        var bridgeThroughUtc = session.ManualChartHistoryBridgeThroughUtc;
        return bridgeThroughUtc.HasValue && bridgeThroughUtc.Value >= previousCompletedDataTimeUtc;
    }

    /// <summary>
    /// Determines whether the session's venue has a verified history archive source for its symbol.
    /// </summary>
    private bool HasArchiveSource(LiveSessionEntry session)
    {
        var venueOptions = BuildLiveVenueOptions(session)
            .Normalize();
        // Every provider except the one compared here counts as having an archive source without
        // further checks.
        if (venueOptions.ProviderId != LocalizedText.fe())
        {
            return true;
        }

        // Non-forex symbols on that provider are also accepted.
        if (session.HistoricalSymbol.AssetClass != AssetClass.Forex)
        {
            return true;
        }

        var resolution = session.Resolution;
        // Second and tick resolutions are rejected before a data service is created.
        if (resolution.IsSecond || resolution.IsTick)
        {
            return false;
        }

        // The data service is disposable and is released when the method returns.
        using var frontierService = CreateDataService(ResolveArchiveVenueOptions(venueOptions));
        // Daily sessions are checked against daily archives, and every other resolution against
        // minute archives.
        return frontierService.HasVerifiedHistoryArchiveSource(
            session.HistoricalSymbol.Ticker + LocalizedText.BYs(),
            session.Resolution == Timeframe.Daily
                ? Timeframe.Daily
                : Timeframe.Minute);
    }

    /// <summary>
    /// Verifies that stored history covers the requested window and throws when it does not.
    /// </summary>
    private void EnsureHistoryCoverage(
        LiveSessionEntry session,
        Timeframe timeframe,
        bool requireRangeCheck,
        bool requireArchiveStart,
        DateTime startUtc,
        DateTime endUtc)
    {
        // A null verification result counts as not verified, so the checks below run.
        if (HasVerifiedCoverage(session, startUtc, endUtc, timeframe).GetValueOrDefault())
        {
            return;
        }

        if (requireRangeCheck)
        {
            // When a range check is requested, it alone decides. A miss throws with the symbol and
            // window in the message. A pass returns without looking at the archive start.
            if (!HasCoverageForRange(session.HistoricalSymbol.Ticker, LocalizedText.Ff(), timeframe, startUtc, endUtc, 3))
            {
                throw new InvalidOperationException(
                    $"{LocalizedText.dpD()}{session.HistoricalSymbol}{LocalizedText.dpd()}{LocalizedText.dpE()}{startUtc.ToString(LocalizedText.DQ())}{LocalizedText.dpe()}{endUtc.ToString(LocalizedText.DQ())}{LocalizedText.CY()}");
            }

            return;
        }

        // With neither check requested, unverified coverage is accepted silently.
        if (!requireArchiveStart)
        {
            return;
        }

        // Only the first available timestamp matters here, because the archive just has to begin
        // at or before the window start.
        var firstAvailableUtc = GetCoverageBounds(session.HistoricalSymbol, timeframe, LocalizedText.Ff()).Item1;
        if (firstAvailableUtc.HasValue && firstAvailableUtc.Value <= startUtc)
        {
            return;
        }

        // This also throws when no first timestamp exists, leaving that part of the message empty.
        throw new InvalidOperationException(
            $"{LocalizedText.dpD()}{session.HistoricalSymbol}{LocalizedText.dpF()}{firstAvailableUtc?.ToString(LocalizedText.DQ())}{LocalizedText.dpf()}{LocalizedText.dpG()}{startUtc.ToString(LocalizedText.DQ())}{LocalizedText.Bc()}");
    }

    /// <summary>
    /// Resolves the delayed-data history window that still has to be fetched before the realtime stream.
    /// </summary>
    private bool TryResolveHistoryWindow(
        LiveSessionEntry session,
        DateTime startUtc,
        DateTime endUtc,
        bool useSupplementalVenue,
        out HistoryWindow window)
    {
        // The out value is assigned up front and has meaning only when the method returns true.
        window = default!;
        // Daily sessions never get a delayed history window.
        if (session.Resolution == Timeframe.Daily)
        {
            return false;
        }

        // The caller picks either the session's supplemental venue or the resolved historical
        // venue. Either can be null, which yields false.
        var venueOptions = useSupplementalVenue
            ? session.SupplementalHistoricalDataVenueOptions
            : ResolveHistoricalDataVenueOptions(session);
        if (venueOptions is null)
        {
            return false;
        }

        var providerId = TradingVenueIds.Normalize(venueOptions.ProviderId);
        if (!SupportsDelayedHistoryWindow(providerId))
        {
            return false;
        }

        // These two providers are excluded even when SupportsDelayedHistoryWindow accepts them.
        if (string.Equals(providerId, LocalizedText.Ff(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.Equals(providerId, LocalizedText.FE(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var realtimeStartUtc = ResolveRealtimeStartUtc(session);
        var windowEndUtc = ResolveHistoryWindowEndUtc(session, endUtc, realtimeStartUtc);
        // The configured lag is clamped to at least one minute. One extra minute is subtracted on
        // top of it.
        var lagMinutes = Math.Max(1, TradingConfiguration.Massive.DelayedDataLagMinutes);
        var delayedThroughUtc = realtimeStartUtc.AddMinutes(-lagMinutes - 1);
        // This truncates to the whole minute. For example, a realtime start of 14:30:45 with a
        // 15-minute lag gives 14:14:45, which becomes 14:14:00.
        delayedThroughUtc = new DateTime(
            delayedThroughUtc.Ticks - delayedThroughUtc.Ticks % TimeSpan.TicksPerMinute,
            DateTimeKind.Utc);
        // The window start never goes past the window end.
        var windowStartUtc = delayedThroughUtc < windowEndUtc
            ? delayedThroughUtc
            : windowEndUtc;
        // A start at or before the requested start means nothing beyond the caller's own range is
        // left to fetch.
        if (windowStartUtc <= startUtc.ToUniversalTime())
        {
            return false;
        }

        // An empty or inverted window also yields false.
        if (windowStartUtc >= windowEndUtc)
        {
            return false;
        }

        // The normalized venue options travel with the window, and windowStartUtc fills two of its
        // positions.
        window = new HistoryWindow(venueOptions.Normalize(), windowStartUtc, windowStartUtc, windowEndUtc);
        return true;
    }

    /// <summary>
    /// Logs a history failure, raising it to a warning only the first time within the throttle interval.
    /// </summary>
    private void LogHistoryFailure(LiveSessionEntry session, string operation, string reason, Exception? exception = null)
    {
        // The key joins session, symbol, operation, reason and exception type. Each distinct
        // combination is throttled on its own.
        var throttleKey =
            $"{session.Id}{LocalizedText.pA()}{session.HistoricalSymbol}{LocalizedText.pA()}{operation}{LocalizedText.pA()}{reason}{LocalizedText.pA()}{exception?.GetType().FullName}";
        var marker = new ThrottleMarker();
        marker.ObservedAtUtc = DateTime.UtcNow;
        // A warning is logged only when the stored value after AddOrUpdate equals this call's
        // timestamp. That happens when the key is new or when Merge keeps the new time. Otherwise
        // the failure drops to debug level.
        if (lastConnectedAt.AddOrUpdate(throttleKey, marker.ObservedAtUtc, marker.Merge) == marker.ObservedAtUtc)
        {
            Logger.LogWarning(exception, LocalizedText.dpl(), session.Id, session.HistoricalSymbol, operation, reason);
            return;
        }

        Logger.LogDebug(exception, LocalizedText.dpM(), session.Id, session.HistoricalSymbol, operation, reason);
    }

    /// <summary>
    /// Builds the cache key of a history request for the given connection, symbol, resolution and window.
    /// </summary>
    private static string BuildCacheKey(
        string symbolKey,
        Symbol symbol,
        Timeframe timeframe,
        LiveVenueConnectionOptions venueOptions,
        DateTime startUtc,
        DateTime endUtc)
    {
        // Resolutions are grouped into four families, so keys differ by family rather than by
        // exact bar size.
        string resolutionKey;
        if (timeframe == Timeframe.Daily)
        {
            resolutionKey = LocalizedText.Gp();
        }
        else if (timeframe.IsSecond)
        {
            resolutionKey = LocalizedText.Gn();
        }
        else if (timeframe.IsTick)
        {
            resolutionKey = LocalizedText.Gm();
        }
        else
        {
            resolutionKey = LocalizedText.GO();
        }

        // An explicit symbol key is trimmed and lowercased. Without one, the lowercased ticker and
        // the asset class are used.
        var symbolPart = !string.IsNullOrWhiteSpace(symbolKey)
            ? symbolKey.Trim().ToLowerInvariant()
            : $"{symbol.Ticker.ToLowerInvariant()}{LocalizedText.Dx()}{symbol.AssetClass}";

        // For this provider, tick and second requests key on raw tick counts, so windows that
        // differ by sub-format amounts stay distinct.
        if (venueOptions.ProviderId == LocalizedText.Ff() && (timeframe.IsTick || timeframe.IsSecond))
        {
            return $"{BuildConnectionKey(venueOptions)}{LocalizedText.Dx()}{symbolPart}{LocalizedText.Dx()}{resolutionKey}{LocalizedText.Dx()}{startUtc.Ticks}{LocalizedText.Dx()}{endUtc.Ticks}";
        }

        // All other requests key on formatted timestamps, so windows that format the same share a
        // cache entry.
        return $"{BuildConnectionKey(venueOptions)}{LocalizedText.Dx()}{symbolPart}{LocalizedText.Dx()}{resolutionKey}{LocalizedText.Dx()}{startUtc.ToString(LocalizedText.dpm())}{LocalizedText.Dx()}{endUtc.ToString(LocalizedText.dpm())}";
    }

    /// <summary>
    /// Reads the first and last available timestamps of stored history for the symbol and resolution.
    /// Second bars fall back to tick coverage when their own bounds are incomplete.
    /// </summary>
    private (DateTime?, DateTime?) GetCoverageBounds(Symbol symbol, Timeframe timeframe, string providerId)
    {
        if (timeframe == Timeframe.Daily)
        {
            // Daily bounds come from a text-based date range rather than the window-bound lookup.
            return ReadDateRangeFromText(symbol.Ticker, providerId);
        }

        if (timeframe.IsSecond)
        {
            var bounds = ResolveWindowBounds(symbol.Ticker, providerId, LocalizedText.Gn());
            // Second bounds are used only when both ends are known. Otherwise tick bounds stand in
            // for them.
            if (bounds.Item1.HasValue && bounds.Item2.HasValue)
            {
                return bounds;
            }

            return ResolveWindowBounds(symbol.Ticker, providerId, LocalizedText.Gm());
        }

        if (timeframe.IsTick)
        {
            return ResolveWindowBounds(symbol.Ticker, providerId, LocalizedText.Gm());
        }

        // Every remaining resolution uses the default-family key, the same one BuildCacheKey uses
        // in its final branch.
        return ResolveWindowBounds(symbol.Ticker, providerId, LocalizedText.GO());
    }
}
