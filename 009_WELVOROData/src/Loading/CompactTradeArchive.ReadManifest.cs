/*
 * Loads trade-archive metadata from disk and checks it against expected values. ReadManifestAsync
 * deserializes a manifest and validates it. ReadBytesAsync reads a file only if it is not a
 * reparse point and its hash matches the expected string. ReadCertificationFilesByDateAsync reads
 * verified source bytes and checks header fields against the manifest, trading day and cutoff
 * code, in either the current layout or an older one. It then collects selection windows and
 * writes them back onto the manifest, so the manifest object is mutated as shared state.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Collections;
using App.Text;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    internal static async Task<Manifest> ReadManifestAsync(
        string path,
        CancellationToken cancellationToken)
    {
        // FileShare.Read | FileShare.Delete lets other readers open the file, and lets it be
        // deleted or renamed while this stream is still open.
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete);

        // A JSON literal null deserializes to null and is turned into an exception here, so
        // callers never receive a null manifest and validation never sees one.
        Manifest manifest = await JsonSerializer.DeserializeAsync<Manifest>(
                                stream,
                                JsonOptions,
                                cancellationToken).ConfigureAwait(false)
                            ?? throw new InvalidDataException(message: StringTable.GetCachedString587());
        ValidateManifest(manifest);

        return manifest;
    }

    private static async Task<byte[]> ReadBytesAsync(
        string fullPath,
        string expected,
        CancellationToken cancellationToken)
    {
        try
        {
            // This check runs before any read, so a symbolic link or junction is refused instead
            // of followed.
            if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException(message: StringTable.LoadText1043());

            byte[] bytes = await ReadAllBytesAsync(fullPath, cancellationToken).ConfigureAwait(false);
            // Plain string equality, so the hash text must match the expected value exactly,
            // including case.
            if (Hash(bytes) != expected)
                throw new InvalidDataException(message: StringTable.LoadText1044());
            return bytes;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file is reported with the same message as a hash mismatch, so callers
            // handle one exception type for both.
            throw new InvalidDataException(message: StringTable.LoadText1044(), innerException: ex);
        }
    }

    private static async Task<IReadOnlyList<CertificationFile>> ReadCertificationFilesByDateAsync(
        string path,
        Manifest manifest,
        string cutoffCode,
        DateOnly tradingDay,
        bool currentFormat,
        CancellationToken cancellationToken)
    {
        byte[] bytes = await ReadVerifiedBytesAsync(
            path,
            manifest.SourceSha256,
            cancellationToken).ConfigureAwait(false);
        // With no bytes, no certification file is returned and the windows fall back to the
        // manifest's defaults.
        if (bytes == null)
        {
            manifest.LegacyUnverifiedSelectionWindows = GetSelectionWindowsOrDefault(manifest);
            return Array.Empty<CertificationFile>();
        }

        using JsonDocument document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        var windows = new List<SelectionWindow>();

        // Current layout: every header field must match and the entries property must be an array,
        // otherwise this throws instead of trying the older layout.
        if (currentFormat)
        {
            if (!HasStringProperty(root,
                    StringTable.LoadText1036(),
                    manifest.Generation)
                || !HasDateProperty(root,
                    StringTable.LoadText1026(),
                    tradingDay)
                || !HasStringProperty(root,
                    StringTable.LoadText1017(),
                    manifest.SourceObjectKey)
                || !HasStringProperty(root,
                    StringTable.GetCachedString594(),
                    manifest.Symbol)
                || !HasStringProperty(root,
                    StringTable.GetCachedString589(),
                    cutoffCode)
                || !root.TryGetProperty(StringTable.LoadText1032(), out var entries)
                || entries.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException(message: StringTable.LoadText1037());

            foreach (var file in entries.EnumerateArray())
            {
                // Only entries whose kind is a string contribute windows, and GetProperty throws
                // KeyNotFoundException if such an entry lacks the windows property.
                if (file.TryGetProperty(StringTable.LoadText1038(), out var kind)
                    && kind.ValueKind == JsonValueKind.String)
                    ReadSelectionWindows(file.GetProperty(StringTable.LoadText1039()), manifest, windows);
            }
        }
        else if (HasDateProperty(root,
                     StringTable.LoadText1040(),
                     tradingDay)
                 && HasStringProperty(root,
                     StringTable.LoadText1025(),
                     cutoffCode)
                 && HasStringProperty(root,
                     StringTable.GetCachedString595(),
                     StringTable.GetCachedString597()))
        {
            // A missing or non-array file list leaves the window list empty, but the certification
            // file is still returned.
            if (root.TryGetProperty(StringTable.LoadText1042(), out var files)
                && files.ValueKind == JsonValueKind.Array)
            {
                foreach (var file in files.EnumerateArray())
                {
                    // Entries for other symbols are skipped.
                    if (!HasStringProperty(file,
                            StringTable.Literal327(),
                            manifest.Symbol))
                        continue;
                    ReadSelectionWindows(file, manifest, windows);
                }
            }
        }
        else
        {
            // Reached when the older-layout header does not match the trading day, cutoff code or
            // expected marker.
            throw new InvalidDataException(message: StringTable.LoadText1041());
        }

        // Replaces any earlier windows rather than adding to them.
        manifest.LegacyUnverifiedSelectionWindows = windows;
        // On success, exactly one certification file is returned, carrying this path and the
        // manifest's source hash.
        return new SingleItemList<CertificationFile>(
            new CertificationFile(path, manifest.SourceSha256));
    }
}
