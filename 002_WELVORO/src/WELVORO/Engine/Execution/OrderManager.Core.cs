/*
 * Holds the order manager's books and the per-symbol instrument settings that fills, quotes and
 * currency conversion read. Accounts are configured first, then each symbol is routed to exactly
 * one account, and most per-symbol lookups go through State, which throws for an unrouted symbol.
 * Cash moves through AdjustCash, which updates the account in its own currency and the shared
 * equity curve in the reporting currency, and bumps the version counters. Reset empties the
 * orders, trades and protections and restores each account's starting cash. It keeps the accounts,
 * the routes and the per-symbol settings.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine.Execution;

/// <summary>
/// The order manager's state: execution accounts and their routes, the per-symbol economics, the
/// pending orders, the order history and the trades.
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// The equity curve is shared with the engine; cash changes here are mirrored into it.
    /// </summary>
    private readonly IEventBus _eventBus;
    private readonly IPositionManager _positionManager;
    private readonly EquityCurve _equityCurve;

    // Accounts by id, and the account each symbol is routed through.
    private readonly Dictionary<string, MutableExecutionAccount> _accountsById = new(StringComparer.Ordinal);
    /// <summary>
    /// One account per symbol: SetExecutionAccount rejects a second routing until
    /// ConfigureExecutionAccounts clears the routes.
    /// </summary>
    private readonly Dictionary<Symbol, MutableExecutionAccount> _accountsBySymbol = new();

    // Pending orders (in submission order, by symbol and by id) and the order history with its
    // index by id.
    private readonly List<Order> _pendingOrders = new();
    /// <summary>
    /// Orders appear in the list, the per-symbol lists and the id index together.
    /// </summary>
    private readonly Dictionary<Symbol, List<Order>> _pendingOrdersBySymbol = new();
    private readonly Dictionary<long, Order> _pendingOrdersById = new();
    private readonly List<Order> _orderHistory = new();
    /// <summary>
    /// Maps an order id to its position in _orderHistory.
    /// </summary>
    private readonly Dictionary<long, int> _orderHistoryIndexById = new();

    // All trades with their index by id, the open trade of each netting symbol, and the trades
    // that carry only protection orders.
    private readonly List<Trade> _trades = new();
    /// <summary>
    /// Maps a trade id to its position in _trades.
    /// </summary>
    private readonly Dictionary<long, int> _tradeIndexById = new();
    /// <summary>
    /// Under netting a symbol has at most one open trade, stored here by symbol.
    /// </summary>
    private readonly Dictionary<Symbol, Trade> _openTradesBySymbol = new();
    private readonly HashSet<long> _protectionOnlyTradeIds = new();

    // Per-symbol instrument settings.
    private readonly Dictionary<Symbol, decimal> _contractSizes = new();
    private readonly Dictionary<Symbol, decimal> _leverages = new();
    private readonly Dictionary<Symbol, MarginScheduleConfig> _marginSchedules = new();
    private readonly Dictionary<Symbol, decimal> _marginPerContract = new();
    private readonly Dictionary<Symbol, decimal> _pipSizes = new();
    private readonly Dictionary<Symbol, decimal> _tickSizes = new();
    private readonly Dictionary<Symbol, PriceDistributionRuntime> _priceContracts = new();
    private readonly Dictionary<Symbol, SymbolQuantityRules> _quantityRules = new();
    private readonly Dictionary<Symbol, bool> _roundPricesToTick = new();
    private readonly Dictionary<Symbol, decimal> _slippageBps = new();
    private readonly Dictionary<Symbol, decimal> _spreads = new();
    private readonly Dictionary<Symbol, ExecutionSpreadModel> _spreadModels = new();
    private readonly Dictionary<Symbol, string> _profitCurrencies = new();
    private readonly Dictionary<Symbol, string> _commissionCurrencies = new();
    private readonly Dictionary<Symbol, CommissionSchedule> _commissionSchedules = new();
    private readonly Dictionary<Symbol, bool> _enforceTradingHours = new();
    private readonly Dictionary<Symbol, FillStyle> _fillStyles = new();
    private readonly Dictionary<Symbol, BacktestExecutionSession> _executionSessions = new();

    // Stop-loss and take-profit levels of netting positions, and the days a symbol was closed.
    private readonly Dictionary<Symbol, PositionProtection> _positionProtections = new();
    private readonly HashSet<(Symbol Symbol, DateTime Date)> _closedSymbolDays = new();

    // Quotes observed for order submission checks.
    private readonly Dictionary<Symbol, ObservedQuote> _observedQuotes = new();
    private readonly List<CommissionSettlement> _commissionSettlements = new();
    /// <summary>
    /// Keyed by symbol and period key; each value is an array of decimals.
    /// </summary>
    private readonly Dictionary<(Symbol Symbol, int PeriodKey), decimal[]> _commissionPeriodBases = new();

    private Func<Position, decimal>? _getCurrentClosePrice;
    private Func<Symbol, DateTime, bool>? _isMarketOpen;
    private Func<Symbol, DateTime, bool>? _isTradingHoursOpen;
    private Func<string, string, decimal, DateTime, decimal>? _currencyConverter;
    /// <summary>
    /// While empty, amounts are reported in their account currency and never converted.
    /// </summary>
    private string _reportingCurrency = string.Empty;
    private DateTime _executionTime;
    /// <summary>
    /// Bumped on every cash change and on Reset; the portfolio input version also moves when a
    /// symbol is routed.
    /// </summary>
    private ulong _accountingMutationVersion;
    private long _portfolioInputVersion;
    private bool _brokerManagedExecution;
    private bool _newEntriesHalted;
    private string? _haltReason;
    private bool _stoppedOut;

    public OrderManager(IEventBus eventBus, IPositionManager positionManager, EquityCurve equityCurve)
    {
        // Every dependency is required; a null argument throws at construction.
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _positionManager = positionManager ?? throw new ArgumentNullException(nameof(positionManager));
        _equityCurve = equityCurve ?? throw new ArgumentNullException(nameof(equityCurve));
    }

    /// <summary>Tells the manager whether the run is still warming up; orders are refused then.</summary>
    public Func<bool>? IsWarmingUp { get; set; }

    public IndexUniverse? IndexUniverse { get; set; }
    public EquitySessionCalendar? EquitySessionCalendar { get; set; }

    public IReadOnlyList<Order> AllOrders => _orderHistory;
    public IReadOnlyList<Order> PendingOrders => _pendingOrders;
    public IReadOnlyList<Trade> AllTrades => _trades;
    public IReadOnlyList<CommissionSettlement> CommissionSettlements => _commissionSettlements;
    public bool IsStoppedOut => _stoppedOut;
    public ulong AccountingMutationVersion => _accountingMutationVersion;

    /// <summary>Freezes order entry, e.g. after a drawdown stop; orders that reduce exposure still pass.</summary>
    public void SetNewEntriesHalted(bool halted, string? reason = null)
    {
        // The reason is kept only while halted; lifting the halt discards it whatever reason is
        // passed.
        _haltReason = halted ? reason : null;
        _newEntriesHalted = halted;
    }

    public void ConfigureBrokerManagedExecution(bool brokerManagedExecution) => _brokerManagedExecution = brokerManagedExecution;

    public void ConfigureExecutionAccounts(IReadOnlyList<ExecutionAccountConfig> accounts)
    {
        // An empty list is rejected, so at least one account always exists after a successful
        // call.
        ArgumentNullException.ThrowIfNull(accounts);
        if (accounts.Count == 0)
            throw new InvalidOperationException("Execution account configuration requires an explicit account configuration.");
        // Accounts are built into a local dictionary first, so a failing account leaves the
        // current accounts and routes untouched.
        var configured = new Dictionary<string, MutableExecutionAccount>(StringComparer.Ordinal);
        var identities = new HashSet<(string, string)>();
        foreach (var account in accounts)
        {
            ArgumentNullException.ThrowIfNull(account);
            account.Validate();
            // Only netting accounts are accepted; every other accounting mode throws.
            if (account.AccountingMode != PositionAccountingMode.Netting)
                throw new NotSupportedException($"Execution account '{account.Id}' uses {account.AccountingMode} accounting; backtests book netting accounts.");
            // Each account starts with its configured starting cash. A repeated id throws, and so
            // does a broker and broker-account pair seen twice.
            if (!configured.TryAdd(account.Id, new MutableExecutionAccount { Config = account, Cash = account.StartingCash }))
                throw new InvalidOperationException($"Execution account '{account.Id}' was supplied more than once.");
            if (!identities.Add((account.BrokerId, account.BrokerAccountId)))
                throw new InvalidOperationException($"Broker account '{account.BrokerId}:{account.BrokerAccountId}' was supplied more than once.");
        }

        // The old accounts are replaced only after every account validated. Routes are cleared
        // because they point at the replaced account objects.
        _accountsById.Clear();
        foreach (var (id, state) in configured)
            _accountsById.Add(id, state);
        _accountsBySymbol.Clear();
    }

    public void SetExecutionAccount(Symbol symbol, string executionAccountId)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // The account id must name a configured account; ids compare ordinally.
        if (!_accountsById.TryGetValue(executionAccountId, out var state))
            throw new InvalidOperationException($"Execution account '{executionAccountId}' is not configured for symbol {symbol}.");
        if (!_accountsBySymbol.TryAdd(symbol, state))
            throw new InvalidOperationException($"Symbol {symbol} is already routed through an execution account.");
        // The account also records the symbol, so it knows every symbol routed through it.
        state.Symbols.Add(symbol);
        _portfolioInputVersion++;
    }

    /// <summary>Sets the spread model, spread and slippage that fills of the symbol pay.</summary>
    public void SetExecutionEconomics(Symbol symbol, ExecutionSpreadModel spreadModel, decimal spread, decimal slippageBps)
    {
        // Zero spread and zero slippage are allowed; only negative values throw.
        if (spread < 0m || slippageBps < 0m)
            throw new ArgumentOutOfRangeException(nameof(spread), "Spread and slippage cannot be negative.");
        _spreadModels[symbol] = spreadModel;
        _spreads[symbol] = spread;
        _slippageBps[symbol] = slippageBps;
    }

    /// <summary>Sets the currency the symbol's profit is made in and its commission schedule.</summary>
    public void SetCurrencyEconomics(Symbol symbol, string profitCurrency, CommissionSchedule commissionSchedule)
    {
        ArgumentNullException.ThrowIfNull(commissionSchedule);
        // The symbol must already be routed, since its account currency is the fallback for both
        // currencies below.
        var accountCurrency = State(symbol).Config.AccountCurrency;
        // Currencies are trimmed and upper-cased, so " eur " becomes "EUR"; a blank value falls
        // back to the account currency.
        _profitCurrencies[symbol] = string.IsNullOrWhiteSpace(profitCurrency) ? accountCurrency : profitCurrency.Trim().ToUpperInvariant();
        // An empty schedule skips validation. A non-empty one must settle immediately, or the call
        // throws.
        if (commissionSchedule.Components.Count != 0)
        {
            commissionSchedule.Validate(symbol.ToString());
            if (commissionSchedule.SettlementMode != CommissionSettlementMode.Immediate)
                throw new NotSupportedException($"Commission schedule {commissionSchedule.Version} for {symbol} settles at the period end; backtests settle commissions when they are charged.");
        }
        _commissionCurrencies[symbol] = string.IsNullOrWhiteSpace(commissionSchedule.Currency) ? accountCurrency : commissionSchedule.Currency.Trim().ToUpperInvariant();
        _commissionSchedules[symbol] = commissionSchedule;
    }

    /// <summary>
    /// Sets the reporting currency and the conversion the account amounts go through when an
    /// account, profit or commission currency differs from it.
    /// </summary>
    public void ConfigureCurrencyConversion(string reportingCurrency, Func<string, string, decimal, DateTime, decimal>? converter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reportingCurrency);
        // Normalised the same way as the profit and commission currencies, so those compare
        // ordinally against it.
        _reportingCurrency = reportingCurrency.Trim().ToUpperInvariant();
        _currencyConverter = converter;
    }

    /// <summary>
    /// Throws for a symbol with no account route; most per-symbol lookups depend on this.
    /// </summary>
    private MutableExecutionAccount State(Symbol symbol) =>
        _accountsBySymbol.TryGetValue(symbol, out var account)
            ? account
            : throw new InvalidOperationException($"Symbol {symbol} has no resolved execution account route.");

    /// <summary>
    /// Returns null instead of throwing for an unrouted symbol.
    /// </summary>
    private MutableExecutionAccount? ResolveScheduleForSymbol(Symbol symbol) => _accountsBySymbol.GetValueOrDefault(symbol);

    private void ValidateSymbol(Symbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Called only for its throw: a null or unrouted symbol is rejected.
        State(symbol);
    }

    public PositionAccountingMode GetAccountingMode(Symbol symbol) => State(symbol).Config.AccountingMode;

    public string GetExecutionAccountId(Symbol symbol) => State(symbol).Config.Id;

    public string GetExecutionAccountCurrency(Symbol symbol) => State(symbol).Config.AccountCurrency;

    private ExecutionSpreadModel GetExecutionSpreadModel(Symbol symbol) =>
        _spreadModels.TryGetValue(symbol, out var model)
            ? model
            : throw new InvalidOperationException("Execution spread model was not configured for " + symbol + ".");

    private decimal GetSpread(Symbol symbol) => _spreads.GetValueOrDefault(symbol);

    private decimal GetSlippageBps(Symbol symbol) => _slippageBps.GetValueOrDefault(symbol);

    /// <summary>A fixed bid-based spread quotes the ask above the source price, which is the bid.</summary>
    private bool UsesBidAsSyntheticReference(Symbol symbol) => GetExecutionSpreadModel(symbol) == ExecutionSpreadModel.FixedPrice;

    /// <summary>
    /// Builds a bid and ask around a source price from the symbol's spread. A spread of 0.02 on
    /// 100 gives 100 and 100.02.
    /// </summary>
    private (decimal BidPrice, decimal AskPrice) GetSyntheticQuote(Symbol symbol, decimal price)
    {
        // The source price is the bid, and the spread is added for the ask. With rounding on, each
        // side snaps to the tick grid on its own.
        var spread = GetSpread(symbol);
        var bid = price;
        var ask = price + spread;
        if (GetRoundPricesToTick(symbol))
        {
            bid = RoundPriceToTick(symbol, bid);
            ask = RoundPriceToTick(symbol, ask);
        }

        return (bid, ask);
    }

    private PriceDistributionRuntime CreatePriceContractEntry(WELVORO.Core.LiveBroker.LiveBrokerPriceContract contract)
    {
        // The grid takes two parallel arrays, lower edges and increments, kept in the rules'
        // order.
        var rules = contract.IncrementRules;
        return new PriceDistributionRuntime(
            contract,
            new NativePriceGrid(rules.Select(rule => rule.LowerEdge).ToArray(), rules.Select(rule => rule.Increment).ToArray()));
    }

    public void SetRoundPricesToTick(Symbol symbol, bool round) => _roundPricesToTick[symbol] = round;

    public bool GetRoundPricesToTick(Symbol symbol) => _roundPricesToTick.GetValueOrDefault(symbol);

    public decimal RoundPriceToTick(Symbol symbol, decimal price)
    {
        // With rounding off, the price comes back unchanged and no grid is needed. With rounding
        // on, a missing grid throws.
        if (!GetRoundPricesToTick(symbol))
            return price;
        if (!_priceContracts.TryGetValue(symbol, out var priceData) || priceData.NativeGrid is null)
            throw new InvalidOperationException($"No tick grid is registered for symbol '{symbol}'.");
        return priceData.NativeGrid.Round(price);
    }

    /// <summary>Sets the price that open positions are valued at when the account equity is asked for.</summary>
    public void SetExecutionTime(DateTime executionTime)
    {
        // Default and non-UTC times throw, whether their Kind is Local or Unspecified.
        if (executionTime == default || executionTime.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Execution time must be a valid UTC timestamp.", nameof(executionTime));
        _executionTime = executionTime;
    }

    private void AdjustCash(Symbol symbol, decimal accountAmount, DateTime time)
    {
        // Returns early on zero, so zero amounts do not bump the version counters.
        if (accountAmount == 0m)
            return;
        var state = State(symbol);
        // The account's cash changes in its own currency, while the equity curve gets the amount
        // converted to the reporting currency at the given time.
        state.Cash += accountAmount;
        _equityCurve.AdjustCash(ConvertAccountAmountToReporting(symbol, accountAmount, time));
        _accountingMutationVersion++;
        _portfolioInputVersion++;
    }

    /// <summary>
    /// Symbols without a profit currency set use their account currency.
    /// </summary>
    private string GetProfitCurrency(Symbol symbol) => _profitCurrencies.TryGetValue(symbol, out var currency) ? currency : State(symbol).Config.AccountCurrency;

    private decimal ConvertCurrency(string from, string to, decimal amount, DateTime time)
    {
        // Zero amounts and equal currency codes pass through unchanged; the codes compare
        // ordinally, so case matters.
        if (amount == 0m || string.Equals(from, to, StringComparison.Ordinal))
            return amount;
        if (_currencyConverter is null)
            throw new InvalidOperationException($"No currency conversion is configured from {from} to {to}.");
        return _currencyConverter(from, to, amount, time);
    }

    public decimal ConvertProfitToAccount(Symbol symbol, decimal amount, DateTime time) =>
        ConvertCurrency(GetProfitCurrency(symbol), State(symbol).Config.AccountCurrency, amount, time);

    /// <summary>
    /// With no reporting currency set, the account currency is the target and the amount is
    /// returned unchanged.
    /// </summary>
    public decimal ConvertAccountAmountToReporting(Symbol symbol, decimal amount, DateTime time) =>
        ConvertCurrency(State(symbol).Config.AccountCurrency, _reportingCurrency.Length == 0 ? State(symbol).Config.AccountCurrency : _reportingCurrency, amount, time);

    public void Reset()
    {
        _pendingOrders.Clear();
        _pendingOrdersBySymbol.Clear();
        _pendingOrdersById.Clear();
        _orderHistory.Clear();
        _orderHistoryIndexById.Clear();
        _trades.Clear();
        _tradeIndexById.Clear();
        _openTradesBySymbol.Clear();
        _protectionOnlyTradeIds.Clear();
        _positionProtections.Clear();
        _closedSymbolDays.Clear();
        _observedQuotes.Clear();
        _commissionSettlements.Clear();
        _commissionPeriodBases.Clear();
        // Accounts are kept; their cash goes back to the configured start and their stopped-out
        // flag clears.
        foreach (var account in _accountsById.Values)
        {
            account.Cash = account.Config.StartingCash;
            account.StoppedOut = false;
        }
        _positionManager.Reset();
        _stoppedOut = false;
        _newEntriesHalted = false;
        _haltReason = null;
        _executionTime = default;
        // Both version counters move, so anything comparing them sees that the books changed.
        _accountingMutationVersion++;
        _portfolioInputVersion++;
    }
}
