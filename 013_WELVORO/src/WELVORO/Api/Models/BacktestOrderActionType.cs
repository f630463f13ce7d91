namespace WELVORO.Api.Models;

/// <summary>The kind of order a manual order action places.</summary>
public enum BacktestOrderActionType
{
    MarketBuy
}
