/*
 * Stores futures roll offsets as an indented, camel-case JSON document and loads them back. Read
 * returns an empty list when the file is missing, drops entries without both symbols, marks roll
 * times as UTC and sorts them by time. WriteAsync sorts the entries, adds provider and root, and
 * writes the bytes atomically. Fingerprint builds a string key that does not depend on entry
 * order.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core.Futures;
using WELVORO.Core.IO;

namespace WELVORO.Data.Futures;

/// <summary>
/// JSON file store of broker-realized futures roll offsets.
/// </summary>
public static class FuturesRollOffsetStore
{
    /// <summary>
    /// Read and WriteAsync share these options, so property names match in both directions. A null
    /// Provider or Root is left out on write.
    /// </summary>
    private static readonly JsonSerializerOptions s_serializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static IReadOnlyList<FuturesFrozenRollOffset> Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path))
            return Array.Empty<FuturesFrozenRollOffset>();

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var document = JsonSerializer.Deserialize<RollOffsetDocument>(stream, s_serializerOptions);
            // A null document or missing Rolls array gives an empty list. SpecifyKind only
            // relabels the time, so stored values are taken as already UTC.
            return (document?.Rolls ?? [])
                .Where(static r => r is not null
                    && !string.IsNullOrWhiteSpace(r.FromSymbol)
                    && !string.IsNullOrWhiteSpace(r.ToSymbol))
                .Select(static r => r with
                {
                    RollTimeUtc = DateTime.SpecifyKind(r.RollTimeUtc, DateTimeKind.Utc),
                })
                .OrderBy(static r => r.RollTimeUtc)
                .ToList();
        }
        catch (JsonException ex)
        {
            // Only JSON parse errors are wrapped here; I/O errors pass through unchanged.
            throw new InvalidDataException(
                $"Futures roll-offset cache '{path}' is malformed JSON: {ex.Message}.",
                ex);
        }
    }

    public static async Task WriteAsync(
        string path,
        string providerId,
        string root,
        IEnumerable<FuturesFrozenRollOffset> entries,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(entries);

        // Sorting by time, then ordinal FromSymbol, keeps the file content stable when roll times
        // tie.
        var rolls = entries
            .OrderBy(static r => r.RollTimeUtc)
            .ThenBy(static r => r.FromSymbol, StringComparer.Ordinal)
            .ToList();
        var document = new RollOffsetDocument
        {
            Provider = providerId,
            Root = root,
            Rolls = rolls,
        };

        // GetFullPath turns a bare file name into a path under the current directory, so the
        // parent is never null.
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(parent!);

        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, s_serializerOptions);
        await DurableAtomicFile.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
    }

    public static string? Fingerprint(IReadOnlyList<FuturesFrozenRollOffset> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (entries.Count == 0)
            return null;
        // Symbols are upper-cased and the invariant culture formats numbers, then ordinal sorting
        // makes equal sets give equal fingerprints.
        return string.Join(
            ';',
            entries.Select(static r => string.Create(
                CultureInfo.InvariantCulture,
                $"{r.FromSymbol.ToUpperInvariant()}>{r.ToSymbol.ToUpperInvariant()}@{r.RollTimeUtc:O}:{r.FromPrice}:{r.ToPrice}"))
                .Order(StringComparer.Ordinal));
    }

    private sealed record RollOffsetDocument
    {
        /// <summary>
        /// Read never checks this value.
        /// </summary>
        public int Version { get; init; } = 1;

        public string? Provider { get; init; }

        public string? Root { get; init; }

        public List<FuturesFrozenRollOffset>? Rolls { get; init; }
    }
}
