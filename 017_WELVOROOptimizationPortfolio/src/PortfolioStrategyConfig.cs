using System.Globalization;
using System.Text.Json;

namespace WELVORO.Optimization.Portfolio;

/// <summary>
/// A strategy's chosen parameters in a portfolio candidate, read by name. Allocation is the
/// strategy's Allocation parameter (the share of its capital it puts to work); a strategy without
/// one, or with a value that is no number, allocates 0.
/// </summary>
public sealed class PortfolioStrategyConfig(IReadOnlyDictionary<string, object> parameters)
{
    public double Allocation => parameters.TryGetValue(nameof(Allocation), out var value) ? value switch
    {
        JsonElement { ValueKind: JsonValueKind.Number } number => number.GetDouble(),
        JsonElement { ValueKind: JsonValueKind.String } text when double.TryParse(text.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
        IConvertible convertible and not string => convertible.ToDouble(CultureInfo.InvariantCulture),
        _ => 0d,
    } : 0d;
}
