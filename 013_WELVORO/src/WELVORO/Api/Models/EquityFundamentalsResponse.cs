namespace WELVORO.Api.Models;

/// <summary>Response envelope for equity fundamentals, carrying an
/// <c>Availability</c> block alongside the rows.</summary>
public sealed record EquityFundamentalsResponse(
    FeatureAvailability Availability,
    List<EquityFundamentalsDto> Items,
    List<string> RequestedSymbols,
    List<string> MissingSymbols,
    List<string> Warnings,
    int RequestedRows,
    int MatchedRows);
