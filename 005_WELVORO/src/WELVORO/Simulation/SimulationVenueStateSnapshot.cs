namespace WELVORO.Simulation;

/// <summary>
/// Snapshot dello stato runtime della simulazione.
/// Rappresenta lo stato minimo necessario per riprendere una sessione simulata
/// senza ricreare ordini, posizioni, storico o identita gia assegnate.
/// </summary>
public sealed class SimulationVenueStateSnapshot
{
    public const int CurrentVersion = 4;

    /// <summary>
    /// Defaults to CurrentVersion, so a freshly built snapshot is stamped with the current layout.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;

    public string StateKey { get; set; } = string.Empty;

    public DateTime SavedAtUtc { get; set; }

    public DateTime LiveAnchorTimeUtc { get; set; }

    public long LiveTickIndex { get; set; }

    /// <summary>
    /// These are the next IDs to hand out. Restoring them lets a resumed session keep issuing IDs
    /// without reusing ones already assigned.
    /// </summary>
    public long NextSymbolId { get; set; }

    public long NextOrderId { get; set; }

    public long NextPositionId { get; set; }

    public long NextDealId { get; set; }

    public long? IdentityBlock { get; set; }

    public long AccountBalance { get; set; }

    public long AccountBalanceVersion { get; set; }

    public List<SimulationSymbolState> Symbols { get; set; } = [];
    public List<long> ActivatedStopLimitOrderIds { get; set; } = [];

    /// <summary>
    /// Orders, positions and history are each kept as one Base64 string per encoded record.
    /// </summary>
    public List<string> OpenOrdersBase64 { get; set; } = [];

    public List<string> OpenPositionsBase64 { get; set; } = [];

    public List<string> OrderHistoryBase64 { get; set; } = [];

    public List<string> DealHistoryBase64 { get; set; } = [];
}

/// <summary>
/// Stato persistente essenziale di un simbolo della simulazione.
/// </summary>
public sealed class SimulationSymbolState
{
    public long SymbolId { get; set; }

    public string SymbolName { get; set; } = string.Empty;
}
