using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

/// <summary>Recent bars of one screener row; Error is set instead when they cannot be read.</summary>
public sealed record ScreenerRowBarsResponse
{
    public List<Bar> Bars { get; init; } = [];
    public string? Error { get; init; }
}
