namespace WELVORO.Simulation.Models;

/// <summary>
/// The asset-class names a simulated instrument of a backtest request takes.
/// </summary>
public static class AssetClass
{
    public const string CryptocurrencyUsdt = "CryptocurrencyUsdt";
}
