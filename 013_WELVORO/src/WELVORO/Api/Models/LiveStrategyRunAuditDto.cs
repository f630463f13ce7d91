/*
 * Records one live strategy run for the audit trail: what it ran and on which account, its status
 * and key times, the raw parameters, request and strategy code with hash and path, recovery
 * details, and its trade count and realized profit.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// One live strategy run of the audit trail.
/// </summary>
public sealed class LiveStrategyRunAuditDto
{
    public string StrategyRunId { get; init; } = string.Empty;
    public string? SessionId { get; init; }
    public string? PortfolioId { get; init; }
    public string? Algorithm { get; init; }
    public string? Symbol { get; init; }
    public string? DataResolution { get; init; }
    public long? AccountId { get; init; }
    public string? AccountCode { get; init; }
    public bool? IsDemo { get; init; }
    public string? RunOn { get; init; }
    public string? Status { get; init; }
    public string? Error { get; init; }
    public DateTime StartedAtUtc { get; init; }
    /// <summary>
    /// The warm-up and completion times are nullable, unlike StartedAtUtc.
    /// </summary>
    public DateTime? WarmupCompletedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    /// <summary>
    /// Parameters, the full request and the strategy source are kept as raw text beside the code
    /// hash and path.
    /// </summary>
    public string? ParametersJson { get; init; }
    public string? RequestJson { get; init; }
    public string? StrategyCode { get; init; }
    public string? StrategyCodeHash { get; init; }
    public string? StrategyCodePath { get; init; }
    /// <summary>
    /// The recovery members are nullable.
    /// </summary>
    public string? RecoveredFromRunId { get; init; }
    public int? RecoveredOrderCount { get; init; }
    public int? RecoveredPositionCount { get; init; }
    public int TradeEventCount { get; init; }
    /// <summary>
    /// Realized profit is stored with its currency in PnlCurrency.
    /// </summary>
    public decimal RealizedPnl { get; init; }
    public string? PnlCurrency { get; init; }
}
