namespace WELVORO.Binance;

/// <summary>Balance entry for a single asset.</summary>
public sealed record BinanceBalance(string Asset, decimal Free, decimal Locked)
{
    /// <summary>Total holding (free + locked).</summary>
    public decimal Total => Free + Locked;
}
