namespace WalkForwardAudit;

internal sealed partial record DataRequest
{
    /// <summary>
    /// The coverage form: the data file, whether it exists, the missing items, the first and last
    /// covered dates, the records in the run window and the read error, if any.
    /// </summary>
    internal DataRequest(
        string filePath,
        bool exists,
        IReadOnlyList<DataItem> items,
        DateOnly? firstCovered,
        DateOnly? lastCovered,
        long recordCount,
        string? error)
        : this(filePath, exists, items, firstCovered, lastCovered, recordCount, string.Empty, filePath,
            null, null, error ?? string.Empty, exists && error is null && items.Count == 0)
    {
    }

    /// <summary>The missing items: runs of whole days and partly covered days.</summary>
    internal IReadOnlyList<DataItem> Gaps => Items;

    /// <summary>The sessions that all missing items hold together.</summary>
    internal int MissingSessions => Items.Sum(static item => item.Sessions.Count);
}
