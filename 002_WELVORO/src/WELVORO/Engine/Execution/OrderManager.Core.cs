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
    private readonly IEventBus _eventBus;
    private readonly IPositionManager coz;
    private readonly EquityCurve cpa;

    // Accounts by id, and the account each symbol is routed through.
    private readonly Dictionary<string, MutableExecutionAccount> cqi = new(StringComparer.Ordinal);
    private readonly Dictionary<Symbol, MutableExecutionAccount> cqj = new();

    // Pending orders (in submission order, by symbol and by id) and the order history with its
    // index by id.
    private readonly List<Order> cpb = new();
    private readonly Dictionary<Symbol, List<Order>> cpc = new();
    private readonly Dictionary<long, Order> cpd = new();
    private readonly List<Order> cpf = new();
    private readonly Dictionary<long, int> cpg = new();

    // All trades with their index by id, the open trade of each netting symbol, and the trades
    // that carry only protection orders.
    private readonly List<Trade> cpj = new();
    private readonly Dictionary<long, int> cpk = new();
    private readonly Dictionary<Symbol, Trade> cpl = new();
    private readonly HashSet<long> cra = new();

    // Per-symbol instrument settings.
    private readonly Dictionary<Symbol, decimal> cpm = new();
    private readonly Dictionary<Symbol, decimal> cpn = new();
    private readonly Dictionary<Symbol, MarginScheduleConfig> cpo = new();
    private readonly Dictionary<Symbol, decimal> cpp = new();
    private readonly Dictionary<Symbol, decimal> cpq = new();
    private readonly Dictionary<Symbol, decimal> cpr = new();
    private readonly Dictionary<Symbol, PriceDistributionRuntime> cps = new();
    private readonly Dictionary<Symbol, SymbolQuantityRules> cpt = new();
    private readonly Dictionary<Symbol, bool> cpu = new();
    private readonly Dictionary<Symbol, decimal> cqc = new();
    private readonly Dictionary<Symbol, decimal> cqd = new();
    private readonly Dictionary<Symbol, ExecutionSpreadModel> cqe = new();
    private readonly Dictionary<Symbol, string> cqf = new();
    private readonly Dictionary<Symbol, string> cqg = new();
    private readonly Dictionary<Symbol, CommissionSchedule> cqh = new();
    private readonly Dictionary<Symbol, bool> cqt = new();
    private readonly Dictionary<Symbol, FillStyle> cqu = new();
    private readonly Dictionary<Symbol, BacktestExecutionSession> csd = new();

    // Stop-loss and take-profit levels of netting positions, and the days a symbol was closed.
    private readonly Dictionary<Symbol, PositionProtection> cqv = new();
    private readonly HashSet<(Symbol Symbol, DateTime Date)> cqx = new();

    // Quotes observed for order submission checks.
    private readonly Dictionary<Symbol, Q> crd = new();
    private readonly List<CommissionSettlement> cqa = new();
    private readonly Dictionary<(Symbol Symbol, int PeriodKey), decimal[]> cpw = new();

    private Func<Position, decimal>? crp;
    private Func<Symbol, DateTime, bool>? cse;
    private Func<Symbol, DateTime, bool>? csf;
    private Func<string, string, decimal, DateTime, decimal>? crw;
    private string crv = string.Empty;
    private DateTime cru;
    private ulong cry;
    private long csj;
    private bool csc;
    private bool crr;
    private string? crs;
    private bool _stoppedOut;

    public OrderManager(IEventBus eventBus, IPositionManager positionManager, EquityCurve equityCurve)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        coz = positionManager ?? throw new ArgumentNullException(nameof(positionManager));
        cpa = equityCurve ?? throw new ArgumentNullException(nameof(equityCurve));
    }

    /// <summary>Tells the manager whether the run is still warming up; orders are refused then.</summary>
    public Func<bool>? IsWarmingUp { get; set; }

    public IndexUniverse? IndexUniverse { get; set; }
    public EquitySessionCalendar? EquitySessionCalendar { get; set; }

    public IReadOnlyList<Order> AllOrders => cpf;
    public IReadOnlyList<Order> PendingOrders => cpb;
    public IReadOnlyList<Trade> AllTrades => cpj;
    public IReadOnlyList<CommissionSettlement> CommissionSettlements => cqa;
    public bool IsStoppedOut => _stoppedOut;
    public ulong AccountingMutationVersion => cry;

    /// <summary>Freezes order entry, e.g. after a drawdown stop; orders that reduce exposure still pass.</summary>
    public void SetNewEntriesHalted(bool halted, string? reason = null)
    {
        crs = halted ? reason : null;
        crr = halted;
    }

    public void ConfigureBrokerManagedExecution(bool brokerManagedExecution) => csc = brokerManagedExecution;

    public void ConfigureExecutionAccounts(IReadOnlyList<ExecutionAccountConfig> accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        if (accounts.Count == 0)
            throw new InvalidOperationException("Execution account configuration requires an explicit account configuration.");
        var configured = new Dictionary<string, MutableExecutionAccount>(StringComparer.Ordinal);
        var identities = new HashSet<(string, string)>();
        foreach (var account in accounts)
        {
            ArgumentNullException.ThrowIfNull(account);
            account.Validate();
            if (account.AccountingMode != PositionAccountingMode.Netting)
                throw new NotSupportedException($"Execution account '{account.Id}' uses {account.AccountingMode} accounting; backtests book netting accounts.");
            if (!configured.TryAdd(account.Id, new MutableExecutionAccount { Config = account, Cash = account.StartingCash }))
                throw new InvalidOperationException($"Execution account '{account.Id}' was supplied more than once.");
            if (!identities.Add((account.BrokerId, account.BrokerAccountId)))
                throw new InvalidOperationException($"Broker account '{account.BrokerId}:{account.BrokerAccountId}' was supplied more than once.");
        }

        cqi.Clear();
        foreach (var (id, state) in configured)
            cqi.Add(id, state);
        cqj.Clear();
    }

    public void SetExecutionAccount(Symbol symbol, string executionAccountId)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        if (!cqi.TryGetValue(executionAccountId, out var state))
            throw new InvalidOperationException($"Execution account '{executionAccountId}' is not configured for symbol {symbol}.");
        if (!cqj.TryAdd(symbol, state))
            throw new InvalidOperationException($"Symbol {symbol} is already routed through an execution account.");
        state.Symbols.Add(symbol);
        csj++;
    }

    /// <summary>Sets the spread model, spread and slippage that fills of the symbol pay.</summary>
    public void SetExecutionEconomics(Symbol symbol, ExecutionSpreadModel spreadModel, decimal spread, decimal slippageBps)
    {
        if (spread < 0m || slippageBps < 0m)
            throw new ArgumentOutOfRangeException(nameof(spread), "Spread and slippage cannot be negative.");
        cqe[symbol] = spreadModel;
        cqd[symbol] = spread;
        cqc[symbol] = slippageBps;
    }

    /// <summary>Sets the currency the symbol's profit is made in and its commission schedule.</summary>
    public void SetCurrencyEconomics(Symbol symbol, string profitCurrency, CommissionSchedule commissionSchedule)
    {
        ArgumentNullException.ThrowIfNull(commissionSchedule);
        var accountCurrency = State(symbol).Config.AccountCurrency;
        cqf[symbol] = string.IsNullOrWhiteSpace(profitCurrency) ? accountCurrency : profitCurrency.Trim().ToUpperInvariant();
        if (commissionSchedule.Components.Count != 0)
        {
            commissionSchedule.Validate(symbol.ToString());
            if (commissionSchedule.SettlementMode != CommissionSettlementMode.Immediate)
                throw new NotSupportedException($"Commission schedule {commissionSchedule.Version} for {symbol} settles at the period end; backtests settle commissions when they are charged.");
        }
        cqg[symbol] = string.IsNullOrWhiteSpace(commissionSchedule.Currency) ? accountCurrency : commissionSchedule.Currency.Trim().ToUpperInvariant();
        cqh[symbol] = commissionSchedule;
    }

    /// <summary>
    /// Sets the reporting currency and the conversion the account amounts go through when an
    /// account, profit or commission currency differs from it.
    /// </summary>
    public void ConfigureCurrencyConversion(string reportingCurrency, Func<string, string, decimal, DateTime, decimal>? converter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reportingCurrency);
        crv = reportingCurrency.Trim().ToUpperInvariant();
        crw = converter;
    }

    private MutableExecutionAccount State(Symbol symbol) =>
        cqj.TryGetValue(symbol, out var account)
            ? account
            : throw new InvalidOperationException($"Symbol {symbol} has no resolved execution account route.");

    private MutableExecutionAccount? ResolveScheduleForSymbol(Symbol symbol) => cqj.GetValueOrDefault(symbol);

    private void ValidateSymbol(Symbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        State(symbol);
    }

    public PositionAccountingMode GetAccountingMode(Symbol symbol) => State(symbol).Config.AccountingMode;

    public string GetExecutionAccountId(Symbol symbol) => State(symbol).Config.Id;

    public string GetExecutionAccountCurrency(Symbol symbol) => State(symbol).Config.AccountCurrency;

    private ExecutionSpreadModel GetExecutionSpreadModel(Symbol symbol) =>
        cqe.TryGetValue(symbol, out var model)
            ? model
            : throw new InvalidOperationException("Execution spread model was not configured for " + symbol + ".");

    private decimal GetSpread(Symbol symbol) => cqd.GetValueOrDefault(symbol);

    private decimal GetSlippageBps(Symbol symbol) => cqc.GetValueOrDefault(symbol);

    /// <summary>A fixed bid-based spread quotes the ask above the source price, which is the bid.</summary>
    private bool UsesBidAsSyntheticReference(Symbol symbol) => GetExecutionSpreadModel(symbol) == ExecutionSpreadModel.FixedPrice;

    /// <summary>
    /// Builds a bid and ask around a source price from the symbol's spread. A spread of 0.02 on
    /// 100 gives 100 and 100.02.
    /// </summary>
    private (decimal BidPrice, decimal AskPrice) GetSyntheticQuote(Symbol symbol, decimal price)
    {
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
        var rules = contract.IncrementRules;
        return new PriceDistributionRuntime(
            contract,
            new NativePriceGrid(rules.Select(rule => rule.LowerEdge).ToArray(), rules.Select(rule => rule.Increment).ToArray()));
    }

    public void SetRoundPricesToTick(Symbol symbol, bool round) => cpu[symbol] = round;

    public bool GetRoundPricesToTick(Symbol symbol) => cpu.GetValueOrDefault(symbol);

    public decimal RoundPriceToTick(Symbol symbol, decimal price)
    {
        if (!GetRoundPricesToTick(symbol))
            return price;
        if (!cps.TryGetValue(symbol, out var priceData) || priceData.NativeGrid is null)
            throw new InvalidOperationException($"No tick grid is registered for symbol '{symbol}'.");
        return priceData.NativeGrid.Round(price);
    }

    /// <summary>Sets the price that open positions are valued at when the account equity is asked for.</summary>
    public void SetExecutionTime(DateTime executionTime)
    {
        if (executionTime == default || executionTime.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Execution time must be a valid UTC timestamp.", nameof(executionTime));
        cru = executionTime;
    }

    private void AdjustCash(Symbol symbol, decimal accountAmount, DateTime time)
    {
        if (accountAmount == 0m)
            return;
        var state = State(symbol);
        state.Cash += accountAmount;
        cpa.AdjustCash(ConvertAccountAmountToReporting(symbol, accountAmount, time));
        cry++;
        csj++;
    }

    private string GetProfitCurrency(Symbol symbol) => cqf.TryGetValue(symbol, out var currency) ? currency : State(symbol).Config.AccountCurrency;

    private decimal ConvertCurrency(string from, string to, decimal amount, DateTime time)
    {
        if (amount == 0m || string.Equals(from, to, StringComparison.Ordinal))
            return amount;
        if (crw is null)
            throw new InvalidOperationException($"No currency conversion is configured from {from} to {to}.");
        return crw(from, to, amount, time);
    }

    public decimal ConvertProfitToAccount(Symbol symbol, decimal amount, DateTime time) =>
        ConvertCurrency(GetProfitCurrency(symbol), State(symbol).Config.AccountCurrency, amount, time);

    public decimal ConvertAccountAmountToReporting(Symbol symbol, decimal amount, DateTime time) =>
        ConvertCurrency(State(symbol).Config.AccountCurrency, crv.Length == 0 ? State(symbol).Config.AccountCurrency : crv, amount, time);

    public void Reset()
    {
        cpb.Clear();
        cpc.Clear();
        cpd.Clear();
        cpf.Clear();
        cpg.Clear();
        cpj.Clear();
        cpk.Clear();
        cpl.Clear();
        cra.Clear();
        cqv.Clear();
        cqx.Clear();
        crd.Clear();
        cqa.Clear();
        cpw.Clear();
        foreach (var account in cqi.Values)
        {
            account.Cash = account.Config.StartingCash;
            account.StoppedOut = false;
        }
        coz.Reset();
        _stoppedOut = false;
        crr = false;
        crs = null;
        cru = default;
        cry++;
        csj++;
    }
}
