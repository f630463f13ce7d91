namespace WELVORO.Api.Models;

/// <summary>An indicator an algorithm declares, offered as an alert source.</summary>
public sealed record AlgorithmIndicatorInfo
{
    public string Key { get; init; } = string.Empty;

    public string Type { get; init; } = string.Empty;

    public string PanelId { get; init; } = "main";

    public int? Period { get; init; }

    public bool IsReplaySignal { get; init; }
}
