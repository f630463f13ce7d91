namespace WELVORO.Engine;

/// <summary>
/// One open trade's state, captured while quotes were invalid, so its size and protective levels
/// stay visible even though drawdown was not measured then. Callers must set ObservedAtUtc,
/// TradeId, Direction and Quantity in the object initializer, or the code will not compile.
/// EntryOrderId, PositionId, StopLoss and TakeProfit stay null when the trade had none to record.
/// Direction and Quantity are stored as given, with no check on the direction text or the sign of
/// the size. All members are value types or strings, so two snapshots with the same field values
/// compare equal under record equality.
/// </summary>
public sealed record TickQuoteExposureSnapshot
{
    /// <summary>
    /// UTC date/time when the open trade exposure was observed during the invalid quote interval.
    /// </summary>
    public required DateTime ObservedAtUtc { get; init; }

    /// <summary>
    /// Internal trade ID associated with the observed open exposure.
    /// </summary>
    public required long TradeId { get; init; }

    /// <summary>
    /// Current entry order ID linked to the trade exposure, if available.
    /// </summary>
    public long? EntryOrderId { get; init; }

    /// <summary>
    /// Current position ID linked to the trade exposure, if available.
    /// </summary>
    public long? PositionId { get; init; }

    /// <summary>
    /// Trade direction captured during the exposure window.
    /// </summary>
    public required string Direction { get; init; }

    /// <summary>
    /// Trade quantity captured during the exposure window.
    /// This preserves size visibility for suppressed drawdown impact windows.
    /// </summary>
    public required decimal Quantity { get; init; }

    /// <summary>
    /// Stop-loss setting on the trade when the window was observed, if present.
    /// </summary>
    public decimal? StopLoss { get; init; }

    /// <summary>
    /// Take-profit setting on the trade when the window was observed, if present.
    /// </summary>
    public decimal? TakeProfit { get; init; }
}

/// <summary>
/// Captures a contiguous suppression window where observed ask/bid prices were invalid.
/// This tells us the suppressed quote window between the bracketing valid quotes.
/// </summary>
public sealed record TickQuoteQualityInterval
{
    /// <summary>
    /// The last known valid quote timestamp before the invalid window.
    /// </summary>
    public DateTime? PreviousValidQuoteUtc { get; init; }

    /// <summary>
    /// First invalid quote timestamp inside the suppressed window.
    /// </summary>
    public required DateTime FirstInvalidQuoteUtc { get; init; }

    /// <summary>
    /// Last invalid quote timestamp inside the suppressed window.
    /// </summary>
    public required DateTime LastInvalidQuoteUtc { get; init; }

    /// <summary>
    /// Next valid quote timestamp after the invalid window, if the stream recovered.
    /// </summary>
    public DateTime? NextValidQuoteUtc { get; init; }

    /// <summary>
    /// Number of invalid ticks collapsed into this suppression window.
    /// </summary>
    public required long SkippedQuoteCount { get; init; }

    /// <summary>
    /// Exact invalid-quote reasons observed while suppressing the window.
    /// </summary>
    public required IReadOnlyList<string> Reasons { get; init; }

    /// <summary>
    /// Whether any trade exposure was simultaneously open while the stream was invalid.
    /// </summary>
    public required bool HadOpenExposure { get; init; }

    /// <summary>
    /// Whether any pending order was tracked while the stream was invalid.
    /// </summary>
    public required bool HadPendingOrders { get; init; }

    /// <summary>
    /// Pending order IDs that were simultaneously tracked while the stream was invalid.
    /// </summary>
    public IReadOnlyList<long> PendingOrderIds { get; init; } = Array.Empty<long>();

    /// <summary>
    /// Concrete open trade exposure observations captured while the stream remained invalid.
    /// This preserves which positions/trades were carrying size during the suppressed window.
    /// </summary>
    public IReadOnlyList<TickQuoteExposureSnapshot> ExposureSnapshots { get; init; } = Array.Empty<TickQuoteExposureSnapshot>();

    /// <summary>
    /// True when drawdown accounting may have missed risk because exposure existed during invalid quotes.
    /// </summary>
    public bool HasUnobservedDrawdown => HadOpenExposure;
}
