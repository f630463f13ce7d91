/*
 * Gathers the archived security windows of a symbol and reduces them to the part that falls inside
 * a requested period. FindMissingRangesAsync builds a range object and asks
 * GetSecurityWindowsAsync for all windows of the symbol. It keeps the windows that the range
 * overlaps, clips them to the range and merges them. GetSecurityWindowsAsync scans two archive
 * directories, parses cohort JSON files and, beside some of them, an outage ledger. It stores each
 * parsed file's windows in the shared ArchiveWindowCache, keyed by path, so unchanged files are
 * not read again on later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WELVORO.Data.Loading;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Returns the archived coverage windows of a symbol that overlap the requested
    /// period, clipped to it and merged.
    /// </summary>
    private async Task<IReadOnlyList<(DateTime, DateTime)>> FindMissingRangesAsync(
        string symbol,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken ct)
    {
        var range = new SecurityWindowSource
        {
            UpperBoundUtc = toUtc,
            LowerBoundUtc = fromUtc,
        };

        var windows = await GetSecurityWindowsAsync(symbol, ct).ConfigureAwait(false);

        // The second merge input is empty, so only the clipped archive windows take part in the
        // merge.
        return MergeTimeWindows(
            windows.Where(range.OverlapsRange).Select(range.ClipToRange).ToList(),
            Array.Empty<(DateTime, DateTime)>());
    }

    /// <summary>
    /// Collects the security windows of a symbol from the archived cohort files and,
    /// next to them, from the provider outage ledgers. Parsed files are cached by
    /// last write time and length.
    /// </summary>
    private async Task<IReadOnlyList<MassiveArchiveSecurityWindow>> GetSecurityWindowsAsync(
        string symbol,
        CancellationToken ct)
    {
        var symbolFilter = new SymbolWindowFilter { Label = symbol };
        var windows = new List<MassiveArchiveSecurityWindow>();
        // Both candidates sit under the same two archive subfolders and differ only in their last
        // segment.
        string[] candidatePaths =
        {
            Path.Combine(archiveRoot, Resources.Messages.bG(), Resources.Messages.bg(), Resources.Messages.bH()),
            Path.Combine(archiveRoot, Resources.Messages.bG(), Resources.Messages.bg(), Resources.Messages.lW()),
        };

        foreach (var candidatePath in candidatePaths)
        {
            // A missing candidate directory is skipped without error, so an empty archive yields
            // an empty list.
            if (!Directory.Exists(candidatePath)) continue;

            // For the candidate whose name matches, each subdirectory is joined with a fixed name
            // and only existing files are kept. Other candidates are listed by a file pattern.
            IEnumerable<string> files = Path.GetFileName(candidatePath) == Resources.Messages.bH()
                ? Directory.EnumerateDirectories(candidatePath)
                    .Select(DelegateCache.Instance.CombineWithLiteral)
                    .Where(File.Exists)
                : Directory.EnumerateFiles(candidatePath, Resources.Messages.lw());

            foreach (var file in files)
            {
                var fileInfo = new FileInfo(file);
                // A cached entry is reused only while both the last write time and the length
                // still match, and a change in either forces a re-read. Entries hold windows for
                // every symbol, so one parse also serves later calls for other symbols.
                if (!ArchiveWindowCache.TryGetValue(file, out var cached) ||
                    cached.Item1 != fileInfo.LastWriteTimeUtc ||
                    cached.Item2 != fileInfo.Length)
                {
                    var bytes = await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false);
                    // A JSON null document throws InvalidDataException naming the file, so nothing
                    // is cached for it.
                    var cohort = JsonSerializer.Deserialize<MassiveArchiveCohort>(bytes, jsonOptions)
                        ?? throw new InvalidDataException(string.Concat(Resources.Messages.Ny(), file, Resources.Messages.X()));
                    cached = (
                        fileInfo.LastWriteTimeUtc,
                        fileInfo.Length,
                        cohort.Windows.Where(DelegateCache.Instance.HasMatchingAvailability).ToArray());
                    ArchiveWindowCache[file] = cached;
                }

                // The symbol filter runs after the cache lookup, which keeps cached entries
                // independent of the symbol.
                windows.AddRange(cached.Item3.Where(symbolFilter.MatchesSymbol));

                var ledgerPath = Path.Combine(Path.GetDirectoryName(file)!, Resources.Messages.Nh());
                // A ledger is read only beside files with one specific name, and only when the
                // ledger file exists.
                if (Path.GetFileName(file) == Resources.Messages.Ki() && File.Exists(ledgerPath))
                {
                    var ledgerInfo = new FileInfo(ledgerPath);
                    // Freshness is judged by the ledger file's own stamp, although the windows
                    // come from LoadCohortAsync on the whole directory.
                    if (!ArchiveWindowCache.TryGetValue(ledgerPath, out var ledgerCached) ||
                        ledgerCached.Item1 != ledgerInfo.LastWriteTimeUtc ||
                        ledgerCached.Item2 != ledgerInfo.Length)
                    {
                        var outage = new ProviderOutageContext();
                        outage.Source = await LoadCohortAsync(Path.GetDirectoryName(file)!, ct).ConfigureAwait(false);
                        // A null load caches an empty array, so the directory is not loaded again
                        // until the ledger file changes.
                        ledgerCached = (
                            ledgerInfo.LastWriteTimeUtc,
                            ledgerInfo.Length,
                            outage.Source is null
                                ? Array.Empty<MassiveArchiveSecurityWindow>()
                                : outage.Source.Intervals
                                    .Where(DelegateCache.Instance.MatchesDataset)
                                    .Select(outage.ToSecurityWindow)
                                    .ToArray());
                        ArchiveWindowCache[ledgerPath] = ledgerCached;
                    }

                    windows.AddRange(ledgerCached.Item3.Where(symbolFilter.MatchesSymbolOrdinal));
                }
            }
        }

        // The windows are returned in enumeration order and may overlap, because merging is left
        // to the caller.
        return windows;
    }
}
