/*
 * Publishes a trade archive manifest. The manifest is read and parsed, its file name must equal
 * its generation plus a fixed suffix, and a manifest with no selection windows returns without
 * publishing. The certification read, against the manifest bytes' hash, and the manifest write
 * both run under one directory lock. Helpers yield the uncovered gaps of a window and read files
 * with a reparse-point check and an optional SHA-256 check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Concurrency;
using App.Text;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    public static async Task PublishManifestAsync(string manifestPath, CancellationToken cancellationToken)
    {
        var manifestBytes = await ReadAllBytesAsync(manifestPath, cancellationToken).ConfigureAwait(false);
        var manifest = ReadManifest(manifestBytes);
        if (Path.GetFileName(manifestPath) != manifest.Generation + StringTable.GetCachedString635()) throw new InvalidDataException(StringTable.LoadText1046());
        if (GetSelectionWindowsOrDefault(manifest).Count == 0) return;
        var directory = Path.GetDirectoryName(manifestPath);
        // The lock is disposed only when the method exits, so it still covers the write that
        // follows.
        using var fileLock = await AcquireLockAsync(directory, cancellationToken).ConfigureAwait(false);
        await ReadCertificationFilesAsync(manifestPath, Hash(manifestBytes), manifest, cancellationToken).ConfigureAwait(false);
        await WriteManifestAsync(directory, manifest, manifestBytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Yields the parts of window not covered by windows, which must be sorted by StartUtc for the
    /// early break. Example: window 0–10 with candidates 2–4 and 6–12 yields 0–2 and 4–6, then
    /// stops because the cursor reaches 12.
    /// </summary>
    private static IEnumerable<SelectionWindow> EnumerateWindowChain(SelectionWindow window, List<SelectionWindow> windows)
    {
        var cursor = window.StartUtc;
        foreach (var candidate in windows)
        {
            if (candidate.EndUtc <= cursor) continue;
            if (candidate.StartUtc >= window.EndUtc) break;
            if (candidate.StartUtc > cursor) yield return window with { StartUtc = cursor, EndUtc = candidate.StartUtc };
            cursor = candidate.EndUtc;
            if (cursor >= window.EndUtc) yield break;
        }
        if (window.EndUtc > cursor) yield return window with { StartUtc = cursor };
    }

    private static async Task<byte[]?> ReadVerifiedBytesAsync(string path, string? expectedSha256, CancellationToken cancellationToken)
    {
        try
        {
            // Symbolic links and junctions are rejected before any bytes are read.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException(StringTable.LoadText1047());
            var bytes = await ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if (expectedSha256 != null && Hash(bytes) != expectedSha256) throw new InvalidDataException(StringTable.LoadText1048());
            return bytes;
        }
        catch (Exception exception) when (exception is FileNotFoundException || exception is DirectoryNotFoundException)
        {
            // A missing file gives null, but a hash mismatch or any other error still throws.
            return null;
        }
    }
}
