namespace WELVORO.Api.Models;

/// <summary>One-click trading turned on or off for several accounts.</summary>
public sealed class TradingAccountOneClickBulkRequest
{
    public List<string> AccountIds { get; init; } = [];
    public bool OneClickEnabled { get; init; }
}
