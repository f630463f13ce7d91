using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

/// <summary>
/// Record: two previews compare equal when all their member values are equal.
/// </summary>
public sealed record DeclaredInstrumentsPreviewResponse(
    List<BacktestInstrumentRequest> Instruments,
    IReadOnlyList<string> Dictionaries,
    List<InstrumentFillStylePreview> InstrumentFillStyles,
    string? ResolutionMessage = null,
    string? ResolutionSource = null,
    int? DeclaredInstrumentCount = null);
