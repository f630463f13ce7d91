using System.Globalization;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public static partial class ManualForwardReportBuilder
{
    private static decimal PnlOf(TradeDto trade) => trade.Pnl;

    internal static bool IsBuy(TradeDto trade) =>
        trade.Direction.Equals("Buy", StringComparison.OrdinalIgnoreCase) || trade.Direction.Equals("Long", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Signals with a strategy, bucketed by symbol ignoring case (an empty symbol is a bucket of its
    /// own), each bucket ascending by time; Index is the signal's place in the given list.
    /// </summary>
    private static SignalLookup BuildSignalLookup(IReadOnlyList<ManualForwardSignalDto> signals) => new()
    {
        SignalsBySymbol = signals
            .Select((signal, index) => (Signal: signal, Index: index))
            .Where(entry => !string.IsNullOrEmpty(entry.Signal.StrategyId))
            .GroupBy(entry => entry.Signal.Symbol ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderBy(entry => entry.Signal.TimestampUtc).ToArray(), StringComparer.OrdinalIgnoreCase)
    };

    private static string Fmt(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Fmt(decimal value, int decimals) => value.ToString("F" + decimals, CultureInfo.InvariantCulture);

    private static string Fmt(DateTime value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>One CSV field: empty for null, quoted when it holds a comma, quote or line break.</summary>
    private static string Fmt(object? value)
    {
        var text = value switch
        {
            null => string.Empty,
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };
        return text.IndexOfAny([',', '"', '\n', '\r']) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
