namespace WELVORO.Core.Futures;

/// <summary>
/// Adjustment is stored as given, not derived from the two prices. Record equality also compares
/// the init-only members below.
/// </summary>
public sealed record FuturesRollEvent(
    DateTime RollTimeUtc, string FromSymbol, string ToSymbol,
    decimal FromPrice, decimal ToPrice, decimal Adjustment)
{
    /// <summary>
    /// Null when no source was recorded.
    /// </summary>
    public string? OffsetSource { get; init; }
    /// <summary>
    /// Null unless frozen; the UTC in the name is not enforced by DateTime's Kind.
    /// </summary>
    public DateTime? OffsetFrozenAtUtc { get; init; }
    /// <summary>
    /// Defaults to false when omitted.
    /// </summary>
    public bool RollDateOverridden { get; init; }
}

/// <summary>
/// One futures root's contract metadata (point value, tick size, listed months).
/// </summary>
public sealed record FuturesProduct(
    string Root,
    string Exchange,
    string Description,
    decimal PointValue,
    decimal TickSize,
    string ListedMonthCodes,
    string TradingHoursId,
    FuturesProductFamily Family,
    string Currency = "USD")
{
    /// <summary>Value of one tick.</summary>
    public decimal TickValue => PointValue * TickSize;

    /// <summary>Decimal places in prices on this contract's tick grid.</summary>
    public int PriceDigits => FuturesSymbology.DigitsForTick(TickSize);

    /// <summary>The month (1..12) of each listed contract code, ascending.</summary>
    public IReadOnlyList<int> ListedMonths => ListedMonthCodes
        .Select(c => FuturesSymbology.TryGetMonth(c, out int m) ? m : 0)
        .Where(m => m > 0)
        .Order()
        .ToArray();

    /// <summary>True when <paramref name="month"/> (1..12) carries a listed contract.</summary>
    public bool IsListedMonth(int month)
        => month is >= 1 and <= 12 && ListedMonthCodes.Contains(FuturesSymbology.MonthCode(month), StringComparison.Ordinal);
}
