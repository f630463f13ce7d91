namespace WELVORO.Api.Services.Instruments;

public sealed partial class InstrumentGroupImportService
{
    private static readonly char[] Delimiters = [',', ';', '\t', '|'];

    /// <summary>The instrument rows read from an imported CSV, in file order.</summary>
    internal sealed record ParseResult(IReadOnlyList<ImportRow> Rows);

    /// <summary>The lowercased header names of the CSV.</summary>
    private struct ImportState
    {
        public List<string> Headers;
    }

    /// <summary>The fields of one data row.</summary>
    private struct RowState
    {
        public List<string> Values;
    }

    /// <summary>The delimiter that occurs most often in the first lines; a comma when none does.</summary>
    private static char DetectDelimiter(IEnumerable<string> lines)
    {
        var sample = lines.ToList();
        return Delimiters
            .Select(delimiter => (Delimiter: delimiter, Count: sample.Sum(line => line.Count(c => c == delimiter))))
            .Where(candidate => candidate.Count > 0)
            .OrderByDescending(candidate => candidate.Count)
            .Select(candidate => candidate.Delimiter)
            .DefaultIfEmpty(',')
            .First();
    }

    /// <summary>The column of the first header that is one of the names, or -1.</summary>
    private static int FindField(string[] names, ref ImportState state)
    {
        for (var index = 0; index < state.Headers.Count; index++)
        {
            if (names.Contains(state.Headers[index], StringComparer.OrdinalIgnoreCase))
                return index;
        }

        return -1;
    }

    /// <summary>A row's trimmed field; empty for a missing column or a placeholder value.</summary>
    private static string GetField(int index, ref RowState state)
    {
        if (index < 0 || index >= state.Values.Count)
            return string.Empty;
        var value = state.Values[index].Trim();
        return InvalidValues.Contains(value) ? string.Empty : value;
    }
}
