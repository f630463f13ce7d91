/*
 * Carries new stop-loss and take-profit levels for a position, with flags to clear either one.
 */
using WELVORO.Core.Models;

namespace WELVORO.Core.Events;

public sealed record PositionProtectionChangedEvent(
    Symbol Symbol,
    long? PositionId,
    decimal? StopLoss,
    decimal? TakeProfit,
    DateTime ChangedAtUtc,
    bool ClearStopLoss = false,
    bool ClearTakeProfit = false) : EngineEvent(ChangedAtUtc);
