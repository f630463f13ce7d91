namespace WELVORO.Api.Models;

/// <summary>The settings of one trading account to save.</summary>
public sealed class TradingAccountSettingsUpdateRequest
{
    public bool OneClickEnabled { get; init; }
}
