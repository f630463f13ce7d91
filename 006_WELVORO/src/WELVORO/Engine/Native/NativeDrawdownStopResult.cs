/*
 * Result of a drawdown stop check: whether it fired, and its figures.
 */
namespace WELVORO.Engine.Native;

public readonly record struct NativeDrawdownStopResult(
    bool Triggered,
    decimal PeakEquity,
    decimal DrawdownPct,
    decimal DrawdownAmount,
    decimal AllowedDrawdown);
