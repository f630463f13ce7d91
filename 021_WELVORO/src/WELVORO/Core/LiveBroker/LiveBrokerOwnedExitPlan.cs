namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Complete exit plan for broker-owned entries of one symbol.
/// </summary>
public sealed record LiveBrokerOwnedExitPlan<TTradeSide>(
    long SymbolId,
    TTradeSide ClosingSide,
    long CloseVolume,
    long? HolderVolumeBeforeExit,
    long OppositeHeldVolume,
    IReadOnlyList<LiveBrokerOwnedEntry> Entries,
    string? Label = null,
    string? Comment = null,
    bool? EnableExtendedHours = null);
