namespace WELVORO.Api.Services.AccountFigures;

/// <summary>
/// The account's deals and cash flows by id, and the balance they leave: each event that carries
/// a newer balance version than the ledger's moves the balance to its own.
/// </summary>
public sealed partial class CTraderAccountLedger
{
    public Dictionary<long, CTraderDealRecord> Deals { get; } = new();

    public Dictionary<long, CTraderCashFlowRecord> CashFlows { get; } = new();

    public decimal? Balance { get => _balance; private set => _balance = value; }

    public long? BalanceVersion { get => _balanceVersion; private set => _balanceVersion = value; }

    public DateTime? LastEventTimeUtc { get => _lastEventTimeUtc; private set => _lastEventTimeUtc = value; }

    /// <summary>Events before this time may be missing from the ledger.</summary>
    public DateTime? CoveredFromUtc { get => _coveredFromUtc; private set => _coveredFromUtc = value; }

    public void Add(CTraderDealRecord deal)
    {
        Deals[deal.DealId] = deal;
        Observe(deal.ExecutionTimeUtc);
        if (deal.ClosingDetail is { } closing)
            ApplyBalance(closing.Balance, closing.BalanceVersion);
    }

    public void Add(CTraderCashFlowRecord cashFlow)
    {
        CashFlows[cashFlow.BalanceOperationId] = cashFlow;
        Observe(cashFlow.TimeUtc);
        ApplyBalance(cashFlow.Balance, cashFlow.BalanceVersion);
    }

    private void Observe(DateTime timeUtc)
    {
        if (LastEventTimeUtc is not { } last || timeUtc > last)
            LastEventTimeUtc = timeUtc;
    }

    private void ApplyBalance(decimal balance, long version)
    {
        if (BalanceVersion is { } current && version <= current)
            return;
        Balance = balance;
        BalanceVersion = version;
    }
}
