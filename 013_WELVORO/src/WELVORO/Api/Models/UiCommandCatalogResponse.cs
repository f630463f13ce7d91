namespace WELVORO.Api.Models;

/// <summary>The UI commands this node can send to its terminals.</summary>
public sealed record UiCommandCatalogResponse
{
    public IReadOnlyList<UiCommandCatalogEntry> Commands { get; init; } = [];
}

public sealed record UiCommandCatalogEntry(string Name, string Description, IReadOnlyList<string> Targets,
    IReadOnlyList<UiCommandParameterDto> Parameters);

/// <summary>The last chart snapshot a terminal reported, with the time it was kept; null when none was reported.</summary>
public sealed record UiStateResponse
{
    public System.Text.Json.JsonElement? Snapshot { get; init; }
    public DateTime? CachedAtUtc { get; init; }
}
