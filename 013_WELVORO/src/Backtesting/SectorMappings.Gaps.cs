using System.Collections.Frozen;
using System.Globalization;

namespace Backtesting;

/// <summary>The frozen SIC map, its builder step and the lookup that the sector classification calls.</summary>
internal static partial class SectorMappings
{
    private static readonly Lazy<FrozenDictionary<string, (string Id, string Name)>> Map = new(Create);

    /// <summary>
    /// The sector of a four-digit SIC code: the code's own entry, else its two-digit major group's;
    /// null when neither is mapped.
    /// </summary>
    internal static (string Id, string Name)? Lookup(string sicCode)
    {
        if (Map.Value.TryGetValue(sicCode, out var sector))
            return sector;
        return sicCode.Length >= 2 && Map.Value.TryGetValue(sicCode[..2], out sector) ? sector : null;
    }

    /// <summary>
    /// Maps each code of the list to the sector. The list holds codes separated by commas, each a
    /// single code or an inclusive range "from-to" whose ends have the same number of digits.
    /// </summary>
    private static void AddSector(string id, string name, string codes, Dictionary<string, (string, string)> map)
    {
        foreach (var entry in codes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bounds = entry.Split('-', StringSplitOptions.TrimEntries);
            int first = int.Parse(bounds[0], NumberStyles.None, CultureInfo.InvariantCulture);
            int last = bounds.Length > 1 ? int.Parse(bounds[1], NumberStyles.None, CultureInfo.InvariantCulture) : first;
            for (int code = first; code <= last; code++)
                map[code.ToString(CultureInfo.InvariantCulture).PadLeft(bounds[0].Length, '0')] = (id, name);
        }
    }
}
