using WELVORO.Api.Models;

namespace Analytics.Series;

/// <summary>The range's values as the optimization engines draw candidates from them.</summary>
internal static partial class RangeValues
{
    /// <summary>How many values the range holds (its discrete values, or its Min/Max/Step grid).</summary>
    internal static long CountCandidates(ParameterRange range) => GetCount(range);

    /// <summary>The value at an index of the range, as <see cref="CountCandidates"/> counts them.</summary>
    internal static object ValueAt(ParameterRange range, long index) => GetValue(range, index);

    /// <summary>
    /// An evenly spaced sample of the whole range, both ends included, at most
    /// <paramref name="points"/> values (never fewer than two when the range has them).
    /// </summary>
    internal static List<object> SampleGrid(ParameterRange range, int points)
    {
        var count = GetCount(range);
        if (count <= 0)
            return new List<object>();
        return SampleValues(range, points, 0L, count - 1L);
    }
}
