/*
 * Keeps per-account execution state for the order manager. It registers broker execution accounts
 * with their starting cash, routes each symbol to one account, and checks symbols against a
 * simulation instrument universe. Most queries reach a symbol's account through the route map, so
 * accounts must be configured and the symbol routed before cash, margin, accounting-mode or
 * fill-style lookups succeed. Hedge commissions are stored per position and summed into per-symbol
 * long and short exposure, which feeds the native total-margin calculation. Cash, route and
 * commission changes increment the cry and csj fields.
 */
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Optimization;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    // Last-computed fixed-risk sizing diagnostic for a symbol.
    public FixedRiskSizingDecision? GetLastFixedRiskSizingDecision(Symbol symbol)
        => crf.TryGetValue(symbol, out var d) ? d : null;

    // The fixed-risk policy configured for the symbol, if any.
    public FixedCurrencyRiskPolicy? GetFixedCurrencyRiskPolicy(Symbol symbol)
        => cre.GetValueOrDefault(symbol);

    // Replaces the configured execution accounts and clears all symbol routes.
    public void ConfigureExecutionAccounts(IReadOnlyList<ExecutionAccountConfig> accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        if (accounts.Count == 0)
            throw new InvalidOperationException(
                "Execution account configuration requires an explicit account configuration.");

        // Validation builds into a local map first, so if any account fails, the existing cqi
        // contents are left untouched.
        var configuredAccounts = new Dictionary<string, ExecutionAccountState>(
            StringComparer.Ordinal);
        // Two accounts with different Ids but the same broker and broker-account pair are also
        // rejected.
        var seenIdentities = new HashSet<(string BrokerId, string BrokerAccountId)>();
        foreach (var account in accounts)
        {
            ArgumentNullException.ThrowIfNull(account);
            account.Validate();
            // Ids are compared ordinally, so "A" and "a" count as distinct accounts.
            if (!configuredAccounts.TryAdd(account.Id, new ExecutionAccountState
            {
                Config = account,
                Cash = account.StartingCash
            }))
            {
                throw new InvalidOperationException(
                    $"Execution account '{account.Id}' was supplied more than once.");
            }

            if (!seenIdentities.Add((account.BrokerId, account.BrokerAccountId)))
            {
                throw new InvalidOperationException(
                    $"Broker account '{account.BrokerId}:{account.BrokerAccountId}' was supplied more than once.");
            }
        }

        cqi.Clear();
        foreach (var (id, state) in configuredAccounts)
            cqi.Add(id, state);

        // Every route is dropped because the old account state objects are discarded, so each
        // symbol must be routed again with SetExecutionAccount.
        cqj.Clear();
    }

    public void SetExecutionAccount(Symbol symbol, string executionAccountId)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        if (!cqi.TryGetValue(executionAccountId, out var state))
            throw new InvalidOperationException(
                $"Execution account '{executionAccountId}' is not configured for symbol {symbol}.");

        // In this file routes are removed only by ConfigureExecutionAccounts, so a routed symbol
        // cannot be moved to another account here.
        if (!cqj.TryAdd(symbol, state))
            throw new InvalidOperationException(
                $"Symbol {symbol} is already routed through an execution account.");
        // The account also records its symbols, giving a reverse link from account to routed
        // symbols.
        state.Symbols.Add(symbol);

        csj++;
    }

    // Replaces the simulation instrument universe. Reference counts are kept
    // per provider symbol so that shared provider symbols can be detected.
    public void SetInstrumentUniverse(IEnumerable<Symbol> symbols)
    {
        ArgumentNullException.ThrowIfNull(symbols);

        // Both sets are cleared before the new symbols are read, so the universe is rebuilt from
        // scratch rather than merged.
        cqk.Clear();
        cql.Clear();

        foreach (var symbol in symbols)
        {
            ArgumentNullException.ThrowIfNull(symbol);

            if (!cqk.Add(symbol))
                throw new InvalidOperationException(
                    $"Symbol {symbol} appears more than once in the simulation instrument universe.");

            var providerSymbol = symbol.ToProviderSymbol();
            // A missing entry leaves count at 0. For example, two symbols that map to the same
            // provider symbol end with a count of 2.
            cql.TryGetValue(providerSymbol, out var count);
            cql[providerSymbol] = count + 1;
        }

        if (cqk.Count == 0)
            throw new InvalidOperationException(
                "Simulation instrument universe requires at least one explicit symbol.");
    }

    private void EnsureConfigured(Symbol symbol)
    {
        // An empty universe disables the check, so any symbol passes.
        if (cqk.Count == 0)
            return;

        if (!cqk.Contains(symbol))
        {
            var providerSymbol = symbol.ToProviderSymbol();
            // A symbol without an engine identity whose provider symbol is shared (count above 1)
            // gets a more specific ambiguity error. Any other unknown symbol falls through to the
            // generic error.
            if (!symbol.EngineIdentity.HasValue &&
                cql.TryGetValue(providerSymbol, out var count) && count > 1)
            {
                throw new InvalidOperationException(
                    $"Provider symbol {providerSymbol} matches {count} configured instruments" +
                    "; an engine instrument identity is required.");
            }

            throw new InvalidOperationException(
                $"Symbol {symbol} is not part of the configured simulation instrument universe.");
        }
    }

    private ExecutionAccountState State(Symbol symbol)
    {
        // Every account-dependent lookup goes through here and throws when the symbol was never
        // routed.
        if (cqj.TryGetValue(symbol, out var account))
            return account;
        throw new InvalidOperationException(
            $"Symbol {symbol} has no resolved execution account route.");
    }

    private void EnsureAccountsConfigured()
    {
        if (cqi.Count == 0)
            throw new InvalidOperationException(
                "Execution account configuration requires an explicit account configuration.");
    }

    // Accounting mode is broker metadata resolved through the symbol's account.
    public PositionAccountingMode GetAccountingMode(Symbol symbol)
        => State(symbol).Config.AccountingMode;

    private bool UsesImmediateFill(Symbol symbol)
    {
        // A per-symbol fill style in cqu overrides the default. Without one, only the two MQL5
        // broker ids fill immediately.
        if (cqu.TryGetValue(symbol, out var fillStyle))
            return fillStyle == FillStyle.Immediate;

        var brokerId = State(symbol).Config.BrokerId;
        return brokerId == MQL5Orders.mql5Id ||
               brokerId == MQL5Orders.backtestId;
    }

    // The owning broker account's rule for combining the two hedge legs.
    // Resolved through the symbol's account so each account carries its own rule.
    private TotalMarginCalculationMode TotalMarginMode(Symbol symbol)
        => State(symbol).Config.TotalMarginCalculationMode;

    /// <summary>
    /// The account's margin mode tells the native engine how to combine the long and short totals
    /// into one margin figure.
    /// </summary>
    private decimal CalculateTotalMargin(Symbol symbol, SymbolExposure exposure) => NativeEngine.CalculateTotalMargin(TotalMarginMode(symbol), exposure.Long, exposure.Short);
    /// <summary>
    /// A symbol with no recorded exposure yields the default SymbolExposure rather than throwing.
    /// </summary>
    private SymbolExposure Exposure(Symbol symbol) => cqo.GetValueOrDefault(symbol);

    private void AddHedgeCommission(HedgePosition position, decimal commission)
    {
        if (commission < 0)
            throw new ArgumentOutOfRangeException(nameof(commission));
        // Each position's commission can be added only once; later changes must go through
        // UpdateHedgeCommission.
        if (!cqn.TryAdd(position.Id, commission))
            throw new InvalidDataException($"Hedge commission for position {position.Id} is already recorded.");
        csj++;

        var gross = Exposure(position.Symbol);
        // The commission is added only to the side matching the position's direction.
        var updatedGross = gross.With(position.IsLong, gross.For(position.IsLong) + commission);
        cqo[position.Symbol] = updatedGross;
    }

    private void UpdateHedgeCommission(HedgePosition position, decimal commission)
    {
        if (commission < 0)
            throw new ArgumentOutOfRangeException(nameof(commission));

        if (!cqn.TryGetValue(position.Id, out var oldCommission))
            throw new InvalidDataException($"Missing hedge commission for position {position.Id}.");

        var symbolExposure = Exposure(position.Symbol);
        // The side is adjusted by the difference. For example, a side total of 20 with an old
        // commission of 5 and a new one of 7 becomes 22.
        var updatedSide = symbolExposure.For(position.IsLong) - oldCommission + commission;
        if (updatedSide < 0)
            throw new InvalidDataException($"Hedge exposure for {position.Symbol} would become negative.");

        // Both maps are written only after the negative check passes, so a rejected update leaves
        // them unchanged.
        cqn[position.Id] = commission;
        cqo[position.Symbol] = symbolExposure.With(position.IsLong, updatedSide);
        csj++;
    }

    private void RemoveHedgeCommission(HedgePosition position)
    {
        if (!cqn.Remove(position.Id, out var removed))
            throw new InvalidDataException($"Missing hedge commission for position {position.Id}.");

        var exposure = Exposure(position.Symbol);
        var remaining = exposure.For(position.IsLong) - removed;
        if (remaining < 0)
            throw new InvalidDataException($"Hedge exposure for {position.Symbol} would become negative.");

        var updated = exposure.With(position.IsLong, remaining);
        // The entry is removed once both sides reach zero, so Exposure later returns the default
        // value.
        if (updated.Long == 0 && updated.Short == 0)
            cqo.Remove(position.Symbol);
        else
            cqo[position.Symbol] = updated;
        csj++;
    }

    // Whether the owning account enforces the margin check on new trades.
    private bool EnforcesMargin(Symbol symbol) => State(symbol).Config.EnforceMargin;

    private void AdjustCash(Symbol symbol, decimal amount)
    {
        // A zero amount returns before the route lookup, so it cannot throw for an unrouted
        // symbol.
        if (amount == 0)
            return;
        var state = State(symbol);
        SetCash(state, state.Cash + amount);
    }

    private void SetCash(ExecutionAccountState state, decimal cash)
    {
        // An unchanged balance does not increment cry or csj.
        if (state.Cash == cash)
            return;
        state.Cash = cash;
        cry++;
        csj++;
    }

    public decimal ApplyFinancingAdjustment(
      Symbol symbol,
      decimal amount, DateTime timestamp)
    {
        if (amount == 0)
            return 0m;

        // The amount is converted into account currency at the given timestamp before it is
        // applied, and that converted value is also what the method returns.
        var accountCurrencyDelta =
            ConvertProfitToAccount(symbol, amount, timestamp);
        
        AdjustCash(symbol, accountCurrencyDelta);

        // The event fires only after the cash change; a zero amount returns earlier and raises no
        // event.
        AccountingStateCommitted?.Invoke(timestamp);

        return accountCurrencyDelta;
    }
}
