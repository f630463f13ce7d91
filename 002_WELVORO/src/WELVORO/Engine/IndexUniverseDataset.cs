namespace WELVORO.Engine;

/// <summary>
/// One reproducible index constituent snapshot. The caller may choose the repo
/// symbol, provider string, or provider:exchange form; the engine core never
/// imposes a provider-specific symbology.
/// </summary>
public sealed record IndexUniverseSnapshot
{
    public DateOnly EffectiveDate { get; init; }
    public List<string> Symbols { get; init; } = new();
}

/// <summary>
/// Record equality compares List members by reference, so two datasets or snapshots with identical
/// contents compare unequal unless they share the same list instances.
/// </summary>
public sealed record IndexUniverseDataset
{
    public string IndexId { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string SourceUrl { get; init; } = string.Empty;
    public DateTime RetrievedAtUtc { get; init; }
    public DateOnly CoverageStart { get; init; }
    public DateOnly CoverageEnd { get; init; }
    public List<IndexUniverseSnapshot> Snapshots { get; init; } = new();
}
