/*
 * Holds one commission settlement as plain properties, with no logic, carrying a single amount in
 * three currencies.
 */
namespace WELVORO.Api.Models;

/// <summary>A commission settled for one accumulation period of an execution account, as a backtest result carries it.</summary>
public sealed class CommissionSettlementDto
{
    public string ExecutionAccountId { get; init; } = string.Empty;
    public string BrokerId { get; init; } = string.Empty;
    public string BrokerAccountId { get; init; } = string.Empty;
    public string AccumulationScope { get; init; } = string.Empty;
    public string ScopeIdentity { get; init; } = string.Empty;
    public string AccumulationGroupId { get; init; } = string.Empty;
    public string? SourceInstrumentId { get; init; }
    public string ScheduleVersion { get; init; } = string.Empty;
    public int PeriodKey { get; init; }
    public string SourceCurrency { get; init; } = string.Empty;
    /// <summary>
    /// RawLiability is stored apart from SourceAmount; each amount pairs with the currency field
    /// beside it: SourceAmount with SourceCurrency, AccountAmount with AccountCurrency and
    /// ReportingAmount with ReportingCurrency.
    /// </summary>
    public decimal RawLiability { get; init; }
    public decimal SourceAmount { get; init; }
    public string AccountCurrency { get; init; } = string.Empty;
    public decimal AccountAmount { get; init; }
    public string ReportingCurrency { get; init; } = string.Empty;
    public decimal ReportingAmount { get; init; }
    /// <summary>
    /// DueUtc and SettledAtUtc are separate times, and neither is checked against the other here.
    /// </summary>
    public DateTime DueUtc { get; init; }
    public DateTime SettledAtUtc { get; init; }
}
