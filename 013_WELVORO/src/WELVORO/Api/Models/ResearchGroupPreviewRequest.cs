namespace WELVORO.Api.Models;

/// <summary>
/// Members of a group to preview against the symbols already on the universe.
/// </summary>
public sealed class ResearchGroupPreviewRequest
{
    public string? Market { get; init; }
    public List<ResearchGroupPreviewMember>? Members { get; init; }
    public List<string>? ExistingSymbols { get; init; }
}

public sealed record ResearchGroupPreviewMember(string Symbol, string? Market);
