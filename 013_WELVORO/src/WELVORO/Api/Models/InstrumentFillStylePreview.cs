namespace WELVORO.Api.Models;

/// <summary>The fill style a declared instrument would be backtested with, shown in the instruments preview.</summary>
public sealed record InstrumentFillStylePreview
{
    public string InstrumentId { get; init; } = string.Empty;
    public string FillStyle { get; init; } = string.Empty;
    public string FillStyleSource { get; init; } = string.Empty;
}
