using System.Collections.Concurrent;
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The screener's spot fan-out, closed-trade restore and order-id resolution, a session's warm-up
/// history and delayed-data window, the feed's recovery, and a session's cached position ids and
/// history coverage.
/// </summary>
public sealed partial class LiveTradingService
{
    // The screener's spot fan-out, closed-trade restore and order-id resolution.

    /// <summary>The spot handler that a broker connection's screener fan-out forwards to, with the connection's key.</summary>
    private sealed class SpotSubscription
    {
        public LiveTradingService Service = null!;
        public PositionKey Key = null!;

        public void OnSpotEvent(object? sender, ProtoOASpotEvent spot)
            => Service.SpotEventHandler?.Invoke(Key.Key, spot);
    }

    /// <summary>What an order's label resolves to: the session, the trade id the label carries and the order's side.</summary>
    private sealed class OrderResolution
    {
        public LiveSessionEntry Session = null!;
        public long? LabelTradeId;
        public OrderDirection Direction;

        /// <summary>The engine's pending order of the label's id on the same side.</summary>
        public bool MatchesPendingOrder(Order order)
            => order.Id == LabelTradeId && order.Direction == Direction;
    }

    private sealed partial class PositionKey
    {
        public bool ScreenerSpotFanoutAttached { get; set; }
        public EventHandler<ProtoOASpotEvent>? ScreenerSpotFanoutHandler { get; set; }
    }

    private sealed partial class LiveSessionEntry
    {
        /// <summary>Broker orders that the session has seen and tied to an order of its own.</summary>
        public ConcurrentDictionary<long, long> KnownBrokerOrders { get; } = new();
    }

    /// <summary>A positive id that the same seed always gives (the first eight bytes of its SHA-256, sign bit cleared).</summary>
    private static long ComputeStableTradeId(string seed)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(seed));
        var id = BitConverter.ToInt64(hash, 0) & long.MaxValue;
        return id == 0 ? 1 : id;
    }

    /// <summary>A copy of the trade under another id.</summary>
    private static LiveTradeDto CloneTradeWithId(LiveTradeDto trade, long tradeId)
        => new()
        {
            Id = tradeId.ToString(CultureInfo.InvariantCulture),
            Symbol = trade.Symbol,
            InstrumentId = trade.InstrumentId,
            ExecutionAccountId = trade.ExecutionAccountId,
            Direction = trade.Direction,
            Quantity = trade.Quantity,
            EntryPrice = trade.EntryPrice,
            EntryTime = trade.EntryTime,
            ExitPrice = trade.ExitPrice,
            ExitTime = trade.ExitTime,
            IsOpen = trade.IsOpen,
            ResultPending = trade.ResultPending,
            ResultUnavailable = trade.ResultUnavailable,
        };

    /// <summary>Whether the broker order's trade data is for the session's traded symbol.</summary>
    private static bool IsTradeDataForSession(LiveSessionEntry session, ProtoOATradeData? tradeData)
        => tradeData is not null && tradeData.SymbolId == session.BrokerSymbolId;

    // The history a session's warm-up needs, and its delayed-data window.

    /// <summary>The first and last stored bars of the session's history symbol and resolution at its historical venue.</summary>
    private (DateTime?, DateTime?) GetExistingHistoryRange(LiveSessionEntry session)
        => GetCoverageBounds(
            session.HistoricalSymbol,
            session.Resolution,
            TradingVenueIds.TryNormalize(GetHistoricalVenueOptions(session).ProviderId, out var providerId)
                ? providerId
                : GetHistoricalVenueOptions(session).ProviderId);

    /// <summary>Bar resolutions (not ticks or seconds) must reach the last completed bar.</summary>
    private static bool RequiresCompletedBarFrontier(Timeframe resolution)
        => !resolution.IsTick && !resolution.IsSecond;

    /// <summary>The open of the last bar of the session's resolution that completed by the time given.</summary>
    private static DateTime GetPreviousCompletedDataTimeUtc(LiveSessionEntry session, DateTime endUtc)
    {
        var currentBarStart = AlignToBarStart(session.Resolution, ToUtc(endUtc));
        return session.Resolution.Unit is Timeframe.TimeframeUnit.Month
            ? currentBarStart.AddMonths(-1)
            : currentBarStart - session.Resolution.ToTimeSpan();
    }

    /// <summary>The venue the session's live bars come from.</summary>
    private static LiveVenueConnectionOptions BuildLiveVenueOptions(LiveSessionEntry session)
        => GetInstanceRuntimeVenueOptions(session);

    /// <summary>The venue whose history archive a live venue reads: the same connection, normalized.</summary>
    private static LiveVenueConnectionOptions ResolveArchiveVenueOptions(LiveVenueConnectionOptions venueOptions)
        => venueOptions.Normalize();

    /// <summary>A history archive reader for the venue, over the configured data folder.</summary>
    private WELVORO.InteractiveBrokers.InteractiveBrokersDataService CreateDataService(LiveVenueConnectionOptions venue)
    {
        var api = TradingConfiguration.InteractiveBrokers ?? new WELVORO.Core.Configuration.InteractiveBrokersApiConfiguration();
        var configuration = new WELVORO.InteractiveBrokers.InteractiveBrokersConfiguration
        {
            ConnectionType = venue.ConnectionType ?? api.ConnectionType,
            TwsHost = venue.TwsHost ?? api.TwsHost,
            TwsPort = venue.TwsPort ?? api.TwsPort,
            TwsClientId = venue.TwsClientId ?? api.TwsClientId,
            TwsConnectTimeoutSeconds = venue.TwsConnectTimeoutSeconds ?? api.TwsConnectTimeoutSeconds,
            TwsApiAssemblyPath = api.TwsApiAssemblyPath,
            BaseUrl = venue.BaseUrl ?? api.ResolveBaseUrl(venue.IsDemo),
            AccountCode = venue.AccountCode ?? api.AccountCode,
            IsDemo = venue.IsDemo,
            AccessToken = venue.AccessToken ?? api.AccessToken,
            SessionCookie = venue.SessionCookie ?? api.SessionCookie,
            CsrfToken = venue.CsrfToken ?? api.CsrfToken,
            AllowInsecureTls = venue.AllowInsecureTls,
        };
        return new WELVORO.InteractiveBrokers.InteractiveBrokersDataService(configuration, TradingConfiguration.DataFolder);
    }

    /// <summary>The venue the session's history comes from.</summary>
    private static LiveVenueConnectionOptions? ResolveHistoricalDataVenueOptions(LiveSessionEntry session)
        => GetHistoricalVenueOptions(session);

    /// <summary>Only the venue whose data arrives with the configured delay (Massive) has a delayed window to fill.</summary>
    private static bool SupportsDelayedHistoryWindow(string? providerId)
        => string.Equals(providerId, TradingVenueIds.Massive, StringComparison.OrdinalIgnoreCase);

    /// <summary>When the session's realtime stream began: its start, in UTC.</summary>
    private static DateTime ResolveRealtimeStartUtc(LiveSessionEntry session) => ToUtc(session.StartedAt);

    /// <summary>The window ends at the requested end, but never after the realtime stream took over, floored to the minute.</summary>
    private static DateTime ResolveHistoryWindowEndUtc(LiveSessionEntry session, DateTime endUtc, DateTime realtimeStartUtc)
    {
        var end = ToUtc(endUtc);
        return AlignToBarStart(end < realtimeStartUtc ? end : realtimeStartUtc);
    }

    /// <summary>
    /// A history failure's throttle entry: a repeat within the hour keeps the earlier time (so it
    /// is logged at debug level); one an hour or more later takes this call's time.
    /// </summary>
    private sealed class ThrottleMarker
    {
        private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

        public DateTime ObservedAtUtc;

        public DateTime Merge(string key, DateTime previousUtc)
            => ObservedAtUtc - previousUtc >= Interval ? ObservedAtUtc : previousUtc;
    }

    // The feed's recovery, which hands minute bars to ProcessMinuteBar.

    /// <summary>
    /// Restarts the feed's recovery: it waits for the feed's restart signal, then drains the spot
    /// buffer; a fault found there aborts the session's market data.
    /// </summary>
    private async Task RecoverPriceFeedAsync(LiveSessionEntry session, CancellationToken cancellationToken)
    {
        lock (session.MarketDataRecoveryGate)
        {
            session.MarketDataRecoveryInProgress = true;
        }

        try
        {
            await session.MarketDataRecoveryRestartSignal.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            DrainRecoverySpotBuffer(session);
        }
        catch (MarketDataFaultException exception)
        {
            AbortMarketDataSession(session, exception.Fault);
        }
        finally
        {
            lock (session.MarketDataRecoveryGate)
            {
                session.MarketDataRecoveryInProgress = false;
            }
        }
    }

    /// <summary>
    /// A multi-instrument session's primary bar: the added instruments' bars of that minute or
    /// earlier that wait for it are handed to their instruments first, then the bar runs.
    /// </summary>
    private void ProcessMultiInstrumentBar(LiveSessionEntry session, Bar bar)
    {
        List<PendingBarItem> ready;
        lock (session.PendingCompletedMultiInstrumentMinuteBars)
        {
            ready = session.PendingCompletedMultiInstrumentMinuteBars
                .Where(item => !item.IsPrimary && item.Bar.Timestamp <= bar.Timestamp)
                .OrderBy(item => item.Bar.Timestamp)
                .ToList();
            session.PendingCompletedMultiInstrumentMinuteBars.RemoveAll(item => ready.Contains(item));
        }

        foreach (var item in ready)
        {
            var instrument = session.AdditionalInstruments.FirstOrDefault(candidate => candidate.SymbolId == item.SourceSymbolId || candidate.BrokerSymbolId == item.SourceSymbolId);
            if (instrument is null)
            {
                continue;
            }

            lock (instrument.BarLock)
            {
                instrument.PendingMinuteBar = item.Bar;
                instrument.LastProcessedMinuteBarTimestamp = item.Bar.Timestamp;
            }
        }

        ProcessMinuteBar(session, bar, true);
    }

    // A session's cached position ids and its history coverage, which read ScheduleStore and the
    // warm-up's coverage bounds.

    /// <summary>The key of the session's position cache for the symbol.</summary>
    private static string GetPositionCacheKey(LiveSessionEntry session, Symbol symbol) => symbol.ToString();

    /// <summary>A broker position id that the session still holds open.</summary>
    private bool HoldsOpenPosition(LiveSessionEntry session, long positionId)
        => positionId > 0 && session.openPositions.ContainsKey(positionId);

    /// <summary>The one broker position that the session's tracked orders of the symbol opened; null for none or several.</summary>
    private static long? FindTrackedPositionId(LiveSessionEntry session, string cacheKey)
    {
        var positionIds = session.TrackedOrders.Values
            .Where(order => string.Equals(order.Symbol, cacheKey, StringComparison.OrdinalIgnoreCase) && order.CTraderPositionId > 0)
            .Select(order => order.CTraderPositionId!.Value)
            .Distinct()
            .Take(2)
            .ToArray();
        return positionIds.Length == 1 ? positionIds[0] : null;
    }

    /// <summary>The engine's position mode for the session's symbol (netting without an engine).</summary>
    private static PositionAccountingMode GetPositionMode(LiveSessionEntry session)
    {
        var positions = session.Engine?.Positions;
        if (positions is null)
        {
            return PositionAccountingMode.Netting;
        }

        return positions is WELVORO.Engine.Portfolio.ExecutionAccountPositionManager executionPositions
            ? executionPositions.GetMode(GetLogicSymbol(session))
            : positions.Mode;
    }

    private static Symbol GetSessionLogicSymbol(LiveSessionEntry session) => GetLogicSymbol(session);

    /// <summary>The broker position that the engine hedge position's entry order opened.</summary>
    private static long? ResolvePositionId(LiveSessionEntry session, HedgePosition position)
        => session.TrackedOrders.TryGetValue(position.EntryOrderId, out var entryOrder) ? entryOrder.CTraderPositionId : null;

    /// <summary>The venue the session's history comes from.</summary>
    private static LiveVenueConnectionOptions GetHistoryVenue(LiveSessionEntry session) => GetHistoricalVenueOptions(session);

    /// <summary>Intraday bar resolutions: not ticks, seconds or days.</summary>
    private static bool IsIntradayResolution(Timeframe resolution)
        => !resolution.IsTick && !resolution.IsSecond && resolution != Timeframe.Daily;

    /// <summary>The start of the last minute completed by the time given.</summary>
    private static DateTime GetLastCompletedMinute(DateTime timeUtc) => MinuteStart(timeUtc).AddMinutes(-1);

    /// <summary>The requested end of intraday data: the open of the last bar completed by then.</summary>
    private static DateTime GetRequestedIntradayEnd(LiveSessionEntry session, DateTime toUtc) => GetPreviousCompletedDataTimeUtc(session, toUtc);

    /// <summary>The first and last stored bars of the session's history.</summary>
    private (DateTime?, DateTime?) GetStoredHistoryRange(LiveSessionEntry session) => GetExistingHistoryRange(session);

    /// <summary>The local data folder of a venue that keeps its history by account.</summary>
    private static string? GetAccountDataFolder(LiveVenueConnectionOptions options)
        => options.AccountId > 0 ? CTraderVenueSupport.ResolveHistoricalMarketFolder(options.AccountId) : null;

    /// <summary>The schedule key of the session's history venue: its local data folder, else its provider id.</summary>
    private static string? GetScheduleKey(LiveSessionEntry session)
    {
        var options = GetHistoryVenue(session).Normalize();
        return CTraderVenueSupport.UsesLocalHistoricalDataPaths(options.ProviderId) ? GetAccountDataFolder(options) : options.ProviderId;
    }

    /// <summary>
    /// The stored history that ends before the requested end still reaches it: the manual chart
    /// bridge covers the rest, or the session's schedule expects no bar between the two.
    /// </summary>
    private bool HistoryReachesEnd(LiveSessionEntry session, DateTime availableEndUtc, DateTime requestedEndUtc)
    {
        if (requestedEndUtc <= availableEndUtc
            || session.ManualChartHistoryBridgeThroughUtc is { } bridge && bridge >= requestedEndUtc)
        {
            return true;
        }

        var calendarKey = GetScheduleKey(session);
        return !string.IsNullOrWhiteSpace(calendarKey)
            && ScheduleStore?.TryGetSessionCalendar(calendarKey, session.HistoricalSymbol.Ticker) is WeeklyTradingScheduleChartSessionCalendar calendar
            && calendar.IsSessionBreak(new WELVORO.Data.Loading.BinaryBarReader.TimestampGap(
                availableEndUtc,
                requestedEndUtc.AddMinutes(1),
                WELVORO.Data.Loading.BinaryBarReader.TimestampGapKind.Trailing));
    }

    /// <summary>Whether the schedule expects a completed minute bar anywhere in the window.</summary>
    private bool ExpectsCompletedMinuteBar(string ticker, string calendarKey, DateTime windowStartUtc, DateTime windowEndUtc)
    {
        if (ScheduleStore?.TryGetSessionCalendar(calendarKey, ticker) is not WeeklyTradingScheduleChartSessionCalendar calendar)
        {
            return false;
        }

        for (var minute = MinuteStart(windowStartUtc); minute < windowEndUtc; minute = minute.AddMinutes(1))
        {
            if (calendar.ShouldHaveCompletedMinuteBar(minute))
            {
                return true;
            }
        }

        return false;
    }
}
