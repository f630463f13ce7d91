namespace WELVORO.Api.Models;

/// <summary>The fill style a declared instrument would be backtested with, shown in the instruments preview.</summary>
public sealed record InstrumentFillStylePreview;
