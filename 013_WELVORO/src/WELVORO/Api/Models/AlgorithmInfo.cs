namespace WELVORO.Api.Models;

/// <summary>An algorithm as the catalog lists it: its name and folder (the plugin it came from), description, parameters and declared indicators.</summary>
public sealed record AlgorithmInfo
{
    public string? Name { get; init; }
    public string? Description { get; init; }
    public string? Folder { get; init; }
    public string? Category { get; init; }
    /// <summary>Full name of the algorithm's type.</summary>
    public string? TypeName { get; init; }
    public List<ParameterInfo> Parameters { get; init; } = [];
    public List<AlgorithmIndicatorInfo> Indicators { get; init; } = [];
    public bool ConsumesMarketDepth { get; init; }
    public int IndicatorHistoryDepth { get; init; }
    public bool DeclaresReplaySignal { get; init; }
    public List<string> ReplaySignalOutputs { get; init; } = [];
    public List<AlgorithmDeclaredLineInfo> DeclaredLines { get; init; } = [];
    public string? DeclaredLinesText { get; init; }
}
