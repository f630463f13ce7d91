using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Engine.Portfolio;

/// <summary>
/// Immutable collection of broker-specific swap settings indexed by
/// provider symbol. cTrader exports commonly encode the swap long and swap
/// short values as raw quarter-pip units, so every imported rate requires
/// explicit source metadata before it can be used by a pip-based model.
/// </summary>
public sealed partial class SwapRates
{
    /// <summary>
    /// An unknown JSON property makes deserialization throw JsonException, which Load reports as
    /// InvalidDataException.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed class CTraderSwapEntry
    {
        /// <summary>
        /// Every property is nullable so an absent field stays null and is rejected, instead of
        /// silently becoming 0 or false.
        /// </summary>
        public long? SymbolId { get; init; }

        public string? SymbolName { get; init; }

        public decimal? SwapLong { get; init; }

        public decimal? SwapShort { get; init; }

        public string? SwapRollover3Days { get; init; }

        public string? SwapCalculationType { get; init; }

        public int? SwapPeriod { get; init; }

        public int? SwapTime { get; init; }

        public int? SkipSwapPeriods { get; init; }

        public bool? ChargeSwapAtWeekends { get; init; }
    }

    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(List<CTraderSwapEntry>))]
    private sealed partial class CTraderJsonContext : JsonSerializerContext;

    private readonly IReadOnlyDictionary<string, SwapSymbolSettings>
        _settingsBySymbol;

    private SwapRates(
        IReadOnlyDictionary<string, SwapSymbolSettings> settingsBySymbol)
    {
        _settingsBySymbol = settingsBySymbol;
    }

    /// <summary>Gets the number of configured swap symbols.</summary>
    public int Count => _settingsBySymbol.Count;

    /// <summary>
    /// Gets the complete settings required by swap booking for one provider
    /// symbol.
    /// </summary>
    /// <param name="symbol">Dukascopy-compatible provider symbol.</param>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="symbol"/> is empty or white space.
    /// </exception>
    /// <exception cref="InvalidDataException">
    /// Thrown when the symbol is absent from the configuration.
    /// </exception>
    public SwapSymbolSettings GetRequiredSettings(string symbol)
    {
        SwapSymbolSettings settings;

        if (string.IsNullOrWhiteSpace(symbol))
        {
            throw new ArgumentException(
                "A swap provider symbol is required.",
                nameof(symbol));
        }

        // The lookup is ordinal and case-sensitive.
        if (!_settingsBySymbol.TryGetValue(symbol, out settings))
        {
            throw new InvalidDataException(
                $"No swap settings are configured for symbol {symbol}.");
        }

        return settings;
    }

    /// <summary>
    /// Attempts to retrieve the complete settings for one provider symbol.
    /// </summary>
    /// <param name="symbol">Dukascopy-compatible provider symbol.</param>
    /// <param name="settings">Receives the immutable symbol settings.</param>
    public bool TryGetSettings(string symbol,
                               out SwapSymbolSettings settings)
    {
        // There is no white-space check, so a blank symbol just returns false. A null symbol makes
        // the dictionary throw ArgumentNullException.
        return _settingsBySymbol.TryGetValue(symbol, out settings);
    }

    /// <summary>
    /// Loads a UTF-8 encoded JSON array of cTrader swap settings.
    /// </summary>
    /// <remarks>
    /// Rollover day, swap computation, swap period, swap time, skipped-period,
    /// and weekend charging policy are mandatory for every record. A missing
    /// policy element is rejected rather than defaulted, because substituting
    /// an assumed day or period would change portfolio accounting.
    /// </remarks>
    /// <param name="path">Fully qualified path to a JSON file.</param>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="path"/> is empty or white space.
    /// </exception>
    /// <exception cref="FileNotFoundException">
    /// Thrown when <paramref name="path"/> does not identify an existing file.
    /// </exception>
    /// <exception cref="IOException">
    /// Thrown by the operating system when the file cannot be opened or read.
    /// </exception>
    /// <exception cref="InvalidDataException">
    /// Thrown when the path is not fully qualified or names a directory, the
    /// JSON cannot be parsed, an unknown element is present, a mandatory
    /// value is missing, a swap record is invalid, or an instrument appears
    /// more than once.
    /// </exception>
    /// <exception cref="NotSupportedException">
    /// Thrown when a record uses the points swap calculation type.
    /// </exception>
    public static SwapRates Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException(
                "A swap configuration path is required.",
                nameof(path));
        }

        // Relative paths are refused before GetFullPath, so the result never depends on the
        // current directory.
        if (!Path.IsPathFullyQualified(path))
        {
            throw new InvalidDataException(
                "Swap configuration path must be fully qualified.");
        }

        path = Path.GetFullPath(path);

        // File.Exists is false for a directory, so this check must come first to report it as
        // InvalidDataException rather than FileNotFoundException.
        if (Directory.Exists(path))
        {
            throw new InvalidDataException(
                "Swap configuration path is a directory.");
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                "Swap configuration not found.",
                path);
        }

        // The extension is checked after existence, so a missing file is reported as not found
        // whatever its extension.
        if (!string.Equals(
            Path.GetExtension(path),
            ".json",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Swap configuration must be a .json file.");
        }

        return LoadFromJson(path);
    }

    /// <summary>Loads configuration from a JSON file path.</summary>
    public static SwapRates LoadFromJson(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException(
                "A swap configuration path is required.",
                nameof(path));
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                "Swap configuration not found.",
                path);
        }

        List<CTraderSwapEntry>? entries;

        // Only JsonException is wrapped. IO failures propagate unchanged, and the stream is closed
        // before validation starts.
        try
        {
            using FileStream stream = File.OpenRead(path);

            entries = JsonSerializer.Deserialize(
                stream,
                CTraderJsonContext.Default.ListCTraderSwapEntry);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "Swap configuration contains invalid JSON.",
                exception);
        }

        // A JSON literal null deserializes to a null list, and "[]" to an empty one. Both are
        // rejected.
        if (entries is null || entries.Count == 0)
        {
            throw new InvalidDataException(
                "Swap configuration must contain a non-empty JSON array.");
        }

        Dictionary<string, SwapSymbolSettings> settingsBySymbol =
            new(entries.Count, StringComparer.Ordinal);
        // Duplicates are detected case-insensitively, so "EURUSD" and "eurusd" are rejected
        // together. Lookups in the dictionary stay ordinal, so callers must use the exact stored
        // casing.
        HashSet<string> symbols = new(StringComparer.OrdinalIgnoreCase);

        // Records are checked in array order, and the first failure aborts the whole load, so no
        // partial set is ever returned.
        for (int index = 0; index < entries.Count; index++)
        {
            CTraderSwapEntry source = entries[index];

            // SymbolId must be positive, so zero is rejected just like a missing id.
            if (!source.SymbolId.HasValue || source.SymbolId.Value <= 0L)
            {
                throw new InvalidDataException(
                    $"Swap entry {index} has an invalid cTrader SymbolId.");
            }

            if (string.IsNullOrWhiteSpace(source.SymbolName))
            {
                throw new InvalidDataException(
                    $"Swap entry {index} has no SymbolName.");
            }

            string symbol = source.SymbolName.Trim();

            // A padded name is rejected rather than trimmed, so the stored key always equals the
            // exported text.
            if (!string.Equals(symbol, source.SymbolName, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"Swap entry {index} has a SymbolName containing surrounding white space.");
            }

            string prefix = $"Swap symbol {symbol}";

            // This runs before settingsBySymbol.Add, so Add never meets an existing key and cannot
            // throw.
            if (!symbols.Add(symbol))
            {
                throw new InvalidDataException(
                    $"{prefix} duplicates another swap symbol.");
            }

            if (!source.SwapLong.HasValue || !source.SwapShort.HasValue)
            {
                throw new InvalidDataException(
                    $"{prefix} has no SwapLong or SwapShort.");
            }

            SwapCalculationType calculationType = ParseCalculationType(
                source.SwapCalculationType,
                prefix);

            // Points is parsed first, then refused. It raises NotSupportedException, while an
            // unrecognised value raises InvalidDataException.
            if (calculationType == SwapCalculationType.Points)
            {
                throw new NotSupportedException(
                    $"{prefix} uses the Points SwapCalculationType, which is not supported.");
            }

            DayOfWeek? tripleDay = ParseTripleDay(
                source.SwapRollover3Days,
                prefix);

            if (!source.SwapPeriod.HasValue)
            {
                throw new InvalidDataException($"{prefix} has no SwapPeriod.");
            }

            // When the value is 0 the range test is true, so the modulo never runs and cannot
            // divide by zero. Divisors of 24 pass (1, 2, 3, 4, 6, 8, 12, 24); 5 or 7 fail.
            if (source.SwapPeriod.Value is <= 0 or > 24
                || 24 % source.SwapPeriod.Value != 0)
            {
                throw new InvalidDataException(
                    $"{prefix} has an invalid SwapPeriod.");
            }

            // Minutes after midnight: 0 is 00:00, 1320 is 22:00, and 1439 is 23:59.
            if (!source.SwapTime.HasValue
                || source.SwapTime.Value is < 0 or > 1439)
            {
                throw new InvalidDataException(
                    $"{prefix} has no valid SwapTime.");
            }

            // Zero is allowed, and there is no upper bound.
            if (!source.SkipSwapPeriods.HasValue
                || source.SkipSwapPeriods.Value < 0)
            {
                throw new InvalidDataException(
                    $"{prefix} has no valid SkipSwapPeriods.");
            }

            if (!source.ChargeSwapAtWeekends.HasValue)
            {
                throw new InvalidDataException(
                    $"{prefix} has no ChargeSwapAtWeekends.");
            }

            // The rates are stored as exported and are not converted here. Zero and negative
            // values are accepted.
            settingsBySymbol.Add(
                symbol,
                new SwapSymbolSettings
                {
                    SymbolId = source.SymbolId.Value,
                    Symbol = symbol,
                    LongRate = source.SwapLong.Value,
                    ShortRate = source.SwapShort.Value,
                    CalculationType = calculationType,
                    TripleSwapDay = tripleDay,
                    SwapPeriodHours = source.SwapPeriod.Value,
                    SwapTimeMinutesUtc = source.SwapTime.Value,
                    SkipSwapPeriods = source.SkipSwapPeriods.Value,
                    ChargeSwapAtWeekends =
                        source.ChargeSwapAtWeekends.Value
                });
        }

        return new SwapRates(settingsBySymbol);
    }

    private static SwapCalculationType ParseCalculationType(
        string? raw,
        string prefix)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidDataException(
                $"{prefix} has no SwapCalculationType.");
        }

        // Case and surrounding white space are ignored here, so " pips " is accepted, unlike
        // SymbolName.
        string normalized = raw.Trim().ToUpperInvariant();

        SwapCalculationType result = normalized switch
        {
            "POINTS" => SwapCalculationType.Points,
            "PIPS" => SwapCalculationType.Pips,
            "PERCENTAGE" => SwapCalculationType.Percentage,
            _ => throw new InvalidDataException(
                $"{prefix} has unsupported SwapCalculationType '{raw}'.")
        };

        return result;
    }

    private static DayOfWeek? ParseTripleDay(
        string? raw,
        string prefix)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidDataException(
                $"{prefix} has no SwapRollover3Days.");
        }

        string normalized = raw.Trim().ToUpperInvariant();

        DayOfWeek? result = normalized switch
        {
            "NONE" => null,
            "SUNDAY" => DayOfWeek.Sunday,
            "MONDAY" => DayOfWeek.Monday,
            "TUESDAY" => DayOfWeek.Tuesday,
            "WEDNESDAY" => DayOfWeek.Wednesday,
            "THURSDAY" => DayOfWeek.Thursday,
            "FRIDAY" => DayOfWeek.Friday,
            "SATURDAY" => DayOfWeek.Saturday,
            _ => throw new InvalidDataException(
                $"{prefix} has unsupported SwapRollover3Days '{raw}'.")
        };

        return result;
    }
}
