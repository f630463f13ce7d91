/*
 * Holds four compact decimal values and converts each with ToDecimal when Build creates an
 * accounting equity update.
 */
namespace Layouts;

internal readonly struct EquityUpdateBuilder
{
    readonly CompactDecimal equity;
    readonly CompactDecimal peakEquity;
    readonly CompactDecimal drawdown;
    readonly CompactDecimal maxDrawdown;

    /// <summary>
    /// Fields pass positionally, in declaration order, to the record's constructor.
    /// </summary>
    public WELVORO.Engine.Native.AccountingEquityUpdate Build() => new(equity.ToDecimal(), peakEquity.ToDecimal(), drawdown.ToDecimal(), maxDrawdown.ToDecimal());
}
