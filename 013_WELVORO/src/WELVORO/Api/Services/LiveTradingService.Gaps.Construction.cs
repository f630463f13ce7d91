using Backtesting;
using WELVORO.Algorithms;
using WELVORO.Core.MarketData;
using Analytics.Series;
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
{
    // The members that the service's field initializers and constructor call.

    /// <summary>Whether the API runs in a hosted container, as the .NET container images report.</summary>
    private static bool DetectHostedBuild()
        => string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase);

    private static TaskCompletionSource NewTaskCompletionSource()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The pause of the order and deal history queues: nothing is fetched once the service is
    /// disposed or while no session runs.
    /// </summary>
    private bool IsQueuePaused() => isDisposed || sessions.IsEmpty;

    /// <summary>The repair queue of the live bar archives, in the data folder's repair database.</summary>
    private MarketDataRepairService CreateMarketDataRepairService()
        => new(
            Path.Combine(Path.GetFullPath(TradingConfiguration.DataFolder ?? AppContext.BaseDirectory), "live-market-data-repair.db"),
            ex => Logger.LogWarning(ex, "Live market data repair failed."));

    /// <summary>A realtime client that connects is sent the sessions' feed health at once.</summary>
    private void OnWebSocketClientEvent(Guid clientId, bool connected)
    {
        if (connected)
            PublishFeedHealth();
    }

    /// <summary>
    /// Restores what the service keeps between runs. A session restores its own state when it
    /// starts (its recovery checkpoint), so the service itself is ready once made.
    /// </summary>
    private void RestoreState() => readySignal.TrySetResult();

    /// <summary>The stores the fleet-risk and monitored-account checks read, in the data folder.</summary>
    private void InitializeMonitoring()
    {
        var dataFolder = Path.GetFullPath(TradingConfiguration.DataFolder ?? AppContext.BaseDirectory);
        FleetRiskStore = new FleetRiskStore(Path.Combine(dataFolder, "fleet-risk"));
        MonitoredBrokerAccountsStore = new MonitoredBrokerAccountsStore(TradingConfiguration);
    }

    /// <summary>
    /// Reloaded symbol properties change the sessions' contracts, so the cached schedules and
    /// market states are dropped and read again on next use.
    /// </summary>
    private void OnSymbolPropertiesReloaded(object? sender, EventArgs e)
    {
        executionStates.Clear();
        openStateCache.Clear();
    }

    /// <summary>Account figures of market-data-only providers are never built: they hold no account.</summary>
    private static bool IsAccountFiguresProviderExcluded(string? providerId) => IsMarketDataOnlyProvider(providerId);

    /// <summary>
    /// A session's feed health: failed once its market data faulted or it failed, stale while its
    /// live input is stale, else healthy.
    /// </summary>
    private static LiveFeedHealthWsMessage ComputeFeedHealthWsMessage(LiveSessionEntry session, DateTime now)
    {
        var fault = session.MarketDataFault;
        var state = fault is not null || session.Status == LiveSessionStatus.Failed
            ? "failed"
            : session.IsLiveInputStale ? "stale" : "healthy";
        return new LiveFeedHealthWsMessage
        {
            SessionId = session.Id,
            State = state,
            Details = fault?.Description ?? session.Error ?? session.LiveInputDetails,
            FaultAtUtc = fault?.OccurredAtUtc ?? session.LiveInputFaultAtUtc,
            LastSpotAtUtc = session.LastAcceptedSpotTimestampUtc,
            ObservedAtUtc = now,
        };
    }

    /// <summary>Only a local session that runs and is not stopping takes notification actions.</summary>
    private static bool AcceptsActions(LiveSessionEntry session)
        => session.Status == LiveSessionStatus.Running && !session.IsStopping && session.Engine is not null;

    /// <summary>
    /// The protection distance an action names (its distance parameter, a positive number), else
    /// the fallback.
    /// </summary>
    private static decimal ResolveProtectionDistance(IReadOnlyDictionary<string, object> parameters, decimal fallback)
        => TryGetDecimalParameter(parameters, out var distance, new[] { "distance", StopLossDistanceField, TakeProfitDistanceField }) && distance > 0m
            ? distance
            : fallback;

    /// <summary>The session engine's accounting mode for the session's symbol.</summary>
    private static PositionAccountingMode GetAccountingMode(LiveSessionEntry session)
        => session.Engine!.Orders.GetAccountingMode(GetEngineSymbol(session));

    // Account keys, valuation currencies, execution accounts and the session's venues.

    /// <summary>An account's figures key: the identity of its broker connection (its venue options' cache key).</summary>
    private static string BuildCloseAttemptKey(LiveVenueConnectionOptions options) => BuildCacheKey(options);

    /// <summary>A session trades a live (not demo) account.</summary>
    private static bool IsLiveVenueOperation(LiveSessionEntry session) => !IsDemoSession(session);

    /// <summary>A closed position of a reconcile is not an open position.</summary>
    private static bool ShouldSkipPosition(ProtoOAPosition position)
        => position.PositionStatus == ProtoOAPositionStatus.PositionStatusClosed;

    /// <summary>The session's quantity contract of one of its broker symbols.</summary>
    private static LiveBrokerQuantityContract GetQuantityContract(LiveSessionEntry session, long symbolId)
        => symbolId != session.BrokerSymbolId && session.SymbolQuantityContracts.TryGetValue(symbolId, out var contract)
            ? contract
            : GetQuantityContract(session);

    /// <summary>The currency a symbol's profit is counted in: its quote currency in the session venue's catalog.</summary>
    private string? ResolveValuationCurrency(LiveSessionEntry session, string? symbol)
        => ResolveQuoteCurrency(symbol, ResolveVenueId(session));

    /// <summary>The currency a symbol's profit is counted in: its quote currency in the account venue's catalog.</summary>
    private string? ResolveProfileValuationCurrency(PositionKey account, string? profileId, string? symbol)
        => ResolveQuoteCurrency(symbol, TradingVenueIds.Normalize(account.ProviderId));

    private string? ResolveQuoteCurrency(string? symbol, string market)
        => !string.IsNullOrWhiteSpace(symbol)
            && SymbolPropertiesDatabase is not null
            && SymbolPropertiesDatabase.TryGetExactSymbolProperties(symbol, market, out var properties)
            && !string.IsNullOrWhiteSpace(properties.QuoteCurrency)
                ? properties.QuoteCurrency.Trim().ToUpperInvariant()
                : null;

    /// <summary>The account the venue options name; null when they name none.</summary>
    private static string? ResolveConfiguredAccountId(LiveVenueConnectionOptions options)
    {
        var accountId = options.GetAccountIdentifier();
        return string.IsNullOrWhiteSpace(accountId) ? null : accountId.Trim();
    }

    /// <summary>
    /// The execution accounts a session start asks for; without any, the one account of its
    /// ledger venue.
    /// </summary>
    private static IReadOnlyList<LiveExecutionAccountRequest> ResolveExecutionAccountRequests(
        LiveSessionStartRequest request,
        (LiveVenueConnectionOptions Ledger, LiveVenueConnectionOptions MarketData) venue)
        => request.ExecutionAccounts is { Count: > 0 } accounts
            ? accounts
            : [new LiveExecutionAccountRequest { Id = PrimaryBrokerKey, BrokerVenueOptions = venue.Ledger }];

    private static (LiveVenueConnectionOptions Ledger, LiveVenueConnectionOptions MarketData) ResolveSessionVenue(LiveSessionEntry session)
        => ResolveSessionVenue(session.Request);

    private sealed partial class LiveSessionEntry
    {
        /// <summary>The engine's execution accounts when last read.</summary>
        public IReadOnlyList<WELVORO.Engine.Execution.OrderManager.ExecutionAccountSnapshot>? LastAccountSnapshots { get; set; }
    }

    /// <summary>One session's execution accounts: its engine's snapshots turned into account rows.</summary>
    private sealed class ExecutionAccountContext
    {
        public LiveSessionEntry Session = null!;
        public IReadOnlyList<WELVORO.Engine.Execution.OrderManager.ExecutionAccountSnapshot>? Snapshots;
        public ConcurrentDictionary<string, LiveSessionEntry>? ApprovedAccounts;

        /// <summary>A position is valued at the session's last price.</summary>
        public decimal ResolvePositionValue(Symbol symbol, bool isLong) => Session.ChartSession.LastPrice ?? 0m;

        public LiveExecutionAccountDto ToExecutionAccount(LiveExecutionAccountRequest request)
        {
            var snapshot = Snapshots?.FirstOrDefault(account => string.Equals(account.Id, request.Id, StringComparison.Ordinal));
            var options = request.BrokerVenueOptions ?? GetVenueOptions(Session);
            var brokerId = snapshot?.BrokerId ?? TradingVenueIds.Normalize(options.ProviderId);
            var brokerAccountId = snapshot?.BrokerAccountId ?? options.GetAccountIdentifier() ?? string.Empty;
            var owner = ApprovedAccounts is not null && ApprovedAccounts.TryGetValue(request.Id, out var approved) ? approved : Session;
            return new LiveExecutionAccountDto(
                LiveAccountKey.Build(brokerId, options.IsDemo, brokerAccountId),
                !options.IsDemo,
                request.Id,
                brokerId,
                brokerAccountId,
                request.Label ?? request.Id,
                options.IsDemo,
                snapshot?.AccountCurrency,
                snapshot?.AccountingMode.ToString() ?? string.Empty,
                snapshot?.Cash,
                snapshot?.UsedMargin,
                snapshot?.Equity,
                snapshot is { } account ? account.Equity - account.UsedMargin : null,
                owner.BrokerClient is null ? null : owner.BrokerClient.IsConnected ? "Connected" : "Disconnected",
                owner.BrokerSyncStatus);
        }
    }

    /// <summary>The session and the protection levels LoadProtectiveOrders fills in.</summary>
    private struct EngineContext
    {
        public LiveSessionEntry Session;
        public decimal? StopLoss;
        public decimal? TakeProfit;
    }

    // The engine lock's wait, the extended-hours quiet window and the bars built from trade prints.
    private static readonly TimeSpan EngineLockMaxWait;
    private static readonly TimeSpan ExtendedQuietWindow;

    /// <summary>A trade print with a positive price, size and size scale.</summary>
    private static bool IsUsableTradePrint(TradePrint print) => print.Price > 0m && print.Size > 0 && print.SizeScale > 0;

    /// <summary>A minute bar opened by one print.</summary>
    private static PendingBarState OpenBar(Symbol symbol, DateTime bucket, TradePrint print)
        => new(symbol, bucket, print.Price, print.Price, print.Price, print.Price, PrintVolume(print), Timeframe.Minute, 1, false);

    /// <summary>The bar with one more print: its high, low, close, volume and tick count move.</summary>
    private static PendingBarState ExtendBar(PendingBarState bar, TradePrint print)
        => bar with
        {
            High = Math.Max(bar.High, print.Price),
            Low = Math.Min(bar.Low, print.Price),
            Close = print.Price,
            Volume = bar.Volume + PrintVolume(print),
            TickCount = bar.TickCount + 1,
        };

    private static long PrintVolume(TradePrint print) => (long)decimal.Truncate(print.QuantitySize);

    // The session display's compiler closures and cached lambdas, and the short-named helpers.

    /// <summary>The session runs a local engine (the paused-state buttons are added only then).</summary>
    private static bool RunsLocalEngine(LiveSessionEntry session)
        => !session.IsRemote && session.Status == LiveSessionStatus.Running && session.Engine is not null;

    /// <summary>The session holds positions, so the actions on them are offered.</summary>
    private static bool HasPositions(LiveSessionEntry session) => !session.BrokerPositionRows.IsEmpty;

    /// <summary>The session-UI button: none is offered.</summary>
    private static LiveSessionActionButtonDto? GetSessionUiAction(LiveSessionEntry session) => null;

    /// <summary>The data-series download button: none is offered.</summary>
    private static LiveSessionActionButtonDto? GetDataSeriesDownloadAction(LiveSessionEntry session) => null;

    /// <summary>The session's projected (broker-backed) positions stand for its positions.</summary>
    private bool UsesProjectedPositions(LiveSessionEntry session) => UsesSharedBrokerState(session);

    private ChartContext CreateChartContext(LiveSessionEntry session, bool includeWarmup, bool forceReload, BarSeriesKey seriesKey)
        => new(PriceChartSettings.Candlestick);

    /// <summary>The orders counted as open: every working order listed.</summary>
    private static int CountOpenOrders(IEnumerable<LiveOrderDto> orders) => orders.Count();

    private LiveSessionStatusResponse BuildStatusResponse(LiveSessionEntry session, List<LivePositionDto> positions, int openPositions, int openOrders)
        => ToStatusResponse(session);

    private static List<LivePositionDto> ApplyBrokerObservation(List<LivePositionDto> positions, LiveBrokerSnapshotObservationDto? observation) => positions;

    private static List<LiveOrderDto> ProjectOrders(LiveSessionEntry session, List<LiveOrderDto> orders) => orders;

    /// <summary>The account rows as the session projects them: its own positions and connector orders.</summary>
    private (List<LivePositionDto> positions, List<LiveOrderDto> connectorOrders) ProjectAccountRows(LiveSessionEntry session, List<LivePositionDto> positions, List<LiveOrderDto> orders)
        => (positions, orders);

    /// <summary>A closed position of a reconcile is not applied.</summary>
    private static bool SkipsReconciledPosition(ProtoOAPosition position) => ShouldSkipPosition(position);

    /// <summary>A broker position as the session shows it, with its protection levels.</summary>
    private LivePositionDto? ToLivePosition(
        LiveSessionEntry session,
        ProtoOAPosition position,
        string correlationId,
        out ProtectionLevels protection,
        bool fromReconcile,
        decimal? markPrice,
        DateTime? observedAtUtc)
    {
        protection = new ProtectionLevels(position.HasStopLoss ? (decimal)position.StopLoss : null, position.HasTakeProfit ? (decimal)position.TakeProfit : null);
        var trade = position.TradeData;
        if (trade is null || trade.Volume <= 0)
            return null;
        var scale = position.HasMoneyDigits ? (decimal)Math.Pow(10, position.MoneyDigits) : 100m;
        return new LivePositionDto
        {
            PositionId = position.PositionId,
            SymbolId = trade.SymbolId,
            Symbol = ResolveSymbolForHotPath(session, trade.SymbolId) ?? string.Empty,
            Side = trade.TradeSide == ProtoOATradeSide.Sell ? "SELL" : "BUY",
            VolumeUnits = trade.Volume,
            QuantityLots = GetQuantityContract(session, trade.SymbolId).ConvertTransportToLots(trade.Volume),
            EntryPrice = (decimal)position.Price,
            CurrentPrice = markPrice,
            PriceObservedAtUtc = observedAtUtc,
            StopLoss = protection.StopLoss,
            TakeProfit = protection.TakeProfit,
            Swap = position.Swap / scale,
            Commission = position.Commission / scale,
            UsedMargin = position.UsedMargin / scale,
            Label = trade.Label,
            Comment = trade.Comment,
        };
    }

    /// <summary>The session keeps its own positions (it does not mirror the broker's).</summary>
    private bool KeepsOwnPositions(LiveSessionEntry session) => !UsesProjectedPositions(session) && session.Engine is not null;

    /// <summary>The engine's open positions of the session as rows, symbol then id.</summary>
    private List<LivePositionDto> GetEnginePositions(LiveSessionEntry session)
        => session.BrokerPositionRows.Values.Where(position => position.VolumeUnits > 0)
            .OrderBy(position => position.Symbol, StringComparer.Ordinal)
            .ThenBy(position => position.PositionId)
            .ToList();

    /// <summary>Only a broker's own orders are tracked against the session's order maps.</summary>
    private static bool IsBrokerSource(string? source) => string.IsNullOrWhiteSpace(source) || string.Equals(source, "broker", StringComparison.OrdinalIgnoreCase);

    /// <summary>A running local session checks its tracked orders.</summary>
    private static bool ChecksTrackedOrders(LiveSessionEntry session) => !session.IsRemote && session.Status == LiveSessionStatus.Running;

    private sealed class ButtonListFilter
    {
        public LiveSessionEntry Session = null!;

        /// <summary>An action the broker action map lists needs the session's broker client.</summary>
        internal bool IsAvailable(LiveSessionActionButtonDto button)
            => BrokerActionMap?.ContainsKey(button.ActionId ?? string.Empty) != true || Session.BrokerClient is not null;
    }

    private sealed class ManualActionEntry
    {
        public LiveManualActionDefinition Action = null!;

        internal bool MatchesAction(LiveSessionActionButtonDto button) => string.Equals(button.ActionId, Action.ActionId, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class ActionButtonEntry
    {
        public LiveSessionActionButtonDto Button = null!;

        internal bool MatchesButton(LiveSessionActionButtonDto button) => string.Equals(button.ActionId, Button.ActionId, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class SnapshotContext
    {
        public LiveSessionEntry Session = null!;

        internal BarDto ToChartBar(BarDto bar) => bar;
    }

    private sealed class PositionFilter
    {
        public LiveTradingService Service = null!;
        public LiveSessionEntry Session = null!;

        /// <summary>An open row of the session's symbol.</summary>
        internal bool IsOpenSessionPosition(LivePositionDto position)
            => position.VolumeUnits > 0 && (position.SymbolId == Session.BrokerSymbolId || Session.SymbolQuantityContracts.ContainsKey(position.SymbolId));
    }

    private sealed class BrokerOrderLookup
    {
        public long OrderId;

        internal bool MatchesOrderId(TrackedOrder order) => order.BrokerOrderId == OrderId || order.CTraderOrderId == OrderId;
    }

    private sealed partial class DelegateCache
    {
        internal static readonly DelegateCache CachedPredicates = new();
        internal static Func<LiveManualActionDefinition, LiveSessionActionButtonDto>? SessionActionButtonPassthrough;
        internal static Func<LiveSessionEntry, IEnumerable<LiveLocalOrderDto>>? SessionLocalOrders;
        internal static Func<LiveSessionEntry, IEnumerable<LiveTradeDto>>? SessionTrades;
        internal static Func<LiveLocalOrderDto, DateTime>? LocalOrderTime;
        internal static Func<LiveTradeDto, DateTime>? TradeTime;
        internal static Func<LiveTradeDto, string>? TradeId;
        internal static Func<LivePositionDto, string>? RemotePositionSymbol, ProjectedPositionSymbol, SessionPositionSymbol;
        internal static Func<LivePositionDto, long>? RemotePositionId, ProjectedPositionId, SessionPositionId;

        internal LiveSessionActionButtonDto ToActionButton(LiveManualActionDefinition action)
            => new() { ActionId = action.ActionId, Label = action.Label, Description = action.Description };
        internal IEnumerable<LiveLocalOrderDto> GetLocalOrders(LiveSessionEntry session) => session.LocalOrders.Values;
        internal IEnumerable<LiveTradeDto> GetTrades(LiveSessionEntry session) => session.Trades.Values;
        internal DateTime GetLocalOrderTime(LiveLocalOrderDto order) => order.CreatedAt;
        internal DateTime GetTradeEntryTime(LiveTradeDto trade) => trade.EntryTime;
        internal string GetTradeId(LiveTradeDto trade) => trade.Id;
        internal string GetRemotePositionSymbol(LivePositionDto position) => position.Symbol;
        internal long GetRemotePositionId(LivePositionDto position) => position.PositionId;
        internal string GetProjectedPositionSymbol(LivePositionDto position) => position.Symbol;
        internal long GetProjectedPositionId(LivePositionDto position) => position.PositionId;
        internal string GetSessionPositionSymbol(LivePositionDto position) => position.Symbol;
        internal long GetSessionPositionId(LivePositionDto position) => position.PositionId;
    }
}

/// <summary>The projected position map of a live session.</summary>
internal static class LivePositionMapExtensions
{
    /// <summary>Empties the map.</summary>
    public static void ClearPositions(this ConcurrentDictionary<long, WELVORO.Api.Models.LivePositionDto> map) => map.Clear();

    /// <summary>Replaces the map's rows with the given ones, keyed by position id.</summary>
    public static void ReplacePositions(this ConcurrentDictionary<long, WELVORO.Api.Models.LivePositionDto> map, IReadOnlyDictionary<long, WELVORO.Api.Models.LivePositionDto> positions, DateTime? observedAtUtc)
    {
        foreach (var id in map.Keys.Where(id => !positions.ContainsKey(id)).ToList())
            map.TryRemove(id, out _);
        foreach (var (id, position) in positions)
            map[id] = position;
    }
}
