using WELVORO.Screener.Models;

namespace WELVORO.Api.Models;

/// <summary>A screener to run in a new manual-forward session; Bindings maps a row id to the strategy whose bars feed it.</summary>
public sealed record ManualForwardScreenerRequest
{
    public string ScreenerId { get; init; } = string.Empty;
    public required ScreenerConfig Config { get; init; }
    public Dictionary<string, string> Bindings { get; init; } = [];
}
