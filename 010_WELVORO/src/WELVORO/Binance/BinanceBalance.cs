namespace WELVORO.Binance;

/// <summary>Balance entry for a single asset.</summary>
public sealed record BinanceBalance(string Asset, decimal Free, decimal Locked)
{
    /// <summary>Total holding (free + locked).</summary>
    public decimal Total => Free + Locked;

    /// <summary>Reads one entry of the account's balances array.</summary>
    public static BinanceBalance FromElement(System.Text.Json.JsonElement element) =>
        new(App.Serialization.JsonElementExtensions.GetStringProperty(element, "asset"),
            App.Serialization.JsonElementExtensions.GetDecimalProperty(element, "free"),
            App.Serialization.JsonElementExtensions.GetDecimalProperty(element, "locked"));
}
