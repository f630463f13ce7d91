using System.Text.RegularExpressions;

namespace Validation;

internal static partial class SimulationMarketResolver
{
    /// <summary>The random simulation market: the prefix, then a signed whole seed.</summary>
    [GeneratedRegex("^" + SimulationRandomPrefix + "([+-]?[0-9]+)$", RegexOptions.CultureInvariant)]
    private static partial Regex SimulationRandomRegex();
}
