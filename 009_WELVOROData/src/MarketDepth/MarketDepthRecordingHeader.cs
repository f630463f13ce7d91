namespace WELVORO.Data.MarketDepth;

/// <summary>
/// Immutable header metadata describing a compressed market-depth recording.
/// </summary>
public sealed record MarketDepthRecordingHeader
{
    /// <summary>
    /// Gets the integer scale used to encode decimal sizes as integers.
    /// </summary>
    public long SizeScale { get; init; } = 1;

    /// <summary>
    /// Gets the recorded market-data provider identifier.
    /// </summary>
    public required string Provider { get; init; }

    /// <summary>
    /// Gets the recorded market-data symbol.
    /// </summary>
    public required string Symbol { get; init; }

    /// <summary>
    /// Gets the integer scale used to encode decimal prices as integers.
    /// </summary>
    public required int PriceScale { get; init; }

    /// <summary>
    /// Gets the optional contract tick size.
    /// </summary>
    public decimal? TickSize { get; init; }

    /// <summary>
    /// Gets the maximum number of levels retained per side.
    /// </summary>
    public required int Levels { get; init; }

    /// <summary>
    /// Gets the source market-data date.
    /// </summary>
    public required DateOnly Date { get; init; }

    /// <summary>
    /// Gets the UTC file creation timestamp in Unix milliseconds.
    /// </summary>
    public long CreatedUnixMilliseconds { get; init; }
}
