namespace WELVORO.InteractiveBrokers;

/// <summary>
/// The contract kind that extended-hours rules apply to: MarketClock compares a contract's
/// security type and currency against these.
/// </summary>
internal static class InteractiveBrokersOrderCapabilities
{
    public const string StockSecurityType = "STK";

    public const string UsDollarCurrency = "USD";
}
