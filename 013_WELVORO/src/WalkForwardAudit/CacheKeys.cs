/*
 * Builds a cache key string from a name and its numeric parameters, so that equal inputs give the
 * same key regardless of dictionary order or culture.
 */
using System.Globalization;

namespace WalkForwardAudit;

internal static partial class CacheKeys
{
    private static string BuildParametersKey(string name, IReadOnlyDictionary<string, double> parameters)
    {
        string normalizedName = NormalizeName(name);
        if (normalizedName == Localization.Messages.BwY())
        {
            return Localization.Messages.BXg();
        }

        var normalized = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach ((string key, double value) in parameters.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            // When two keys normalize to the same name, the value from the ordinally later
            // original key overwrites the earlier one.
            normalized[NormalizeParameterName(key)] = value;
        }

        // "R" with the invariant culture gives a culture-independent, round-trippable number. For
        // example, parameters {b: 2, a: 1.5} yield a=1.5,b=2 after the name and separator.
        return normalizedName + Localization.Messages.pA() + string.Join(',',
            normalized
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Key + "=" + pair.Value.ToString("R", CultureInfo.InvariantCulture)));
    }
}
