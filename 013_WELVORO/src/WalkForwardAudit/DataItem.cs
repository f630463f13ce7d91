namespace WalkForwardAudit;

/// <summary>
/// One missing stretch of data: its trading sessions, and whether it is a partly covered day.
/// </summary>
internal sealed record DataItem(IReadOnlyList<DailySession> Sessions, bool Partial);
