/*
 * Simulates a trading venue in memory. The constructor validates the account settings, seeds the
 * balance, restores persisted state and reserves an id block, so new order and deal ids continue
 * past earlier sessions. It then builds the quote source: a historical replay provider for one
 * configured mode, otherwise a synthetic price generator paired with an order-flow market.
 * ConnectAsync starts a background session loop once. Symbol lookups resolve names to contracts
 * and create numeric ids and per-symbol state lazily under the shared sync lock. Spot, execution
 * and order-error events are exposed through explicit accessors over private delegate fields.
 */
using System.Collections.Concurrent;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Core.MarketData;
using WELVORO.Engine.Native;
using App.Marketdata;
using App.Memory;
using Google.Protobuf;
using Localization;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using System.Diagnostics.CodeAnalysis;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue : IDisposable
{
    /// <summary>
    /// Per-symbol simulated state keyed by numeric id; entries are added only inside
    /// GetOrCreateSymbolId but read lock-free by the symbol name and details lookups.
    /// </summary>
    private readonly ConcurrentDictionary<long, SimulatedSymbol> symbolStates = new();
    /// <summary>
    /// Case-insensitive name-to-id map; callers pass trimmed upper-case names, and writes happen
    /// under syncRoot so the check-then-create in GetOrCreateSymbolId cannot hand out two ids for
    /// one name.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _symbolIdsByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<long, SymbolSubscription> symbolSubscriptions = new();
    private readonly object eventLock = new();
    private readonly Queue<ProtoOASpotEvent> pendingSpotEvents = new();
    private bool isDispatching;
    /// <summary>
    /// In the code shown, this lock guards symbol-id creation and advancing the order, deal and
    /// counter ids.
    /// </summary>
    private readonly object syncRoot = new();
    private readonly List<ProtoOAOrder> openOrders = [];
    private readonly List<ProtoOADeal> dealHistory = [];
    private readonly Dictionary<long, ProtoOAOrder> ordersById = new();
    private readonly Dictionary<long, ProtoOAPosition> positionsById = new();
    private readonly Dictionary<long, long> netPositionIdsBySymbol = new();
    private readonly HashSet<long> TrackedOrderIds = [];
    private readonly LiveVenueConnectionOptions connectionOptions;
    private readonly SyntheticPriceGenerator context;
    private readonly IQuoteProvider calendar;
    private readonly SimulationVenueStateStore? stateStore;
    private readonly ILogger<SimulatedTradingVenue>? logger;
    private readonly IReadOnlyDictionary<string, SimulationInstrumentContract> instrumentsByName;
    private readonly IReadOnlyDictionary<string, SimulationInstrumentContract> instrumentsByName2;
    /// <summary>
    /// Caches contracts built on demand for names missing from the configured instruments, keyed
    /// case-sensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, SimulationInstrumentContract> resolvedInstruments = new(StringComparer.Ordinal);
    private readonly IReadOnlyDictionary<(string SourceCurrency, string TargetCurrency), CurrencyConversionRouteConfig>
        conversionRoutes;
    private readonly long initialBalance;
    private readonly uint moneyDigits;
    private readonly string accountCurrency;
    private readonly long depositAssetId;
    private readonly int throttleMs;
    private readonly DateTime liveAnchorTime;
    private readonly TimeProvider timeProvider;
    private readonly bool isRealTime;
    private readonly bool orderFlowEnabled;
    private readonly SimulationQuoteSource? calendar2;
    private readonly Dictionary<long, AccountState> subscriptions = new();
    private DateTime? lastHeartbeatUtc;
    private CancellationTokenSource? cancellationSource;
    private Task? connectionTask;
    private Exception? fault;
    private bool disposed;
    private bool isStarted;
    private long nextSymbolId;
    /// <summary>
    /// These starting values match the offsets used in AdvanceIdCounters, so without a reserved
    /// block ids start at 10000, 20000 and 30000.
    /// </summary>
    private long nextOrderId = 10000;
    private long nextDealId = 20000;
    private long dealCounter = 30000;
    private long activeSpotLoop = -1;
    private long? lastIdentityBlockStart;
    private long balance;
    private long balanceVersion;
    private long nextPositionId;
    private const int defaultTimeoutMs = 6000;
    private const int bufferCapacity = 200;
    private const long minTickSpacing = 100;
    private const long idleTimeoutMs = 1200000;
    private EventHandler<DepthSnapshot>? depthSnapshot;
    private EventHandler<MarketByOrderSnapshot>? marketByOrderSnapshot;
    private EventHandler<TradePrintBatch>? tradePrintBatch;
    private EventHandler<ProtoOASpotEvent>? spotEvent;
    private EventHandler<ProtoOAExecutionEvent>? executionEvent;
    private EventHandler<ProtoOAOrderErrorEvent>? orderErrorEvent;

    public event EventHandler<ProtoOASpotEvent>? SpotEventReceived
    {
        add => spotEvent += value;
        remove => spotEvent -= value;
    }

    public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived
    {
        add => executionEvent += value;
        remove => executionEvent -= value;
    }

    public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived
    {
        add => orderErrorEvent += value;
        remove => orderErrorEvent -= value;
    }

    /// <summary>
    /// Throws ArgumentNullException for null options, InvalidDataException when simulation options
    /// are absent, and InvalidOperationException when balance, money digits, deposit asset, seed or
    /// start time are missing; duplicate symbol names or instrument ids make ToDictionary throw.
    /// </summary>
    public SimulatedTradingVenue(
        LiveVenueConnectionOptions options,
        ILogger<SimulatedTradingVenue>? logger = null,
        SimulationVenueStateStore? stateStore = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        connectionOptions = options.Normalize();
        SimulationVenueOptions simulation = connectionOptions.Simulation
            ?? throw new InvalidDataException("Simulation options are required.");
        SimulationAccountingModeIds.Normalize(simulation.AccountingMode);
        initialBalance = simulation.AccountStartingBalanceRaw
            ?? throw new InvalidOperationException("Configured simulation account balance is required.");
        moneyDigits = simulation.AccountMoneyDigits
            ?? throw new InvalidOperationException("Configured simulation account money digits are required.");
        accountCurrency = simulation.AccountCurrency!;
        depositAssetId = simulation.AccountDepositAssetId
            ?? throw new InvalidOperationException("Configured simulation account deposit asset is required.");
        instrumentsByName = simulation.Instruments.ToDictionary(
            instrument => instrument.SymbolName,
            StringComparer.Ordinal);
        instrumentsByName2 = simulation.Instruments.ToDictionary(
            instrument => instrument.InstrumentId,
            StringComparer.Ordinal);
        conversionRoutes = simulation.CurrencyConversionRoutes
            .ToDictionary(route => (route.FromCurrency, route.ToCurrency));
        // The balance starts at the configured raw amount with version 1, before any restored
        // state is applied.
        balance = initialBalance;
        balanceVersion = 1;

        this.logger = logger;
        this.stateStore = stateStore;
        int seed = simulation.Seed!.Value;
        liveAnchorTime = simulation.StartTimeUtc!.Value;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        orderFlowEnabled = SimulationOrderFlowInstruments.UsesOrderFlow(simulation);
        isRealTime = orderFlowEnabled;
        context = new SyntheticPriceGenerator(simulation.Mode, seed, liveAnchorTime);
        calendar = CreateMarketFeed(connectionOptions, context, logger, this.timeProvider);
        calendar2 = calendar as SimulationQuoteSource;
        // Example: with a LiveTickIntervalMs of 250 outside tick and real-time modes, ceil(1000 /
        // 250) gives 4; an interval of zero or less is clamped to 1, giving 1000.
        throttleMs = IsSimulatedTickMode()
            ? 10_000_000
            : isRealTime
                ? (int)Math.Ceiling(1000d / pollInterval.TotalMilliseconds)
                : Math.Max(1, (int)Math.Ceiling(1000d / Math.Max(1, simulation.LiveTickIntervalMs)));
        // Order matters: InitializeIdentityBlock does nothing once lastIdentityBlockStart has a
        // value, so a block already recorded while restoring is kept rather than replaced.
        RestoreState();
        InitializeIdentityBlock();
    }

    /// <summary>
    /// A new block is reserved only when a state store exists and no block has been recorded yet.
    /// </summary>
    private void InitializeIdentityBlock()
    {
        if (stateStore is null || lastIdentityBlockStart.HasValue)
        {
            return;
        }

        long reservedBlock = stateStore.ReserveIdentityBlock(connectionOptions);
        lock (syncRoot)
        {
            AdvanceIdCounters(reservedBlock);
        }
    }

    /// <summary>
    /// Block n owns the range starting at n × 1,000,000; block 3 yields orders from 3,010,000,
    /// deals from 3,020,000 and the counter from 3,030,000. Math.Max never moves a counter
    /// backwards, and checked arithmetic throws OverflowException for an oversized block.
    /// </summary>
    private void AdvanceIdCounters(long reservedBlock)
    {
        long rangeStart = checked(reservedBlock * 1_000_000L);
        lastIdentityBlockStart = reservedBlock;
        nextOrderId = Math.Max(nextOrderId, rangeStart + 10_000);
        nextDealId = Math.Max(nextDealId, rangeStart + 20_000);
        dealCounter = Math.Max(dealCounter, rangeStart + 30_000);
    }

    public bool IsConnected => isStarted && !disposed;
    public long AccountId => connectionOptions.AccountId;
    public EntryProtectionCapabilities EntryProtectionCapabilities => EntryProtectionCapabilities.Simulation;
    public DateTime LiveAnchorTimeUtc => liveAnchorTime;
    public string SimulationMode => connectionOptions.Simulation!.Mode;
    public string AccountingMode => connectionOptions.Simulation!.AccountingMode;

    /// <summary>
    /// Options are normalized again here because this static helper receives the raw connection
    /// options. The replay branch throws unless a replay data folder is set.
    /// </summary>
    private static IQuoteProvider CreateMarketFeed(LiveVenueConnectionOptions options, SyntheticPriceGenerator generator,
        ILogger? logger, TimeProvider timeProvider)
    {
        SimulationVenueOptions simulation = options.Simulation?.Normalize()
            ?? throw new InvalidDataException("Simulation options are required.");
        if (string.Equals(simulation.Mode, StringTable.StringAt42(), StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(simulation.ReplayDataFolder))
            {
                throw new InvalidOperationException(StringTable.StringAt70());
            }

            return new HistoricalQuoteProvider(simulation.ReplayDataFolder, simulation.ReplayMarketFolder, logger);
        }

        return new SimulationQuoteSource(
            new PriceQuoteProvider(generator),
            new SimulationOrderFlowMarket(simulation.Mode, simulation.Seed),
            timeProvider);
    }

    /// <summary>
    /// Configured instruments are matched first, ordinally. In simulated tick mode an unknown name
    /// fails outright. Otherwise a contract is created once per name and cached. A null result from
    /// the factory is cached as well, so that name keeps failing.
    /// </summary>
    private bool TryGetInstrument(string symbolName, [NotNullWhen(true)] out SimulationInstrumentContract? contract)
    {
        if (instrumentsByName.TryGetValue(symbolName, out contract))
        {
            return true;
        }

        if (IsSimulatedTickMode())
        {
            contract = null;
            return false;
        }

        contract = resolvedInstruments.GetOrAdd(symbolName, CreateOrdinaryContract);
        return contract != null;
    }

    /// <summary>
    /// A second call returns at once while the first loop runs, and a call after dispose or a
    /// recorded fault throws. The session token is linked to the caller's token, so cancelling
    /// either stops the loop, but Task.Run gets CancellationToken.None so starting the loop is
    /// never skipped. The returned task completes before the loop has done any work.
    /// </summary>
    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ThrowIfFaulted();
        if (isStarted)
        {
            return Task.CompletedTask;
        }

        isStarted = true;
        cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationToken loopToken = cancellationSource.Token;
        connectionTask = Task.Run(() => RunSessionAsync(loopToken), CancellationToken.None);

        logger?.LogInformation(
            "Simulated venue connected for provider {ProviderId}, account {AccountId}, mode {Mode}, anchor {AnchorTimeUtc}.",
            connectionOptions.ProviderId, connectionOptions.AccountId, connectionOptions.Simulation!.Mode, liveAnchorTime);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Null, empty or whitespace names yield null. Others are trimmed and upper-cased, so " eurusd
    /// " is looked up as "EURUSD".
    /// </summary>
    public Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (string.IsNullOrWhiteSpace(symbolName))
        {
            return Task.FromResult<long?>(null);
        }

        string normalizedSymbolName = symbolName.Trim().ToUpperInvariant();
        if (!TryGetInstrument(normalizedSymbolName, out SimulationInstrumentContract? contract))
        {
            return Task.FromResult<long?>(null);
        }

        return Task.FromResult<long?>(GetOrCreateSymbolId(normalizedSymbolName, contract));
    }

    /// <summary>
    /// The lock spans lookup and creation, so concurrent callers share one id. Ids come from
    /// nextSymbolId starting at zero, so the first symbol gets 1. Symbol state is stored before the
    /// name mapping, so a published id always resolves to state.
    /// </summary>
    private long GetOrCreateSymbolId(string normalizedSymbolName, SimulationInstrumentContract contract)
    {
        lock (syncRoot)
        {
            if (_symbolIdsByName.TryGetValue(normalizedSymbolName, out long existingId))
            {
                return existingId;
            }

            long symbolId = Interlocked.Increment(ref nextSymbolId);
            symbolStates[symbolId] = context.CreateInstrument(contract, symbolId);
            _symbolIdsByName[normalizedSymbolName] = symbolId;
            return symbolId;
        }
    }

    /// <summary>
    /// Zero and negative ids return null without a lookup. Unknown ids also return null rather than
    /// throwing.
    /// </summary>
    public Task<string?> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return Task.FromResult(symbolId > 0 && symbolStates.TryGetValue(symbolId, out SimulatedSymbol? info)
            ? info.SymbolName
            : null);
    }

    /// <summary>
    /// Unknown ids give null; known ones are converted to the protocol symbol shape on each call.
    /// </summary>
    public Task<ProtoOASymbol?> GetSymbolDetailsAsync(long symbolId, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return Task.FromResult(symbolStates.TryGetValue(symbolId, out SimulatedSymbol? info) ? info.ToProtoSymbol() : null);
    }
}
