/*
 * Finds NinjaTrader export parts and unpacks release ZIPs. FindParts walks a folder tree and
 * treats each directory holding an L1 .sqlite or .db file as one part, with its optional bars,
 * export.ini and L2.jsonl.gz files, then orders the parts by start time. ExtractZip streams
 * selected ZIP entries to disk, and OpenText opens plain or gzip text.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using App.Collections;

namespace WELVORO.Data.OrderFlow.Import;

/// <summary>Finds raw NinjaTrader parts and extracts large release ZIPs without loading entries into memory.</summary>
public static class NinjaTraderExportLayout
{
    /// <summary>
    /// Only ZIP entries with these extensions are extracted, compared case-insensitively; all other
    /// entries are skipped.
    /// </summary>
    private static readonly string[] ManagedExtensions = [".sqlite", ".db", ".ini", ".json", ".gz"];

    public static IReadOnlyList<NinjaTraderExportPart> FindParts(string folder)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Directory not found: '" + folder + "'.");

        var parts = new List<(long FromMilliseconds, NinjaTraderExportPart Part)>();
        // The root folder is visited first, then every subdirectory at any depth.
        foreach (var directory in new[] { folder }.Concat(Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories)))
        {
            var l1Path = Pick(directory, "L1");
            if (l1Path == null) continue;
            var part = new NinjaTraderExportPart(
                directory,
                l1Path,
                Pick(directory, "bars"),
                Find(directory, "export.ini"),
                Find(directory, "L2.jsonl.gz"));

            var manifest = NinjaTraderExportManifest.Read(part.ManifestPath);
            // The start time is the manifest's FromUtc when present, otherwise the earlier first
            // row of L1 or L2. A missing file yields long.MaxValue, so the other file wins, and a
            // part with neither sorts last.
            var fromMilliseconds = manifest.FromUtc is { } fromUtc
                ? NinjaTraderExportImporter.ToUnixMilliseconds(fromUtc)
                : Math.Min(ReadFirstTimestamp(l1Path), ReadFirstTimestamp(part.L2TickPath));
            parts.Add((fromMilliseconds, part));
            // If the root itself is a part, its subdirectories are not scanned.
            if (directory == folder) break;
        }

        if (parts.Count == 0) throw new FileNotFoundException("No export.ini, L1 or L2 files found in: '" + folder + "'.");

        // Parts with equal start times fall back to ordinal directory order, so the result is
        // deterministic.
        return parts.OrderBy(p => p.FromMilliseconds).ThenBy(p => p.Part.Directory, StringComparer.Ordinal).Select(p => p.Part).ToList();
    }

    public static void ExtractZip(string zipPath, string targetDirectory, CancellationToken cancellationToken)
    {
        var target = Path.GetFullPath(targetDirectory);
        Directory.CreateDirectory(target);
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(entry.Name) || !ManagedExtensions.Contains(Path.GetExtension(entry.Name), StringComparer.OrdinalIgnoreCase)) continue;
            var entryParts = entry.FullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Rooted paths, '..' segments and colons are rejected before the path is combined.
            if (entry.FullName.StartsWith('/') || entryParts.Any(p => p == ".." || p.Contains(':'))) throw new InvalidDataException("Unsafe ZIP path: '" + entry.FullName + "'.");
            var destination = Path.GetFullPath(Path.Combine(target, Path.Combine(entryParts)));
            // The resolved path must lie strictly inside target. For example, target C:\data
            // accepts C:\data\a.db but not C:\database\a.db.
            if (!destination.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidDataException("Unsafe ZIP path: '" + entry.FullName + "'.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = entry.Open();
            // CreateNew throws if the file already exists, so extracting into a filled directory
            // fails instead of overwriting.
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024);
            input.CopyTo(output, 1024 * 1024);
        }
    }

    public static StreamReader OpenText(string path, out FileStream file)
    {
        file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        // Decompression depends on the .gz suffix alone. file stays the raw stream, so its
        // Position counts compressed bytes.
        Stream input = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? new GZipStream(file, CompressionMode.Decompress) : file;
        return new StreamReader(input, System.Text.Encoding.UTF8, true, 1024 * 1024);
    }

    private static string? Pick(string directory, string name) => Find(directory, name + ".sqlite") ?? Find(directory, name + ".db");

    private static string? Find(string directory, string fileName)
    {
        var path = Path.Combine(directory, fileName);
        return File.Exists(path) ? path : null;
    }

    private static long ReadFirstTimestamp(string? path)
    {
        if (path == null) return long.MaxValue;
        using var reader = new CsvRecordReader(path, new[] { "TimeTicksUtc" });
        return reader.ReadRow() ? reader.GetUnixMilliseconds(0) : long.MaxValue;
    }
}
