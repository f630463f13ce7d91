namespace WELVORO.Api.Models;

/// <summary>Tells connected terminals that a chart drawing was saved or deleted.</summary>
public sealed class ChartDrawingChangedWsMessage
{
    public string Type => "chartDrawingChanged";
    public ChartDrawingRecord Drawing { get; init; } = new();
}
