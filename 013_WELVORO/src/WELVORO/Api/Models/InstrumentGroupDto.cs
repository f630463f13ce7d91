namespace WELVORO.Api.Models;

/// <summary>A named list of instruments, stored one JSON file per group.</summary>
public sealed record InstrumentGroupDto
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public List<InstrumentRefDto> Members { get; init; } = [];
    public DateTime UpdatedAtUtc { get; init; }
}

/// <summary>One instrument of a group, by market and symbol.</summary>
public sealed record InstrumentRefDto
{
    public string Market { get; init; } = "";
    public string Symbol { get; init; } = "";
}

/// <summary>A group edit: a new name or description (null leaves it), members to remove, then to add.</summary>
public sealed record InstrumentGroupEdit
{
    public string? Name { get; init; }
    public string? Description { get; init; }
    public List<InstrumentRefDto>? AddMembers { get; init; }
    public List<InstrumentRefDto>? RemoveMembers { get; init; }
}

/// <summary>Every stored group, ordered by name.</summary>
public sealed record InstrumentGroupsResponse
{
    public IReadOnlyList<InstrumentGroupDto> Groups { get; init; } = [];
}
