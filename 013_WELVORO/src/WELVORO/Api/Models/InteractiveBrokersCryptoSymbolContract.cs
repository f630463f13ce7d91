namespace WELVORO.Api.Models;

/// <summary>
/// Represents an available IBKR crypto instrument and its trading constraints.
/// </summary>
public sealed record InteractiveBrokersCryptoSymbolContract
{
    /// <summary>
    /// Cryptocurrency symbol (e.g., <c>BTC</c>, <c>ETH</c>).
    /// </summary>
    public string Symbol { get; init; } = string.Empty;

    /// <summary>
    /// Cryptocurrency trading pair (e.g., <c>BTCUSD</c>, <c>BTC.USD</c>).
    /// </summary>
    public string Pair { get; init; } = string.Empty;

    /// <summary>
    /// Minimum order size for this cryptocurrency instrument.
    /// </summary>
    public decimal MinOrderSize { get; init; }

    /// <summary>
    /// Required quantity step for order precision (e.g., 0.00000001 for Bitcoin).
    /// </summary>
    public decimal QuantityStep { get; init; }

    /// <summary>
    /// Instrument description from IBKR (e.g., "Bitcoin", "Ethereum").
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Asset class from IBKR taxonomy (typically <c>"CRYPTO"</c>).
    /// </summary>
    public string? AssetClass { get; init; }

    /// <summary>
    /// Base asset symbol for the cryptocurrency pair.
    /// </summary>
    public string? BaseAsset { get; init; }

    /// <summary>
    /// Quote asset symbol for the cryptocurrency pair.
    /// </summary>
    public string? QuoteAsset { get; init; }

    /// <summary>
    /// Comma-delimited exchanges where this crypto instrument trades.
    /// </summary>
    public string? Exchanges { get; init; }

    /// <summary>
    /// Market identifier for this crypto instrument in IBKR taxonomy.
    /// </summary>
    public string? Market { get; init; }
}
