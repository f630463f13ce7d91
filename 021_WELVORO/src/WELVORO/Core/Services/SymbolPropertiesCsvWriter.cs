/*
 * Merges a batch of SymbolProperties into a CSV file by rewriting the whole file. Upsert first
 * collapses the input to one row per trimmed symbol, matched case-insensitively, and then reads
 * the existing file through ReadDocument into leading comments, a header and rows. It writes the
 * comments, a header made of Columns plus any extra existing columns, the existing rows in file
 * order with matching symbols replaced, and then the symbols that were not already in the file.
 * Field text comes from GetValue and is quoted by AppendCsvField. The result goes to a temporary
 * file in the same directory, which is then moved over the target.
 */
using System.Globalization;
using System.Text;
using WELVORO.Core.Models;

namespace WELVORO.Core.Services;

/// <summary>
/// Upserts <see cref="SymbolProperties"/> rows into a symbol properties CSV file,
/// keeping its leading comments and any extra columns.
/// </summary>
public static class SymbolPropertiesCsvWriter
{
    /// <summary>
    /// Fixes the leading column order of every written header; extra columns found in an existing
    /// file follow these.
    /// </summary>
    public static IReadOnlyList<string> Columns { get; } =
    [
        SymbolPropertiesDatabase.MarketColumn,
        SymbolPropertiesDatabase.SymbolColumn,
        SymbolPropertiesDatabase.SecurityTypeColumn,
        SymbolPropertiesDatabase.DescriptionColumn,
        SymbolPropertiesDatabase.QuoteCurrencyColumn,
        SymbolPropertiesDatabase.ContractMultiplierColumn,
        SymbolPropertiesDatabase.MinimumPriceVariationColumn,
        SymbolPropertiesDatabase.LotSizeColumn,
        SymbolPropertiesDatabase.MarketTickerColumn,
        SymbolPropertiesDatabase.MinVolumeColumn,
        SymbolPropertiesDatabase.MaxVolumeColumn,
        SymbolPropertiesDatabase.PriceMagnifierColumn,
        SymbolPropertiesDatabase.DigitsColumn,
        SymbolPropertiesDatabase.PipPositionColumn,
        SymbolPropertiesDatabase.VolumeStepLotsColumn,
        SymbolPropertiesDatabase.TradingHoursDefinitionIdColumn,
        SymbolPropertiesDatabase.ExchangeColumn,
        SymbolPropertiesDatabase.RootSymbolColumn,
        SymbolPropertiesDatabase.ContractMonthColumn,
        SymbolPropertiesDatabase.ExpirationDateColumn,
        SymbolPropertiesDatabase.TickValueColumn,
        SymbolPropertiesDatabase.InitialMarginPerContractColumn,
        SymbolPropertiesDatabase.MaintenanceMarginPerContractColumn,
        SymbolPropertiesDatabase.SettlementMethodColumn
    ];

    /// <summary>
    /// Serializes the read-modify-write among callers in this process; a lock statement does not
    /// coordinate with other processes.
    /// </summary>
    private static readonly object Gate = new();

    public static void Upsert(string csvPath, IEnumerable<SymbolProperties> rows)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(csvPath);
        ArgumentNullException.ThrowIfNull(rows);

        // normalized keeps first-seen order, and lookup maps each trimmed symbol to its index
        // there, ignoring case.
        var normalized = new List<SymbolProperties>();
        var lookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows)
        {
            ArgumentNullException.ThrowIfNull(row);
            if (string.IsNullOrWhiteSpace(row.Symbol))
                throw new ArgumentException("Every row must have a non-blank Symbol.", nameof(rows));

            var symbol = row.Symbol.Trim();
            // A later duplicate replaces the earlier row but keeps its position; for inputs
            // "EURUSD" then " eurusd ", the second row is written at the first one's index.
            if (lookup.TryGetValue(symbol, out var existingIndex))
                normalized[existingIndex] = row;
            else
            {
                lookup[symbol] = normalized.Count;
                normalized.Add(row);
            }
        }

        // GetDirectoryName returns null for a root path. The temporary file must sit beside the
        // target so the final move stays in one directory.
        var fullPath = Path.GetFullPath(csvPath);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new InvalidOperationException($"Could not determine the CSV directory for '{fullPath}'.");

        lock (Gate)
        {
            // Lets the first write to a path whose folders don't exist yet succeed.
            Directory.CreateDirectory(directory);

            var document = ReadDocument(fullPath);
            var columns = Columns.ToList();
            foreach (var column in document.Header)
            {
                // Extra file columns are matched ignoring case, so "symbol" doesn't add a second
                // Symbol column. Blank header names are dropped, and so is their data.
                if (!columns.Contains(column, StringComparer.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(column))
                    columns.Add(column);
            }

            var output = new StringBuilder();
            // Every line is written with '\n', whatever the original line endings were.
            foreach (var comment in document.LeadingComments)
                output.Append(comment).Append('\n');

            AppendRow(output, columns);

            var emittedSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var existing in document.Rows)
            {
                // A row with no Symbol value gets an empty key. It never matches lookup, because
                // incoming symbols are non-blank, so the row is copied unchanged.
                string symbol = existing.TryGetValue(SymbolPropertiesDatabase.SymbolColumn, out var rawSymbol)
                    ? rawSymbol.Trim()
                    : string.Empty;

                if (lookup.TryGetValue(symbol, out var index))
                {
                    // When the file holds a matched symbol twice, only the first occurrence is
                    // replaced and the later copies are dropped. Unmatched duplicates are never
                    // recorded here, so they are all kept.
                    if (emittedSymbols.Add(symbol))
                        AppendRow(output, columns.Select(c => GetValue(normalized[index], c)));
                }
                else
                {
                    // A row shorter than the header yields empty strings for its missing columns.
                    AppendRow(output, columns.Select(c => existing.TryGetValue(c, out var value) ? value : string.Empty));
                }
            }

            foreach (var row in normalized)
            {
                var symbol = row.Symbol.Trim();
                // Skips symbols already written over an existing row, so only new symbols are
                // appended, in input order.
                if (!emittedSymbols.Add(symbol))
                    continue;

                AppendRow(output, columns.Select(c => GetValue(row, c)));
            }

            // The dot prefix and GUID give a unique file name in the target's directory.
            var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllText(temporaryPath, output.ToString(), new UTF8Encoding(false));
                // If the write throws, the target file is left as it was.
                File.Move(temporaryPath, fullPath, overwrite: true);
            }
            finally
            {
                // The temporary file still exists only when the write or the move failed.
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// A missing file gives an empty document. Blank rows are skipped, '#' rows before the header
    /// are kept, the first other row is the header, and '#' rows after it are discarded.
    /// </summary>
    private static ParsedCsv ReadDocument(string path)
    {
        if (!File.Exists(path))
            return new ParsedCsv([], [], []);

        string[]? header = null;
        var rows = new List<Dictionary<string, string>>();
        var leadingComments = new List<string>();

        foreach (var values in SymbolPropertiesDatabase.ParseCsvFile(path))
        {
            if (values.Length == 0 || values.All(string.IsNullOrWhiteSpace))
                continue;

            // Only the first field, after leading whitespace, decides whether a row is a comment.
            bool isComment = values[0].TrimStart().StartsWith('#');
            if (header is null)
            {
                if (isComment)
                {
                    // The parsed fields are joined back with commas to form the comment text.
                    leadingComments.Add(string.Join(',', values));
                    continue;
                }

                header = values.Select(v => v.Trim()).ToArray();
                // The header row must contain a Symbol column, ignoring case.
                if (!header.Contains(SymbolPropertiesDatabase.SymbolColumn, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidDataException($"CSV file '{path}' does not contain a header row.");
                continue;
            }

            if (isComment)
                continue;

            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Length; i++)
            {
                // Values past the header's length are ignored.
                if (i >= values.Length)
                    break;

                // TryAdd keeps the first of any header names that repeat when case is ignored.
                if (header[i].Length > 0)
                    row.TryAdd(header[i], values[i]);
            }
            rows.Add(row);
        }

        // A file holding only comments or blank rows yields an empty header.
        return new ParsedCsv(leadingComments, header ?? [], rows);
    }

    /// <summary>
    /// Lowercases the column name to match the switch labels. Unknown columns, including extras
    /// kept from the file, are blank for upserted rows. MarketTicker repeats the trimmed symbol,
    /// and PriceMagnifier is always "1".
    /// </summary>
    private static string GetValue(SymbolProperties props, string column)
    {
        return column.ToLowerInvariant() switch
        {
            "symbol" => props.Symbol.Trim(),
            "description" => props.Description,
            "securitytype" => props.SecurityType.ToString().ToLowerInvariant(),
            "market" => props.Market,
            "minimumpricevariation" => Format(props.MinimumPriceVariation),
            "contractmultiplier" => Format(props.ContractMultiplier),
            "expirationdate" => props.ExpirationDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? string.Empty,
            "minvolume" => Format(props.MinVolume),
            "rootsymbol" => props.RootSymbol ?? string.Empty,
            "digits" => props.Digits.ToString(CultureInfo.InvariantCulture),
            "pipposition" => props.PipPosition.ToString(CultureInfo.InvariantCulture),
            "tickvalue" => props.TickValue is { } tickValue ? Format(tickValue) : string.Empty,
            "volumesteplots" => Format(props.VolumeStepLots),
            "lotsize" => Format(props.LotSize),
            "maxvolume" => Format(props.MaxVolume),
            "marketticker" => props.Symbol.Trim(),
            "pricemagnifier" => "1",
            "contractmonth" => props.ContractMonth?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            "initialmarginpercontract" => props.InitialMarginPerContract is { } initialMargin ? Format(initialMargin) : string.Empty,
            "maintenancemarginpercontract" => props.MaintenanceMarginPerContract is { } maintenanceMargin ? Format(maintenanceMargin) : string.Empty,
            "exchange" => props.Exchange ?? string.Empty,
            "tradinghoursdefinitionid" => props.TradingHoursDefinitionId ?? string.Empty,
            "quotecurrency" => props.QuoteCurrency,
            "settlementmethod" => props.SettlementMethod ?? string.Empty,
            _ => string.Empty
        };
    }

    /// <summary>
    /// The invariant culture always writes '.' as the decimal separator. A decimal keeps its scale,
    /// so 1.50m becomes "1.50".
    /// </summary>
    private static string Format(decimal value) =>
        value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A null value becomes an empty field, and each row ends with '\n'.
    /// </summary>
    private static void AppendRow(StringBuilder output, IEnumerable<string> values)
    {
        bool first = true;
        foreach (var value in values)
        {
            if (!first)
                output.Append(',');
            first = false;
            AppendCsvField(output, value ?? string.Empty);
        }
        output.Append('\n');
    }

    private static void AppendCsvField(StringBuilder output, string value)
    {
        // Quotes a field only when it holds a comma, quote or line break; a"b,c becomes "a""b,c".
        if (value.IndexOfAny([',', '"', '\r', '\n']) < 0)
        {
            output.Append(value);
            return;
        }

        output.Append('"').Append(value.Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
    }

    private sealed record ParsedCsv(
        IReadOnlyList<string> LeadingComments,
        IReadOnlyList<string> Header,
        IReadOnlyList<Dictionary<string, string>> Rows);
}
