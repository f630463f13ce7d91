/*
 * Recognizes simulation markets. The input is trimmed and lowercased, then either equals the plain
 * simulation market or must match a pattern whose first group parses as an int seed.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Localization;

namespace Validation;

internal static partial class SimulationMarketResolver
{
    public const string SimulationMarker = "simulation";
    public const string SimulationRandomPrefix = "simulation-random-";

    public static bool TryParseMarket(string? market, out string normalizedMarket, out int? randomSeed)
    {
        // Outputs are set before any check, so a false return still leaves the default market and
        // a null seed.
        normalizedMarket = Messages.DefaultSimulationMarket();
        randomSeed = null;

        string? value = market?.Trim().ToLowerInvariant();
        if (value == Messages.SimulationMarket())
        {
            return true;
        }

        if (value == null)
        {
            return false;
        }

        Match match = SimulationRandomRegex().Match(value);
        // A group of "-42" yields seed -42. A number outside the int range fails TryParse, so the
        // method returns false.
        if (match is not { Success: true }
            || !int.TryParse(match.Groups[1].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int seed))
        {
            return false;
        }

        randomSeed = seed;
        normalizedMarket = Messages.RandomSimulationMarket();
        return true;
    }
}
