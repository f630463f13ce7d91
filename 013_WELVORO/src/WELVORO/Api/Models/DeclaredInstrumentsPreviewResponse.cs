/*
 * Describes a preview of an algorithm's declared instruments. The parameterless constructor starts
 * each collection empty and leaves the optional members null, so object initializers can build the
 * preview one member at a time.
 */
using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

public sealed record DeclaredInstrumentsPreviewResponse(
    List<BacktestInstrumentRequest> Instruments,
    IReadOnlyList<string> Dictionaries,
    List<InstrumentFillStylePreview> InstrumentFillStyles,
    string? ResolutionMessage = null,
    string? ResolutionSource = null,
    int? DeclaredInstrumentCount = null)
{
    /// <summary>A preview built member by member, as the backtest service builds it.</summary>
    public DeclaredInstrumentsPreviewResponse()
        : this([], [], [])
    {
    }

    /// <summary>
    /// Reads and writes InstrumentFillStyles under another name, so either name reaches the same
    /// list.
    /// </summary>
    public List<InstrumentFillStylePreview> FillStyles { get => InstrumentFillStyles; init => InstrumentFillStyles = value; }
    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = [];
    public string? SourceCode { get; init; }
    public string? SourcePath { get; init; }
    public int IndicatorHistoryDepth { get; init; }
}
