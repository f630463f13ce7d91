namespace WELVORO.Api.Models;

/// <summary>
/// A standalone alert as its owner defines it: the market and symbol it watches, the price
/// condition it fires on and the channels it notifies; the stored alert adds its run-time state.
/// </summary>
public record StandaloneAlertDefinition
{
    public string Id { get; init; } = "";
    public string Market { get; init; } = "";
    public string Symbol { get; init; } = "";
    public string Timeframe { get; init; } = "";

    /// <summary>One of <see cref="StandaloneAlertConditions"/>.</summary>
    public string Condition { get; init; } = "";

    public decimal? Threshold { get; init; }

    /// <summary>The notification channels (telegram, discord) a trigger is sent to.</summary>
    public List<string> Channels { get; init; } = [];
}

/// <summary>The price conditions a standalone alert fires on.</summary>
public static class StandaloneAlertConditions
{
    public const string PriceAbove = "price_above";
    public const string PriceBelow = "price_below";
    public const string CrossesAbove = "crosses_above";
    public const string CrossesBelow = "crosses_below";

    public static readonly IReadOnlyList<string> All = [PriceAbove, PriceBelow, CrossesAbove, CrossesBelow];
}
