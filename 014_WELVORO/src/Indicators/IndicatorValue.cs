namespace WELVORO.Indicators;

/// <summary>
/// Scalar indicator value with timestamp.
/// </summary>
public readonly record struct IndicatorValue(
    string IndicatorName,
    DateTime Timestamp,
    decimal Value);

/// <summary>
/// Multi-value indicator value (e.g., Bollinger Bands with upper/lower).
/// </summary>
public readonly record struct MultiIndicatorValue(
    string IndicatorName,
    DateTime Timestamp,
    IReadOnlyDictionary<string, decimal> Values);
