namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Broker protection order state.
/// </summary>
/// <param name="OrderId">cTrader order identifier.</param>
/// <param name="SymbolId">cTrader symbol identifier.</param>
/// <param name="IsBuy">True when the protected position side is buy.</param>
/// <param name="Volume">Protected cTrader volume.</param>
/// <param name="StopPrice">Optional stop-loss price.</param>
/// <param name="LimitPrice">Optional take-profit price.</param>
/// <param name="ParentOrderId">Optional parent order identifier.</param>
/// <param name="AlgorithmBracket">True when target-only volume already carries account-level broker protection.</param>
public sealed record LiveBrokerProtectionOrder(
    long OrderId,
    long SymbolId,
    bool IsBuy,
    long Volume,
    decimal? StopPrice,
    decimal? LimitPrice,
    long? ParentOrderId,
    bool AlgorithmBracket = false);
