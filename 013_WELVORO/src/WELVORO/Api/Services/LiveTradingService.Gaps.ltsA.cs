using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
{
    // The members that piece .19's field initializers and constructor call and that no piece
    // holds, written from those calls.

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

    // The members that piece .20 calls and that no piece holds, written from those calls.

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
        => TryGetDecimalParameter(parameters, out var distance, new[] { StopLossDistanceField, TakeProfitDistanceField, "distance" }) && distance > 0m
            ? distance
            : fallback;

    /// <summary>The session engine's accounting mode for the session's symbol.</summary>
    private static PositionAccountingMode GetAccountingMode(LiveSessionEntry session)
        => session.Engine!.Orders.GetAccountingMode(GetEngineSymbol(session));

    // The members that pieces .AccountFigures and .3 call and that no piece holds, written from
    // those calls.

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
        /// <summary>The engine's execution accounts when last read (piece .3).</summary>
        public IReadOnlyList<WELVORO.Engine.Execution.OrderManager.ExecutionAccountSnapshot>? LastAccountSnapshots { get; set; }
    }

    /// <summary>One session's execution accounts: its engine's snapshots turned into account rows (piece .3).</summary>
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
}
