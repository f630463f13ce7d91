namespace WELVORO.Api.Models;

/// <summary>The saved fill style of each asset class, keyed by the asset class's name.</summary>
public sealed record BacktestFillStyleSettingsDto
{
    public Dictionary<string, string>? Defaults { get; init; }
}
