/*
 * Immutable description of one live order, with nullable limit and stop prices.
 */
namespace WELVORO.Engine.Native;

/// <summary>
/// ReductionScopeId and ReductionSignedVolume default to zero when callers omit them.
/// </summary>
public sealed record NativeLiveOrderCommand(
    long SymbolId,
    long VolumeUnits,
    NativeLiveOrderRoute Route,
    NativeLiveOrderKind Kind,
    NativeLiveOrderSide Side,
    double? LimitPrice,
    double? StopPrice,
    string TimeInForce,
    bool ExtendedHours,
    bool HasEntryProtection,
    long ReductionScopeId = 0,
    long ReductionSignedVolume = 0);
