using WELVORO.Api.Models;

namespace WELVORO.Api.Services.Instruments;

public sealed partial class InstrumentGroupImportService
{
    private static readonly char[] Delimiters = [',', ';', '\t', '|'];

    /// <summary>
    /// Reads the CSV's rows and adds their symbols, in the request's market, to the group (a new one
    /// when CreateNew, else the stored one, or a new one when none is stored). Rows with no symbol are
    /// skipped and reported by line. ArgumentException for a request that cannot be imported.
    /// </summary>
    public Task<InstrumentGroupImportResponse> ImportAsync(InstrumentGroupImportRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.GroupId))
            throw new ArgumentException("A group id is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.Market))
            throw new ArgumentException("A market is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.Csv))
            throw new ArgumentException("The CSV is empty.", nameof(request));
        if (System.Text.Encoding.UTF8.GetByteCount(request.Csv) > MaximumCsvBytes)
            throw new ArgumentException($"The CSV is larger than {MaximumCsvBytes} bytes.", nameof(request));
        ct.ThrowIfCancellationRequested();

        var rows = ParseGroups(request.Csv).Rows;
        if (rows.Count > MaximumRows)
            throw new ArgumentException($"The CSV has more than {MaximumRows} rows.", nameof(request));
        var id = request.GroupId.Trim();
        var market = request.Market.Trim();
        var existedAtStart = !request.CreateNew && store.Get(id) is not null;
        var skipped = rows.Where(row => row.Symbol.Length == 0).Select(row => row.LineNumber).ToList();
        var added = 0;

        var group = store.SaveBuiltGroup(id, request.CreateNew, request.DryRun, current =>
        {
            if (existedAtStart && current is null)
                throw new InstrumentGroupDeletedDuringImportException(id);
            var members = current?.Members.ToList() ?? [];
            var keys = members.Select(InstrumentGroupStore.MemberKey).ToHashSet(StringComparer.Ordinal);
            foreach (var row in rows.Where(row => row.Symbol.Length > 0))
            {
                var member = new InstrumentRefDto { Market = market, Symbol = row.Symbol };
                if (keys.Add(InstrumentGroupStore.MemberKey(member)))
                {
                    members.Add(member);
                    added++;
                }
            }

            return new InstrumentGroupDto
            {
                Id = id,
                Name = string.IsNullOrWhiteSpace(request.Name) ? current?.Name ?? id : request.Name.Trim(),
                Description = current?.Description,
                Members = members,
                UpdatedAtUtc = DateTime.UtcNow
            };
        });

        return Task.FromResult(new InstrumentGroupImportResponse { Group = group, Added = added, SkippedLines = skipped, DryRun = request.DryRun });
    }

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
