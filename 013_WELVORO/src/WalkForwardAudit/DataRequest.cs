namespace WalkForwardAudit;

/// <summary>
/// Describes one data request: its items, dates, bar count, source and status.
/// </summary>
internal sealed partial record DataRequest(
    string Name,
    bool IsRequired,
    IReadOnlyList<DataItem> Items,
    DateOnly? StartDate,
    DateOnly? EndDate,
    long BarCount,
    string Source,
    string FilePath,
    DateTime? FirstBarUtc,
    DateTime? LastBarUtc,
    string Status,
    bool IsComplete);
