/*
 * Serves one part of a partial data service. It fetches aggregate bars for a symbol by splitting a
 * UTC range into windows of at most 43200 seconds, all sharing one coverage recorder. It loads an
 * upper-cased, sorted symbol list from a CSV file under the archive root and rejects malformed
 * files. It fetches trade ticks from flat files or the detailed request path, depending on
 * configuration.
 */
using WELVORO.Massive.Models;
using Messages = Resources.Messages;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    #region [http api request]

    private async Task<List<MassiveAggregateBar>> GetAggregateBarsAsync(string symbol, DateTime fromUtc, DateTime toUtc, CoverageRecorder coverageRecorder, CancellationToken cancellationToken)
    {
        var endSeconds = toUtc.Ticks / TimeSpan.TicksPerSecond;
        // A null recorder is replaced once here, so every chunk reports into the same recorder.
        var coverage = coverageRecorder ?? new CoverageRecorder(symbol);
        var bars = new List<MassiveAggregateBar>();
        for (var chunkStartUtc = fromUtc; ;)
        {
            var chunkStartSeconds = chunkStartUtc.Ticks / TimeSpan.TicksPerSecond;
            // Example: a range from 0 s to 100000 s gives chunks starting at 0 and 43200 with
            // limit 43200, then one starting at 86400 whose difference 13600 is below 43200, so
            // its limit is 13601 and it ends at toUtc.
            var chunkLimit = (int)Math.Min(43200L, endSeconds - chunkStartSeconds + 1);
            var reachedTargetEnd = endSeconds - chunkStartSeconds < 43200L;
            // A non-final chunk ends one tick before the next whole-second boundary, so it covers
            // exactly chunkLimit seconds.
            var chunkEndUtc = reachedTargetEnd ? toUtc : new DateTime((chunkStartSeconds + chunkLimit) * TimeSpan.TicksPerSecond - 1, DateTimeKind.Utc);
            bars.AddRange(await GetAggregateBarsDetailedAsync(symbol, Messages.Lu(), chunkStartUtc, chunkEndUtc, cancellationToken, 1, false, false, coverage, chunkLimit).ConfigureAwait(false));
            if (reachedTargetEnd)
                return bars;
            // Starting one tick after the previous end keeps chunks from overlapping.
            chunkStartUtc = chunkEndUtc.AddTicks(1);
        }
    }

    #endregion

    #region [important loader]

    /// <summary>
    /// Returns null when the file is absent; any other defect, such as an empty header, missing
    /// column, short row, blank symbol, no rows or duplicates, throws InvalidDataException.
    /// </summary>
    private async Task<IReadOnlyList<string>> ListTickerSymbolsAsync(CancellationToken cancellationToken)
    {
        var filePath = Path.Combine(archiveRoot, Messages.BP(), Messages.LU());
        if (!File.Exists(filePath))
            return null;

        var symbols = new List<string>();
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var reader = new StreamReader(stream);
        var headerLine = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(headerLine))
            throw new InvalidDataException($"{Messages.mJ()}{filePath}{Messages.mj()}");
        var headers = BuildHeaderIndex(SplitCsvFields(headerLine));
        // Either of two header names is accepted, and a negative index means neither was found.
        var headerIndex = FindColumnIndex(headers, [Messages.r(), Messages.Bw()]);
        if (headerIndex < 0)
            throw new InvalidDataException($"{Messages.mJ()}{filePath}{Messages.mK()}");

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line == null) break;
            if (string.IsNullOrWhiteSpace(line)) continue;
            var values = SplitCsvFields(line);
            if (headerIndex >= values.Count)
                throw new InvalidDataException($"{Messages.mJ()}{filePath}{Messages.mk()}");
            var symbol = values[headerIndex].Trim();
            if (string.IsNullOrWhiteSpace(symbol))
                throw new InvalidDataException($"{Messages.mJ()}{filePath}{Messages.mL()}");
            symbols.Add(symbol.ToUpperInvariant());
        }

        if (symbols.Count == 0)
            throw new InvalidDataException($"{Messages.mJ()}{filePath}{Messages.ml()}");
        // Duplicates are compared ignoring case, so differently cased repeats of a symbol are
        // rejected.
        if (symbols.Distinct(StringComparer.OrdinalIgnoreCase).Count() != symbols.Count)
            throw new InvalidDataException($"{Messages.mJ()}{filePath}{Messages.mM()}");

        return symbols.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    #endregion

    private async Task<List<MassiveTradeTick>> GetTradeTicksPreferringFlatFilesAsync(string symbol, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken)
    {
        (fromUtc, toUtc) = NormalizeUtcRange(fromUtc, toUtc, Messages.Ie());
        // Flat files are used only when they are preferred and a flat-file client exists;
        // otherwise the detailed request path is taken.
        if (configuration.PreferFlatFiles && FlatFileClient != null)
            return await FetchTradeTicksAsync(symbol, fromUtc, toUtc, cancellationToken).ConfigureAwait(false);
        return await GetTradeTicksDetailedAsync(symbol, fromUtc, toUtc, cancellationToken, false, false).ConfigureAwait(false);
    }
}
