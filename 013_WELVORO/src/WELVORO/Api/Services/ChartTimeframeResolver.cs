using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>Reads chart timeframe text ("Minute", "15m", "1h", "d", ...) as a timeframe.</summary>
public static class ChartTimeframeResolver
{
    public static bool TryParse(string? text, out Timeframe timeframe)
    {
        timeframe = default!;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            timeframe = Timeframe.Parse(text);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>Whether both texts read as the same timeframe; text that does not read matches nothing.</summary>
    public static bool AreEquivalent(string? left, string? right) =>
        TryParse(left, out var first) && TryParse(right, out var second) && first == second;
}
