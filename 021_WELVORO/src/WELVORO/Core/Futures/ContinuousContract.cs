namespace WELVORO.Core.Futures;

using WELVORO.Core.Models;

/// <summary>
/// Continuous futures contract series obtained by splicing many delivery months.
/// </summary>
public sealed record ContinuousContractResult(
    IReadOnlyList<Bar> Bars,
    IReadOnlyList<FuturesRollEvent> Rolls,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Inputs for price adjustment at roll boundaries.
/// </summary>
public sealed record ContinuousRollPricingInputs
{
    /// <summary>
    /// Each pricing input is optional and may be null, so consumers must check before use.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<Bar>>? DailyBars { get; init; }
    public IReadOnlyDictionary<string, IReadOnlyList<Bar>>? IntradayBars { get; init; }
    /// <summary>
    /// The nullable decimal result lets the override return no value for a key.
    /// </summary>
    public Func<string, decimal?>? OffsetOverride { get; init; }
    public Func<string, string, DateTime, FuturesFrozenRollOffset>? FrozenOffset { get; init; }
}
