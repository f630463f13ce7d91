/*
 * Narrows a receipt's selection windows to those that overlap one day's range and clamps them to
 * it. It then keeps each window that is confirmed either by a security date range gathered in
 * `pending` or, for non-direct transports, by `CheckSelectionAsync`. `SaveReceiptAsync` or
 * `SaveArchiveAsync` fill the shared `pending` and `entries` lists, so they must run before the
 * selection loop reads those lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.IO;
using System.Threading.Tasks;

using Archive;

namespace WELVORO.Massive;

public static partial class MassiveQuoteArchive
{
    private static async Task<List<SelectionWindow>> QuerySelectionWindowsAsync(
        string sourcePath,
        ArchiveManifest manifest,
        SourceReceipt receipt,
        string datasetName,
        DateTime date,
        CancellationToken cancellationToken)
    {
        var index = new ArchiveIndex();
        index.Archive = manifest;

        var sourceDirectory = Directory.GetParent(Path.GetFullPath(sourcePath));
        // The root is five directory levels above the source file's directory; if the path is too
        // shallow, a `Parent` comes back null and nothing is selected.
        DirectoryInfo root = sourceDirectory?.Parent?.Parent?.Parent?.Parent?.Parent;

        if (root == null || sourceDirectory == null)
        {
            return new List<SelectionWindow>();
        }

        string sha256 = receipt.Sha256;
        // The hash must be 64 hex characters, since it becomes part of the saved receipt's file
        // name.
        if (sha256 == null || !IsHex64(sha256))
        {
            return new List<SelectionWindow>();
        }

        string cohortDirectory = Path.Combine(root.FullName, Resources.Messages.bH(), datasetName);
        string dateKey = date.ToString(Resources.Messages.W(), CultureInfo.InvariantCulture);
        // The range is set before the filter below, which calls the index's `Overlaps` and
        // `Clamp`.
        index.Range = MassiveDataService.GetDayRange(date, Resources.Messages.bI());

        SelectionWindow[] windows = receipt.SelectionWindows
            .Where(index.Overlaps)
            .Select(index.Clamp)
            .ToArray();

        var pending = new List<SecurityDateRange>();
        bool isDirectTransport = (receipt.Transport == Resources.Messages.bK());

        // Shortcut: with a non-direct transport, exactly one window and stored records, that
        // clamped window is returned without saving or checking.
        if (!isDirectTransport && windows.Length == 1 && receipt.StoredRecords > 0)
        {
            return new List<SelectionWindow> { windows[0] };
        }

        List<DayEntry> entries = new List<DayEntry>();

        // A direct transport whose object key doesn't match leaves `pending` empty, and
        // `CheckSelectionAsync` is skipped, so no window is selected.
        if (isDirectTransport && receipt.ObjectKey == Resources.Messages.nT() + dateKey)
        {
            await SaveReceiptAsync(
                Path.Combine(
                    cohortDirectory,
                    Resources.Messages.ns(),
                    Resources.Messages.bI(),
                    dateKey + Resources.Messages.BR() + sha256 + Resources.Messages.Br()),
                sha256,
                true,
                date,
                datasetName,
                pending,
                cancellationToken).ConfigureAwait(false);
        }
        else if (!isDirectTransport)
        {
            await SaveArchiveAsync(
                root.FullName,
                cohortDirectory,
                sourceDirectory.FullName,
                dateKey,
                index.Archive,
                receipt,
                datasetName,
                date,
                entries,
                pending,
                cancellationToken).ConfigureAwait(false);
        }

        var results = new List<SelectionWindow>();

        // This entry is added after `SaveArchiveAsync`, so it follows any entries that call added.
        if (!isDirectTransport && receipt.StoredRecords > 0)
        {
            entries.Add(new DayEntry(index.Archive.StartUtc, index.Archive.Blocks));
        }

        foreach (SelectionWindow window in windows)
        {
            var cursor = new ArchiveCursor();
            cursor.RangeFilter = index;
            cursor.Window = window;

            // Because `||` short-circuits, `CheckSelectionAsync` is awaited only when no pending
            // range matches and the transport isn't direct.
            bool selected = pending.Any(cursor.Matches)
                || (!isDirectTransport
                    && await CheckSelectionAsync(
                        root.FullName,
                        index.Archive.Symbol,
                        receipt,
                        entries,
                        cursor.Window,
                        cancellationToken).ConfigureAwait(false));

            if (selected)
            {
                // Results keep the order of `windows`.
                results.Add(cursor.Window);
            }
        }

        return results;
    }
}
