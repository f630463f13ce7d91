using WELVORO.Core.Models;
using System;

namespace WELVORO.Core.Futures;

// ------------------------------------------------------------
// Roll Model - what happened during a roll and how it was adjusted
// ------------------------------------------------------------

/// <summary>
/// Represents a roll event with adjustment information
/// </summary>
public sealed record FuturesRollInfo
{
    /// <summary>
    /// The continuous symbol for which the roll occurred
    /// </summary>
    public required Symbol ContinuousSymbol { get; init; }

    /// <summary>
    /// The contract that was rolled from
    /// </summary>
    public required string FromContract { get; init; }

    /// <summary>
    /// The contract that was rolled to
    /// </summary>
    public required string ToContract { get; init; }

    /// <summary>
    /// The time when the roll occurred
    /// </summary>
    public required DateTime RollTimeUtc { get; init; }

    /// <summary>
    /// The price of the from contract at roll time
    /// </summary>
    public decimal FromPrice { get; init; }

    /// <summary>
    /// The price of the to contract at roll time
    /// </summary>
    public decimal ToPrice { get; init; }

    /// <summary>
    /// The adjustment mode applied for this roll
    /// </summary>
    public ContinuousContractAdjustment AdjustmentMode { get; init; }

    /// <summary>
    /// The adjustment value applied (offset for difference, multiplier for ratio)
    /// </summary>
    public required decimal Adjustment { get; init; }

    /// <summary>
    /// Whether this is a live roll or during backtest
    /// </summary>
    public bool IsLive { get; init; }

    /// <summary>
    /// The quantity that was rolled
    /// </summary>
    public decimal RolledQuantity { get; init; }

    /// <summary>
    /// Applies the adjustment to a price
    /// </summary>
    /// <param name="priceBeforeRoll">The price before the roll</param>
    /// <returns>The adjusted price</returns>
    public decimal AdjustPrice(decimal priceBeforeRoll)
    {
        // None ignores Adjustment entirely, whatever value it holds.
        if (AdjustmentMode == ContinuousContractAdjustment.None)
            return priceBeforeRoll;

        // Ratio mode scales the price, e.g. 100 with Adjustment 1.02 gives 102; an Adjustment of 0
        // here returns 0 for every price.
        if (AdjustmentMode == ContinuousContractAdjustment.BackAdjustedRatio)
            return priceBeforeRoll * Adjustment;

        // BackAdjustedDifference
        return priceBeforeRoll + Adjustment;
    }

    /// <summary>
    /// Initializes a new instance of the FuturesRollInfo class
    /// </summary>
    public FuturesRollInfo()
    {
        // Any mode other than None or BackAdjustedRatio falls through to addition, e.g. 100
        // with Adjustment 2.5 gives 102.5. The constructor body runs before object initializers,
        // so this default holds only when a caller doesn't set AdjustmentMode.
        AdjustmentMode = ContinuousContractAdjustment.BackAdjustedDifference; // Default
    }
}

/// <summary>
/// Represents prices for a roll calculation
/// </summary>
public sealed record FuturesRollPrices
{
    /// <summary>
    /// Initializes a new instance of the FuturesRollPrices record
    /// </summary>
    /// <param name="FromPrice">The price of the from contract</param>
    /// <param name="ToPrice">The price of the to contract</param>
    /// <param name="Source">The source of the offset calculation</param>
    /// <param name="Label">The label for the roll prices</param>
    /// <param name="PricedAtUtc">The time when prices were recorded</param>
    public FuturesRollPrices(decimal FromPrice, decimal ToPrice, FuturesRollOffsetSource Source, string Label, DateTime PricedAtUtc)
    {
        // Parameter order here matches Deconstruct, so a deconstructed value can be passed
        // straight back in. Label is stored without a null check.
        this.FromPrice = FromPrice;
        this.ToPrice = ToPrice;
        this.Source = Source;
        this.Label = Label;
        this.PricedAtUtc = PricedAtUtc;
    }

    /// <summary>
    /// Gets the price of the from contract
    /// </summary>
    public decimal FromPrice { get; init; }

    /// <summary>
    /// Gets the price of the to contract
    /// </summary>
    public decimal ToPrice { get; init; }

    /// <summary>
    /// Gets the source of the offset calculation
    /// </summary>
    public FuturesRollOffsetSource Source { get; init; }

    /// <summary>
    /// Gets the label for the roll prices
    /// </summary>
    public string Label { get; init; }

    /// <summary>
    /// Gets the time when prices were recorded
    /// </summary>
    public DateTime PricedAtUtc { get; init; }

    /// <summary>
    /// Gets the offset (ToPrice - FromPrice)
    /// </summary>
    public decimal Offset => ToPrice - FromPrice;

    /// <summary>
    /// Deconstructs this record into its individual components
    /// </summary>
    /// <param name="FromPrice">The from price component</param>
    /// <param name="ToPrice">The to price component</param>
    /// <param name="Source">The source component</param>
    /// <param name="Label">The label component</param>
    /// <param name="PricedAtUtc">The priced at time component</param>
    public void Deconstruct(out decimal FromPrice, out decimal ToPrice, out FuturesRollOffsetSource Source, out string Label, out DateTime PricedAtUtc)
    {
        // Offset is not an out parameter; it is recomputed from FromPrice and ToPrice on each
        // read. That keeps it in step after a with-expression, e.g. FromPrice 100 and ToPrice
        // 102.5 give 2.5.
        FromPrice = this.FromPrice;
        ToPrice = this.ToPrice;
        Source = this.Source;
        Label = this.Label;
        PricedAtUtc = this.PricedAtUtc;
    }
}
