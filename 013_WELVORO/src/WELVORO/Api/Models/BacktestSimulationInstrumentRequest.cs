/*
 * Describes one instrument in a backtest simulation request. Data-annotation ranges bound its
 * quantities and bucket sizes, and its asset-class string decides whether it is treated as a
 * currency pair.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BacktestSimulationInstrumentRequest
{
    public required long WelvoroInstrumentId { get; init; }
    [Range(1, int.MaxValue)] public required int InteractiveBrokersConId { get; init; }
    [Range(typeof(decimal), "0.000001", "1000000000000")] public decimal Quantity { get; init; } = 1;
    [Range(typeof(decimal), "0.01", "100000000")] public decimal NotionalAmount { get; init; } = 10000;
    /// <summary>
    /// This and QuantityBucketSize have no initializer, so they start at 0, which is below their
    /// Range minimums. A caller must supply both for range validation to pass.
    /// </summary>
    [Range(typeof(decimal), "0.000001", "1000000")] public decimal PriceBucketSize { get; init; }
    [Range(typeof(decimal), "0.000000001", "1000000000")] public decimal QuantityBucketSize { get; init; }
    /// <summary>
    /// Only this exact default string maps to InstrumentClass.Currency, by case-sensitive
    /// comparison. Any other value yields Other.
    /// </summary>
    public string AssetClass { get; init; } = WELVORO.Simulation.Models.AssetClass.CryptocurrencyUsdt;

    /// <summary>The class an index backtest checks: a simulated cryptocurrency pair trades as a currency.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public InstrumentClass InstrumentClass =>
        AssetClass == WELVORO.Simulation.Models.AssetClass.CryptocurrencyUsdt ? InstrumentClass.Currency : InstrumentClass.Other;
}

/// <summary>Whether a simulated instrument trades as a currency pair.</summary>
public enum InstrumentClass
{
    Other,
    Currency,
}
