/*
 * Declares two sealed records that carry data only and have no behaviour: one describes a single
 * roll of a continuous futures position, with contracts, prices, quantities, order ids and costs,
 * and the other describes a named chart indicator series, with its points and string maps.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// Record equality compares the List properties by reference, so two rolls with equal id contents
/// but separate list instances are not equal.
/// </summary>
public sealed record BacktestContinuousFuturesRollDto
{
    public string InstrumentId { get; init; }

    public string Symbol { get; init; }

    public string FromContract { get; init; }

    public string ToContract { get; init; }

    public DateTime RollTimeUtc { get; init; }

    public DateTime ExecutedAtUtc { get; init; }

    public string Handling { get; init; }

    public string Kind { get; init; }

    public string? AutoRoll { get; init; }

    public List<long> RollGroupIds { get; init; }

    public decimal FromPrice { get; init; }

    public decimal ToPrice { get; init; }

    public string AdjustmentMode { get; init; }

    public decimal Adjustment { get; init; }

    public decimal ClosedQuantity { get; init; }

    public decimal ReopenedQuantity { get; init; }

    public List<long> CloseOrderIds { get; init; }

    public List<long> ReopenOrderIds { get; init; }

    /// <summary>
    /// Unlike FromPrice and ToPrice, the two fill prices are nullable, so readers must handle a
    /// missing value.
    /// </summary>
    public decimal? CloseFillPrice { get; init; }

    public decimal? ReopenFillPrice { get; init; }

    public decimal Commission { get; init; }

    public decimal SpreadAndSlippageCost { get; init; }

    public string? Note { get; init; }
}

public sealed record ChartIndicatorSeriesDto
{
    /// <summary>
    /// Only Label is required, so the other non-nullable strings and collections stay null unless
    /// an object initializer sets them.
    /// </summary>
    public required string Label { get; init; }

    public string FullInstrumentIdentifier { get; init; }

    public string Symbol { get; init; }

    public string Timeframe { get; init; }

    public string IndicatorId { get; init; }

    public bool IsAggregationFromLowerTimeframe { get; init; }

    public List<ChartIndicatorPointDto> Points { get; init; }

    public Dictionary<string, List<ChartIndicatorPointDto>> Timestamps { get; init; }

    public Dictionary<string, string> Properties { get; init; }

    public Dictionary<string, string> Messages { get; init; }

    public List<string> PropertiesForAllBars { get; init; }

    public bool MessagesForAllBars { get; init; }

    public string? Period { get; init; }
}
