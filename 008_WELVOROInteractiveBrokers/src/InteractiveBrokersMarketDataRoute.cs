using WELVORO.Core.Models;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Immutable record holding the execution and data symbols, IB conids, asset class, currency,
/// source and provenance resolved for a single market-data request.
///
/// <para><see cref="Provenance"/> carries telemetry-only metadata.</para>
/// </summary>
public sealed record InteractiveBrokersMarketDataRoute(
    string ExecutionSymbol,
    long ExecutionConid,
    string DataSymbol,
    long DataConid,
    AssetClass AssetClass,
    string Currency,
    string Source,
    bool UsesUnderlying,
    string Provenance)
{
    /// <summary>
    /// IB security type for the execution contract — "STK", "CFD", or empty when not provided
    /// by the 9-arg constructor. Init-only; defaults to <see cref="string.Empty"/>.
    /// </summary>
    public string ExecutionSecurityType { get; init; } = string.Empty;

    /// <summary>
    /// IB security type for the data contract — "STK", "CFD", or empty when not provided
    /// by the 9-arg constructor. Init-only; defaults to <see cref="string.Empty"/>.
    /// </summary>
    public string DataSecurityType { get; init; } = string.Empty;

    /// <summary>
    /// IB price magnifier for the symbol. Init-only; defaults to <c>1m</c> (no price scaling).
    /// </summary>
    public decimal PriceMagnifier { get; init; } = 1m;
}
