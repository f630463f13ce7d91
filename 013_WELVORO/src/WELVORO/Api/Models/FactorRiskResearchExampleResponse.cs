namespace WELVORO.Api.Models;

/// <summary>
/// One research example: its id and title, the symbols of its portfolio, the factors it asks for
/// (null for the preset's) and the preset it names, if any.
/// </summary>
public sealed record FactorRiskResearchExampleResponse(
    string Id,
    string Title,
    string[] Symbols,
    FactorRiskProxyDefinition[]? Factors,
    string? PresetId);
