/*
 * Holds futures roll warning settings: trading-day counts for four warning kinds and a
 * notification switch.
 */
namespace WELVORO.Core.Configuration;

public sealed class FuturesRollWarningConfiguration
{
    public int RollTradingDays { get; set; } = 5;
    public int LastTradeTradingDays { get; set; } = 3;
    public int FirstNoticeTradingDays { get; set; } = 3;
    public int LastSafeDayTradingDays { get; set; } = 3;
    public bool Notify { get; set; } = true;
}
