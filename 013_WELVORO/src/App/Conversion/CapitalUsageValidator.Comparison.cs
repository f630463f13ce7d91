using System.Text.Json;
using WELVORO.Engine;

namespace App.Conversion;

internal static partial class CapitalUsageValidator
{
    /// <summary>Two capital usage records are the same: both missing, or equal field by field.</summary>
    public static bool AreSame(BacktestCapitalUsageMetrics? left, BacktestCapitalUsageMetrics? right) =>
        left is null || right is null
            ? left is null && right is null
            : JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);
}
