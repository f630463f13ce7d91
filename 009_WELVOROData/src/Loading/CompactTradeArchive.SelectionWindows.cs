/*
 * Resolves a manifest's time windows, combines approved and unverified windows through
 * EnumerateWindowChain, checks manifests and window sets for consistency, and guards updates to
 * the current-partition pointer file. Several helpers build on GetSelectionWindowsOrDefault, which
 * clips the manifest's windows to its own range. Pointer restoration validates the bytes through
 * LegacyAsync before persisting them with an atomic file write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Diagnostics;
using WELVORO.Core;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    public static Task<CurrentSelection> ReadCurrentPartitionsAsync(string pointerPath, byte[] pointerBytes, CancellationToken ct = default)
        => LegacyAsync(pointerPath, pointerBytes, ct);

    public static async Task RestoreVerifiedCurrentPointerAsync(string pointerPath, byte[] pointerBytes, CancellationToken ct = default)
    {
        // The result is discarded; this call only serves as a check, so if it throws, the pointer
        // file is never written.
        await LegacyAsync(pointerPath, pointerBytes, ct).ConfigureAwait(false);
        await WriteFileAtomicallyAsync(pointerPath, pointerBytes, ct).ConfigureAwait(false);
    }

    private static IReadOnlyList<SelectionWindow> GetActiveWindows(Manifest manifest)
        => manifest.ActiveSelectionWindows ?? GetSelectionWindowsOrDefault(manifest);

    /// <summary>
    /// Falls back from the current list to the legacy list, then to an empty array, so callers
    /// never see null.
    /// </summary>
    private static IReadOnlyList<SelectionWindow> GetUnverifiedWindows(Manifest manifest)
        => manifest.UnverifiedSelectionWindows
            ?? manifest.LegacyUnverifiedSelectionWindows
            ?? Array.Empty<SelectionWindow>();

    private static IEnumerable<SelectionWindow> FlattenUnverifiedWindows(Manifest manifest)
    {
        var active = GetActiveWindows(manifest);
        var unverified = GetUnverifiedWindows(manifest);
        // With nothing unverified there is nothing to chain, so the active windows are returned
        // unchanged.
        if (unverified.Count == 0)
            return active;
        var windows = unverified.OrderBy(static w => w.StartUtc).ToList();
        return active.SelectMany(window => EnumerateWindowChain(window, windows));
    }
    private static List<SelectionWindow> MergeWindowsChronologically(Manifest manifest, List<SelectionWindow> selected)
    {
        var unverified = GetUnverifiedWindows(manifest);
        // If either side is empty, no chaining happens and the result is just the clipped approved
        // windows in start order.
        if (unverified.Count == 0 || selected.Count == 0)
        {
            return GetSelectionWindowsOrDefault(manifest).OrderBy(static window => window.StartUtc).ToList();
        }
        var otherWindows = unverified.SelectMany(window => EnumerateWindowChain(window, selected))
            .OrderBy(static window => window.StartUtc).ToList();
        return GetSelectionWindowsOrDefault(manifest).SelectMany(window => EnumerateWindowChain(window, otherWindows))
            .OrderBy(static window => window.StartUtc).ToList();
    }
    /// <summary>
    /// Despite the name, this is true only for a non-empty window with both ends of Utc kind that
    /// lies wholly inside an approved window with the same SecurityIdentity starting on the same calendar date.
    /// </summary>
    private static bool HasOverlappingWindow(Manifest manifest, SelectionWindow window)
        => window is not null && window.EndUtc > window.StartUtc && window.StartUtc.Kind == DateTimeKind.Utc && window.EndUtc.Kind == DateTimeKind.Utc
            && GetSelectionWindowsOrDefault(manifest).Any(approved => approved.SecurityIdentity == window.SecurityIdentity && approved.StartUtc.Date == window.StartUtc.Date && approved.StartUtc <= window.StartUtc && window.EndUtc <= approved.EndUtc);
    /// <summary>
    /// Sorting first means only neighbouring pairs need comparing. Touching windows do not count:
    /// [1,3) and [3,5) gives 3 &lt; 3, false, while [1,3) and [2,4) gives 2 &lt; 3, true. Zero or
    /// one window yields false.
    /// </summary>
    private static bool HasOverlappingWindows(IEnumerable<SelectionWindow> selected)
    {
        var ordered = selected.OrderBy(static window => window.StartUtc).ToArray();
        return ordered.Zip(ordered.Skip(1)).Any(static pair => pair.Second.StartUtc < pair.First.EndUtc);
    }
    /// <summary>
    /// A null list yields one window spanning the whole manifest range, but an empty non-null list
    /// yields an empty array.
    /// </summary>
    private static IReadOnlyList<SelectionWindow> GetSelectionWindowsOrDefault(Manifest manifest)
    {
        var windows = manifest.SelectionWindows;
        if (windows is null)
        {
            return [new SelectionWindow(manifest.StartUtc, manifest.EndUtc, StringTable.GetCachedString633())];
        }
        // Keeps windows that strictly intersect the manifest range and clips them to it. For a
        // range of 09:00–17:00, a window of 08:00–10:00 becomes 09:00–10:00, while 17:00–18:00 is
        // dropped.
        return windows
            .Where(window => window.StartUtc < manifest.EndUtc && manifest.StartUtc < window.EndUtc)
            .Select(window => new SelectionWindow(
                window.StartUtc < manifest.StartUtc ? manifest.StartUtc : window.StartUtc,
                window.EndUtc > manifest.EndUtc ? manifest.EndUtc : window.EndUtc,
                window.SecurityIdentity))
            .ToArray();
    }

    /// <summary>
    /// Throws InvalidDataException if symbol, start or end differ.
    /// </summary>
    private static void EnsureSameSymbolAndRange(Manifest certification, Manifest destination)
    {
        if (certification.Symbol != destination.Symbol || certification.StartUtc != destination.StartUtc || certification.EndUtc != destination.EndUtc)
        {
            throw new InvalidDataException(StringTable.GetCachedString634());
        }
    }
    private static string CombineWithSuffix(string directory, string id) => Path.Combine(directory, id + StringTable.GetCachedString635());
    /// <summary>
    /// The lock is taken across processes and is keyed by the pointer path.
    /// </summary>
    private static ValueTask<CrossProcessFileLock> AcquireLockAsync(string pointerPath, CancellationToken ct) =>
        CrossProcessFileLock.AcquireAsync(pointerPath, StringTable.GetCachedString636(), ct);


    /// <summary>
    /// The callback writes the whole buffer to the stream the writer supplies, passing on the
    /// writer's token.
    /// </summary>
    private static Task WriteFileAtomicallyAsync(string path, byte[] bytes, CancellationToken ct) => AmmbAtomicFileWriter.WriteAsync(path, async (stream, token) => await stream.WriteAsync(bytes, token), ct);
}
