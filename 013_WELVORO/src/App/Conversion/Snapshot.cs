namespace App.Conversion;

/// <summary>One session's position state as PositionQueries compares it.</summary>
internal sealed record Snapshot(
    string SessionId,
    string? StrategyKey,
    DateTime StartedAt,
    bool IsManual,
    bool IsRunning,
    bool IsStoppedOrStopping,
    bool IsTerminalStopped,
    decimal? SignedLots);

/// <summary>The lots left open after PositionQueries.AllocateLots, and the signed amount carried over.</summary>
internal sealed record LotAllocation(decimal[] Lots, decimal Carried);
