namespace WELVORO.Api.Models;

/// <summary>
/// A CSV of instruments imported into a group: its rows' symbols become members in the given
/// market. CreateNew refuses an existing group; otherwise the rows are added to it. DryRun builds
/// the group without saving it.
/// </summary>
public sealed record InstrumentGroupImportRequest
{
    public string GroupId { get; init; } = string.Empty;
    public string? Name { get; init; }
    public string Market { get; init; } = string.Empty;
    public string Csv { get; init; } = string.Empty;
    public bool CreateNew { get; init; }
    public bool DryRun { get; init; }
}

/// <summary>The group as built, how many members the CSV added, and the lines whose row had no symbol.</summary>
public sealed record InstrumentGroupImportResponse
{
    public InstrumentGroupDto Group { get; init; } = new();
    public int Added { get; init; }
    public List<int> SkippedLines { get; init; } = [];
    public bool DryRun { get; init; }
}
