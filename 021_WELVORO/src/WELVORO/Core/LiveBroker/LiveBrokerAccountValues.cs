/*
 * Holds one snapshot of account balances and daily P/L, stamped with AsOfUtc and a Source string.
 * The money amounts are nullable, so a figure that was not supplied stays null instead of reading
 * as zero.
 */
namespace WELVORO.Core.LiveBroker;

/// <summary>Broker account balances and daily P/L in the account currency.</summary>
public sealed class LiveBrokerAccountValues
{
    public string Currency { get; init; }
    public string BalanceKind { get; init; }
    public decimal? Balance { get; init; }
    public decimal? Equity { get; init; }
    public decimal? OpenPnl { get; init; }
    public decimal? DayPnl { get; init; }
    public decimal? DayClosedPnl { get; init; }
    public decimal? DayStartEquity { get; init; }
    public decimal? DayStartBalance { get; init; }
    public DateTime? DayStartUtc { get; init; }
    public DateTime AsOfUtc { get; init; }
    public string Source { get; init; }
}
