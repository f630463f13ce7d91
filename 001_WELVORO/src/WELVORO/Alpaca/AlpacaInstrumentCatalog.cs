/*
 * Keeps a size-limited JSON array of active, tradable US-equity listings under the data folder's
 * instruments directory. Read parses the cached file and checks its shape and duplicate property
 * names on the raw document. It then deserializes through the generated context and runs the same
 * Validate that guards writes. ToSortedListings builds a catalog from asset metadata, and
 * SaveCatalogAsync serializes it and hands the bytes to AmmbAtomicFileWriter. Reading and writing
 * enforce the same byte limit and the same entry rules.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using WELVORO.Data.Loading;
using Orders;

namespace WELVORO.Alpaca;

/// <summary>
/// Reads and atomically replaces the local Alpaca instrument cache.
/// </summary>
public static class AlpacaInstrumentCatalog
{
    /// <summary>
    /// This is 16 MiB (16,777,216 bytes), checked against the file length before parsing and
    /// against the serialized bytes before writing.
    /// </summary>
    private const int MaximumCatalogBytes = 16 * 1024 * 1024;
    internal const string ActiveStatus = "active";

    public static string PathFor(string dataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        // For example, data folder "d" gives d/instruments/alpaca.json with the platform's path
        // separator.
        return Path.Combine(dataFolder, "instruments", "alpaca.json");
    }

    public static IReadOnlyList<AlpacaInstrumentListing> Read(string dataFolder)
    {
        string path = PathFor(dataFolder);
        if (!File.Exists(path))
        {
            // A missing file is not an error; callers get an empty catalog.
            return [];
        }

        try
        {
            using FileStream stream = File.OpenRead(path);
            // The length is checked before JsonDocument.Parse, so an oversized file is rejected
            // before its contents are parsed.
            if (stream.Length > MaximumCatalogBytes)
            {
                throw new InvalidDataException("Alpaca instrument file is too large.");
            }

            using JsonDocument document = JsonDocument.Parse(stream);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("Alpaca instrument file must contain a JSON array.");
            }

            foreach (JsonElement item in root.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidDataException("Every Alpaca instrument entry must be a JSON object.");
                }

                // Names are compared ordinally within one entry, so "symbol" and "Symbol" are
                // distinct, but a second "symbol" in the same object throws.
                HashSet<string> propertyNames = new(StringComparer.Ordinal);
                foreach (JsonProperty property in item.EnumerateObject())
                {
                    if (!propertyNames.Add(property.Name))
                    {
                        throw new InvalidDataException("Alpaca instrument entries must not repeat JSON property names.");
                    }
                }
            }

            // Deserializes from the already-parsed root rather than reading the stream a second
            // time.
            AlpacaInstrumentListing[]? instruments = JsonSerializer.Deserialize(
                document.RootElement,
                InstrumentListingJsonContext.Default.AlpacaInstrumentListingArray);
            if (instruments is null)
            {
                throw new InvalidDataException("Alpaca instrument file deserialized to null.");
            }

            Validate(instruments);
            return instruments;
        }
        catch (JsonException exception)
        {
            // Only JsonException is wrapped here; the InvalidDataException instances thrown above
            // pass through unchanged.
            throw new InvalidDataException("Alpaca instrument file contains invalid generated JSON syntax.", exception);
        }
    }

    /// <summary>Build a sorted catalog of tradable listings from asset metadata.</summary>
    internal static AlpacaInstrumentListing[] ToSortedListings(IEnumerable<Asset> metadata)
    {
        // Only Tradable is filtered here, so an inactive or non-us_equity asset reaches Validate
        // and makes the whole call throw. Sorting ignores case, matching how Validate compares
        // symbols.
        AlpacaInstrumentListing[] instruments = metadata
            .Where(m => m.Tradable)
            .Select(m => new AlpacaInstrumentListing(
                m.AssetId, m.AssetClass, m.Symbol, m.Name, m.Exchange, m.Status,
                m.Tradable, m.Marginable, m.Shortable, m.EasyToBorrow, m.Fractionable, m.Cusip))
            .OrderBy(i => i.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        Validate(instruments);
        return instruments;
    }

    /// <summary>Write the catalog atomically.</summary>
    internal static async Task SaveCatalogAsync(string dataFolder, AlpacaInstrumentListing[] instruments, CancellationToken cancellationToken)
    {
        Validate(instruments);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(instruments, InstrumentListingJsonContext.Default.AlpacaInstrumentListingArray);
        // The limit is checked before AmmbAtomicFileWriter is called, so an oversized catalog
        // throws without writing anything.
        if (bytes.Length > MaximumCatalogBytes)
        {
            throw new InvalidDataException("Alpaca instrument file is too large.");
        }

        await AmmbAtomicFileWriter.WriteAsync(PathFor(dataFolder), (stream, token) => stream.WriteAsync(bytes, token).AsTask(), cancellationToken).ConfigureAwait(false);
    }

    private static void Validate(AlpacaInstrumentListing[] instruments)
    {
        // An empty array is valid, which matches the empty result Read returns for a missing file.
        if (instruments.Length == 0)
        {
            return;
        }

        // These sets ignore case, so "AAPL" followed by "aapl" throws at the second entry.
        HashSet<string> symbols = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> assetIds = new(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < instruments.Length; index++)
        {
            AlpacaInstrumentListing instrument = instruments[index];
            if (instrument is null ||
                !IsSafeToken(instrument.AssetId) ||
                !IsSafeToken(instrument.Symbol) ||
                !IsSafeToken(instrument.Name) ||
                !IsSafeToken(instrument.Exchange) ||
                !string.Equals(instrument.AssetClass, "us_equity", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(instrument.Status, "active", StringComparison.OrdinalIgnoreCase) ||
                !instrument.Tradable)
            {
                throw new InvalidDataException("Alpaca instruments must be non-null, active, tradable us_equity entries with safe non-empty tokens.");
            }

            if (!symbols.Add(instrument.Symbol) || !assetIds.Add(instrument.AssetId))
            {
                throw new InvalidDataException("Alpaca instrument symbols and asset IDs must be unique ignoring case.");
            }
        }
    }

    /// <summary>
    /// Rejects null, empty or whitespace-only text, leading or trailing whitespace such as " AAPL",
    /// and any control character such as a tab.
    /// </summary>
    private static bool IsSafeToken(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value == value.Trim() &&
        !value.Any(char.IsControl);
}
