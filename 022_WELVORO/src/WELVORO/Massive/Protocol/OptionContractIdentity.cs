namespace WELVORO.Massive.Protocol.Massive;

/// <summary>
/// Names reserved by the option-contract store, which a stock ticker may not take.
/// </summary>
internal static class OptionContractIdentity
{
    /// <summary>The name of the store's market-wide root document.</summary>
    internal const string MarketRootDocument = "_MARKET";
}
