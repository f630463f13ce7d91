namespace WalkForwardAudit;

/// <summary>
/// The window a coverage check looks at: the data window (inclusive ends), the run's start, and
/// the time against which a day counts as closed.
/// </summary>
internal sealed record CoverageRequest(DateTime FromUtc, DateTime ToUtc, DateTime RunStartUtc, DateTime NowUtc);
