namespace WELVORO.Api.Models;

/// <summary>A line of algorithm output as pushed to clients: its text, level, source and the bar time it belongs to.</summary>
public sealed class AlgoOutputWsMessage
{
    public string Type => "algoOutput";
    public string Message { get; init; } = string.Empty;
    public string Level { get; init; } = "info";
    public string? Source { get; init; }
    public DateTime? AlgoTimestamp { get; init; }
}
