using WELVORO.Core.Futures;

namespace WELVORO.Engine;

/// <summary>
/// The auto-roll policy the engine resolved for a run, self-contained enough to be replayed outside
/// the host process and hydrated onto a <see cref="BacktestConfig"/>.
/// </summary>
public sealed record ContinuousFuturesAutoRollResolution(
    bool Enabled,
    FuturesAutoRollSource Source,
    IReadOnlyDictionary<string, TimeOnly> ExecutionTimes)
{
    /// <summary>
    /// The documented last-safe-trading-day rule, spoken onto the transparency surfaces: physically
    /// delivered families roll at first notice day − 1 business day; financial-settlement families
    /// roll at last trading day − 1 business day — both at the family's auto-roll execution time.
    /// </summary>
    public const string LastSafeDayRule =
        "physically delivered with a first notice day: first notice day - 1 business day; otherwise last trading day - 1 business day; at the family's auto-roll execution time (America/Chicago)";
}
