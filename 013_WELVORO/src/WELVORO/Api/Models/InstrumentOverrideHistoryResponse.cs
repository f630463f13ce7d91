using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

/// <summary>An instrument's override changes, newest first.</summary>
public sealed record InstrumentOverrideHistoryResponse
{
    public string Market { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public List<InstrumentOverrideHistoryEntryDto> Entries { get; init; } = [];
}

/// <summary>One stored change: save, reset or remove, the fields it changed, and the rows before and after.</summary>
public sealed record InstrumentOverrideHistoryEntryDto
{
    public DateTime TimestampUtc { get; init; }
    public string Action { get; init; } = string.Empty;
    public bool IsCustom { get; init; }
    public string[] ChangedFields { get; init; } = [];
    public SymbolPropertiesOverride? Before { get; init; }
    public SymbolPropertiesOverride? After { get; init; }
}
