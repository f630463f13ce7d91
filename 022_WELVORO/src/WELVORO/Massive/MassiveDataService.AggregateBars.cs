/*
 * Reads a gzip-compressed CSV of aggregate bars and returns the rows for one symbol whose
 * window-start time falls within a range. The header is read first and turned into column
 * positions, so each later row is read by position. Data rows are then streamed one at a time:
 * rows for other symbols are skipped, rows before the range are passed over, and reading stops at
 * the first row after the range. Each kept row becomes a bar and goes through a shared validation
 * before it is added.
 */
using System.IO.Compression;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Returns bars in the order they appear in the file, or an empty list if no row matches both
    /// the symbol and the range.
    /// </summary>
    private static async Task<List<MassiveAggregateBar>> GetAggregateBarsAsync(
        string localFilePath,
        string symbol,
        DateTime fileDate,
        string sourceName,
        DateTime rangeStart,
        DateTime rangeEnd,
        CancellationToken cancellationToken = default,
        Action? readActivity = null)
    {
        // The three streams are disposed in reverse order, reader first, so the file is closed
        // last.
        await using var file = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        await using var gzipStream = new GZipStream(file, CompressionMode.Decompress);

        using var reader = new StreamReader(gzipStream, System.Text.Encoding.UTF8);
        cancellationToken.ThrowIfCancellationRequested();
        // An empty or blank first line throws, because no column positions can be resolved without
        // a header.
        string? headerLine = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(headerLine))
        {
            throw new InvalidDataException("The aggregate flat file has no header.");
        }

        var headerValues = SplitCsvFields(headerLine);
        Dictionary<string, int> headerIndexes = BuildHeaderIndex(headerValues);
        // Every required column is resolved once here, and its index is reused for every data row.
        int tickerIndex = GetRequiredColumnIndex(headerIndexes, MassiveFlatFiles.AggregateTickerColumn, headerLine);
        int openIndex = GetRequiredColumnIndex(headerIndexes, MassiveFlatFiles.AggregateOpenColumn, headerLine);
        int highIndex = GetRequiredColumnIndex(headerIndexes, MassiveFlatFiles.AggregateHighColumn, headerLine);
        int lowIndex = GetRequiredColumnIndex(headerIndexes, MassiveFlatFiles.AggregateLowColumn, headerLine);
        int closeIndex = GetRequiredColumnIndex(headerIndexes, MassiveFlatFiles.AggregateCloseColumn, headerLine);
        int volumeIndex = GetRequiredColumnIndex(headerIndexes, MassiveFlatFiles.AggregateVolumeColumn, headerLine);
        int timestampIndex = GetRequiredColumnIndex(headerIndexes, MassiveFlatFiles.AggregateWindowStartColumn, headerLine);
        // An index of -1 marks a file with no transactions column.
        int transactionsIndex = headerIndexes.GetValueOrDefault(MassiveFlatFiles.AggregateTransactionsColumn, -1);

        List<MassiveAggregateBar> aggregateData = [];
        string? line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        while (line != null)
        {
            // Blank lines, and lines that fail the first-field check, are skipped before the full
            // field split.
            if (string.IsNullOrWhiteSpace(line) || !FirstFieldEquals(line, tickerIndex, symbol))
            {
                line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }

            var dataValues = SplitCsvFields(line);
            ValidateFieldCount(dataValues, headerValues.Count, line);
            // The symbol is checked again on the split fields, and only a match gets past this
            // point.
            if (!FieldEquals(dataValues, tickerIndex, symbol))
            {
                line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }

            // The callback runs for each row of the symbol, including rows that fall before or
            // after the range.
            readActivity?.Invoke();
            DateTime timestampUtc = ParseDateField(dataValues, timestampIndex, MassiveFlatFiles.AggregateWindowStartColumn, fileDate, sourceName);
            // Both range ends are inclusive: with rangeStart 09:30, a row stamped 09:30 is kept
            // and one stamped 09:29 is skipped.
            if (timestampUtc < rangeStart)
            {
                line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Stop parsing early if we have reached past end of desired date range
            if (timestampUtc > rangeEnd)
            {
                // Rows after this one are never read, so this relies on the symbol's rows
                // appearing in ascending time order.
                break;
            }

            var bar = new MassiveAggregateBar(
                symbol,
                TimestampUtc: timestampUtc,
                Open: ParseDecimalField(dataValues, openIndex, MassiveFlatFiles.AggregateOpenColumn),
                High: ParseDecimalField(dataValues, highIndex, MassiveFlatFiles.AggregateHighColumn),
                Low: ParseDecimalField(dataValues, lowIndex, MassiveFlatFiles.AggregateLowColumn),
                Close: ParseDecimalField(dataValues, closeIndex, MassiveFlatFiles.AggregateCloseColumn),
                Volume: ParseDecimalField(dataValues, volumeIndex, MassiveFlatFiles.AggregateVolumeColumn),
                VolumeWeightedPrice: null,
                TradeCount: ParseNonNegativeInt64Field(dataValues, transactionsIndex));
            // The bar is added only after this check returns.
            WELVORO.Core.MarketData.ProviderMarketDataValidation.RequireValidBar(
                nameof(MassiveDataService),
                bar.TimestampUtc,
                bar.Open,
                bar.High,
                bar.Low,
                bar.Close,
                bar.Volume);
            aggregateData.Add(bar);

            line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        }

        return aggregateData;
    }
}
