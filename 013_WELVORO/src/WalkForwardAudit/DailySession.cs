namespace WalkForwardAudit;

/// <summary>
/// One trading day's session: its date, and its start and exclusive end in UTC.
/// </summary>
internal sealed record DailySession(DateOnly Date, DateTime StartUtc, DateTime EndUtc);
