namespace WELVORO.Algorithms;

/// <summary>
/// Extension methods for <see cref="ChartIndicatorType"/> conversion.
/// </summary>
public static class ChartIndicatorTypeExtensions
{
    /// <summary>
    /// Convert a <see cref="ChartIndicatorType"/> to its string API representation.
    /// For <see cref="ChartIndicatorType.Custom"/>, returns the provided custom type string.
    /// </summary>
    public static string ToApiType(this ChartIndicatorType type, string? customType = null)
    {
        // Unknown enum values and Custom with a blank key both produce "custom".
        return type switch
        {
            ChartIndicatorType.Sma => "sma",
            ChartIndicatorType.Ema => "ema",
            ChartIndicatorType.BollingerBands => "bollinger_bands",
            ChartIndicatorType.Rsi => "rsi",
            ChartIndicatorType.Macd => "macd",
            ChartIndicatorType.PivotPoints => "pivot_points",
            ChartIndicatorType.Custom => string.IsNullOrWhiteSpace(customType) ? "custom" : customType.Trim(),
            _ => "custom"
        };
    }

    /// <summary>
    /// Parse a string API type to its corresponding <see cref="ChartIndicatorType"/>.
    /// Returns <see cref="ChartIndicatorType.Custom"/> when the value is unrecognized.
    /// </summary>
    public static ChartIndicatorType FromApiType(string rawType, out string? customType)
    {
        // A null rawType throws here. Matching is case-insensitive and accepts both spellings,
        // while ToApiType always emits the underscored form.
        var trimmed = rawType.Trim();
        customType = null;
        // Unrecognized input, including "custom" itself, keeps its trimmed original casing as the
        // custom key.
        return trimmed.ToLowerInvariant() switch
        {
            "sma" => ChartIndicatorType.Sma,
            "ema" => ChartIndicatorType.Ema,
            "bollingerbands" or "bollinger_bands" => ChartIndicatorType.BollingerBands,
            "rsi" => ChartIndicatorType.Rsi,
            "macd" => ChartIndicatorType.Macd,
            "pivotpoints" or "pivot_points" => ChartIndicatorType.PivotPoints,
            _ => Custom(trimmed, out customType)
        };
    }

    /// <summary>
    /// This helper lets a switch expression arm assign the out parameter.
    /// </summary>
    private static ChartIndicatorType Custom(string customTypeValue, out string? customType)
    {
        customType = customTypeValue;
        return ChartIndicatorType.Custom;
    }
}
