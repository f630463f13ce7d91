namespace WELVORO.Api.Models;

/// <summary>One group of symbols a UI market screener opens with.</summary>
public sealed record UiMarketScreenerSymbolGroupRequest
{
    public string? GroupId { get; init; }
    public string? Title { get; init; }
    public List<string>? Symbols { get; init; }
}

/// <summary>The chart template a UI market screener opens its charts with, by id.</summary>
public sealed record UiChartTemplateRequest(string? TemplateId = null);
