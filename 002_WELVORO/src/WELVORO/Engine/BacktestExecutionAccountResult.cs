/*
 * Immutable record holding one execution account's identifiers, currency, accounting and margin
 * modes, cash, equity, used margin and stop-out flag, with every property required when it is
 * created.
 */
namespace WELVORO.Engine;

public sealed record BacktestExecutionAccountResult
{
    public required string Id { get; init; }
    public required string BrokerId { get; init; }
    public required string BrokerAccountId { get; init; }
    public required string AccountCurrency { get; init; }
    public required WELVORO.Core.Models.PositionAccountingMode AccountingMode { get; init; }
    public required WELVORO.Core.Models.TotalMarginCalculationMode TotalMarginCalculationMode { get; init; }
    /// <summary>
    /// Kept alongside Cash so both the initial and the current cash amounts travel together.
    /// </summary>
    public required decimal StartingCash { get; init; }
    public required decimal Cash { get; init; }
    public required decimal Equity { get; init; }
    public required decimal UsedMargin { get; init; }
    public required bool StoppedOut { get; init; }
}
