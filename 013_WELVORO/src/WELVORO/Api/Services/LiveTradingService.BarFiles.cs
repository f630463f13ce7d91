/*
 * Decides whether a live session can load broker history and where its cached bar file lives, maps
 * timeframes onto cTrader trendbar periods, and combines bar and bid series. IsHistoryAvailable
 * checks symbol, connection, symbol id and resolution, and adds venue and account matching when
 * cTrader is involved or the request demands it. It finishes with TryResolvePeriod, whose every
 * path returns true. ConsolidateBars rolls finer bars into a target timeframe, MergeBars overlays
 * fetched bars on local ones by timestamp, and AlignBids inserts the latest bid at each close
 * time.
 */
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using Backtesting;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns false as soon as any requirement fails, so the cheap session checks run before venue
    /// options are resolved.
    /// </summary>
    private bool IsHistoryAvailable(LiveSessionEntry session)
    {
        if (IsBlank(session.HistoricalSymbol))
            return false;

        if (session.MarketDataClient == null || !session.MarketDataClient.IsConnected)
            return false;

        if (session.SymbolId <= 0)
            return false;

        if (session.Resolution < Timeframe.Minute)
            return false;

        var executionOptions = GetVenueOptions(session);
        var marketDataOptions = GetInstanceRuntimeVenueOptions(session);
        // Matching venues are enforced only when either side is cTrader or the request itself
        // requires a matching data venue.
        if (executionOptions.ProviderId == TradingVenueIds.CTrader
            || marketDataOptions.ProviderId == TradingVenueIds.CTrader
            || RequiresMatchingDataVenue(session.Request))
        {
            if (!AreVenuesCompatible(executionOptions, marketDataOptions))
                return false;

            // The historical and execution account settings must resolve to the same value, so
            // history comes from the same account that trades.
            if (ResolveRequestSetting(session.Request, Localization.Messages.HistoricalAccountSetting())
                != ResolveRequestSetting(session.Request, Localization.Messages.ExecutionAccountSetting()))
                return false;
        }

        // Every path of TryResolvePeriod returns true, so once the checks above pass this returns
        // true.
        return TryResolvePeriod(session.Resolution, out _, out _, false);
    }

    /// <summary>
    /// Maps a timeframe to the largest cTrader trendbar period that divides it evenly,
    /// falling back to one-minute bars.
    /// </summary>
    private static bool TryResolvePeriod(Timeframe timeframe, out ProtoOATrendbarPeriod period, out Timeframe effectiveTimeframe, bool skipUncommonPeriods = false)
    {
        if (timeframe == Timeframe.Daily)
        {
            period = ProtoOATrendbarPeriod.D1;
            effectiveTimeframe = Timeframe.Daily;
            return true;
        }

        // A timeframe with no positive length is treated as one-minute bars.
        var targetMinutes = timeframe.ToTimeSpan().TotalMinutes;
        if (targetMinutes <= 0)
        {
            period = ProtoOATrendbarPeriod.M1;
            effectiveTimeframe = Timeframe.Minute;
            return true;
        }

        // Ordered from largest to smallest, so the first period that divides the target evenly is
        // the largest one; for 90 minutes, H12, H4 and H1 fail (90 % 60 = 30) and M30 is chosen.
        var approximations = new[]
        {
            (period: ProtoOATrendbarPeriod.H12, minutes: 720),
            (period: ProtoOATrendbarPeriod.H4, minutes: 240),
            (period: ProtoOATrendbarPeriod.H1, minutes: 60),
            (period: ProtoOATrendbarPeriod.M30, minutes: 30),
            (period: ProtoOATrendbarPeriod.M15, minutes: 15),
            (period: ProtoOATrendbarPeriod.M10, minutes: 10),
            (period: ProtoOATrendbarPeriod.M5, minutes: 5),
            (period: ProtoOATrendbarPeriod.M1, minutes: 1)
        };

        for (int i = 0; i < approximations.Length; i++)
        {
            var approximation = approximations[i];
            var supported = targetMinutes >= approximation.minutes
                && targetMinutes % approximation.minutes == 0;

            if (!supported)
                continue;

            // With skipUncommonPeriods, H12 and M10 are passed over, so 20 minutes resolves to M5
            // instead of M10.
            if (skipUncommonPeriods
                && (approximation.period == ProtoOATrendbarPeriod.H12 || approximation.period == ProtoOATrendbarPeriod.M10))
                continue;

            period = approximation.period;
            // Periods of an hour or more are expressed in hours, e.g. 240 minutes becomes
            // Hours(4).
            effectiveTimeframe = approximation.minutes >= 60
                ? Timeframe.Hours(approximation.minutes / 60)
                : Timeframe.Minutes(approximation.minutes);
            return true;
        }

        // Reached when no entry divides evenly, such as a fractional length like 1.5 minutes.
        period = ProtoOATrendbarPeriod.M1;
        effectiveTimeframe = Timeframe.Minute;
        return true;
    }

    private static List<Bar> ConsolidateBars(
        IReadOnlyCollection<Bar> sourceBars,
        Timeframe targetTimeframe,
        DateTime completedBarCutoffUtc,
        BarPeriodAlignment periodAlignment,
        bool includeWorkingBar = false)
    {
        // Empty input yields an empty list without building a consolidator.
        if (sourceBars.Count == 0)
            return [];

        var consolidated = new List<Bar>();
        var consolidator = new BarConsolidator(targetTimeframe, periodAlignment);
        // Finished bars are collected through the event as Update and FlushIfCompleted emit them.
        consolidator.BarConsolidated += consolidated.Add;

        foreach (var bar in sourceBars)
            consolidator.Update(bar);

        // Emits the bar in progress if it has completed by the cutoff, so a finished final period
        // is not lost.
        consolidator.FlushIfCompleted(completedBarCutoffUtc);

        // The still-open bar is added only on request and only if it starts before the cutoff.
        if (includeWorkingBar)
        {
            var workingBar = consolidator.WorkingBar;
            if (workingBar != null && workingBar.Timestamp < completedBarCutoffUtc)
                consolidated.Add(workingBar);
        }

        return consolidated.OrderBy(bar => bar.Timestamp).ToList();
    }

    /// <summary>
    /// Returns null for minute-or-finer or daily resolutions, non-default chart types, sessions
    /// with supplemental history venues, non-Open API providers and a blank scope key; otherwise
    /// the path combines the data folder, historical symbol and scope key.
    /// </summary>
    private string? ResolveBarFilePath(LiveSessionEntry session, ChartContext chartContext)
    {
        if (session.Resolution <= Timeframe.Minute)
            return null;

        if (session.Resolution == Timeframe.Daily)
            return null;

        var chartSettings = chartContext.ChartSettings;
        if (chartSettings.ChartType != default)
            return null;

        if (session.SupplementalHistoricalDataVenueOptions != null)
            return null;

        var barDataOptions = GetInstanceRuntimeVenueOptions(session).Normalize();
        if (!CTraderVenueSupport.IsOpenApiProvider(barDataOptions.ProviderId))
            return null;

        var accountType = BuildScopeKey(barDataOptions);
        if (string.IsNullOrWhiteSpace(accountType))
            return null;

        return BinaryBarReader.GetBinaryPath(TradingConfiguration.DataFolder, session.HistoricalSymbol, accountType);
    }

    internal static List<Bar> MergeBars(
        IReadOnlyList<Bar> localBars,
        IReadOnlyList<Bar> broadenedBars,
        DateTime startUtc,
        DateTime endUtc)
    {
        // The range is inclusive at both ends and applies only to local bars; fetched bars are
        // kept whatever their timestamps.
        var filteredLocalBars = localBars
            .Where(bar => bar.Timestamp >= startUtc && bar.Timestamp <= endUtc)
            .ToList();

        // With no local bars in range, the fetched list is returned directly, as the same instance
        // when it already is a List.
        if (filteredLocalBars.Count == 0)
            return broadenedBars as List<Bar> ?? broadenedBars.ToList();

        // ToDictionary throws if two local bars in range share a timestamp.
        var merged = filteredLocalBars.ToDictionary(bar => bar.Timestamp);
        // A fetched bar replaces a local bar with the same timestamp, so fetched data wins on
        // overlap.
        foreach (var broadenedBar in broadenedBars)
            merged[broadenedBar.Timestamp] = broadenedBar;

        return merged.Values
            .OrderBy(bar => bar.Timestamp)
            .ToList();
    }

    internal static List<(DateTime Timestamp, decimal Vwap)> AlignBids(
        IReadOnlyList<(DateTime Timestamp, decimal Vwap)> orderedBids,
        IReadOnlyList<DateTime> closeTimes,
        decimal? initialBid)
    {
        // Both inputs must be sorted by time, since one index walks the bids once across all close
        // times.
        var merged = new List<(DateTime Timestamp, decimal Vwap)>(orderedBids.Count + closeTimes.Count);
        decimal? currentBid = initialBid;
        int index = 0;

        foreach (var closeTime in closeTimes)
        {
            // Bids at or before a close time go first; with bids at 10:00 (1.1) and 10:03 (1.2)
            // and a close at 10:05, the output is those two bids then (10:05, 1.2).
            while (index < orderedBids.Count && orderedBids[index].Timestamp <= closeTime)
            {
                currentBid = orderedBids[index].Vwap;
                merged.Add(orderedBids[index++]);
            }

            // Close times before the first bid are skipped when no initial bid is given.
            if (currentBid.HasValue)
                merged.Add((closeTime, currentBid.Value));
        }

        // Bids after the last close time are appended unchanged.
        while (index < orderedBids.Count)
            merged.Add(orderedBids[index++]);

        return merged;
    }

    /// <summary>
    /// The normalized provider id is compared; Alpaca, Darwinex, Interactive Brokers and Binance
    /// are rejected, and any other id, including an unrecognised one, is accepted.
    /// </summary>
    private bool IsSupportedVenue(LiveSessionEntry session)
    {
        var providerId = TradingVenueIds.Normalize(GetVenueOptions(session).ProviderId);

        if (providerId == TradingVenueIds.Alpaca)
            return false;

        if (providerId == TradingVenueIds.Darwinex)
            return false;

        if (providerId == TradingVenueIds.InteractiveBrokers)
            return false;

        if (providerId == TradingVenueIds.Binance)
            return false;

        return true;
    }
}
