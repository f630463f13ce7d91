/*
 * Saves a finished backtest result into a SQLite store file and checks stored data against that
 * result. The save checks that the trades and orders are present, then opens the file, creates the
 * schema and checks its integrity. Inside one transaction it writes a compressed header, followed
 * by chunked trade rows and chunked order rows. Each group of rows keeps its own meta row and
 * segment rows. Two further helpers throw InvalidDataException: one when bars are out of timestamp
 * order, the other when a stored history entry differs from the result in any compared field.
 */
using WELVORO.Api.Models;
using App.Conversion;
using Microsoft.Data.Sqlite;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>
/// Writes finished backtest results into their SQLite store file and checks
/// persisted data against the results it belongs to.
/// </summary>
public sealed partial class ResultSerializer
{
    /// <summary>
    /// Bars must be in ascending timestamp order; when <paramref name="strict"/>
    /// is set, equal timestamps are rejected as well. Throws on violation.
    /// </summary>
    private static void ValidateBarOrder(
        IReadOnlyList<BarDto> bars, bool strict, string resultId, string label)
    {
        // The loop starts at index 1 and compares each bar with the one before it, so an empty
        // list or a single bar always passes. With timestamps 10, 10, 12, strict mode throws at
        // index 1, while non-strict mode accepts the whole list.
        int comparison = 0, index = 1;
        while (index < bars.Count)
        {
            var timestamp = bars[index].Timestamp;
            comparison = timestamp.CompareTo(bars[index - 1].Timestamp);
            // A comparison of zero means two bars share a timestamp, which only strict mode
            // rejects.
            if (strict ? comparison <= 0 : comparison < 0)
            {
                // The message reports the index of the later bar of the failing pair.
                throw new InvalidDataException(@$"Backtest result '{resultId}' has {label} events out of order at " +
                    @$"index {index}.");
            }
            index++;
        }
    }

    /// <summary>
    /// Writes the result header (without its trades and orders) and the
    /// chunked trade and order rows into the store file at
    /// <paramref name="path"/>, all within one transaction.
    /// </summary>
    internal static void SaveBacktestResult(
        string path,
        BacktestResultResponse result)
    {
        // Null trade or order lists are rejected before any file or connection is opened, so a bad
        // result leaves the store untouched.
        var trades = result.Trades ?? throw new InvalidDataException(
            $"Backtest result '{result.Id}' has null Trades and cannot be persisted.");
        var orders = result.Orders ?? throw new InvalidDataException(
            $"Backtest result '{result.Id}' has null Orders and cannot be persisted.");

        // The header is serialized with empty order and trade lists, so those rows are stored only
        // in the chunked segment rows and not twice.
        var header = SqliteSchemaChecker.CompressJson(WithOrdersAndTrades(result, new List<BacktestOrderDto>(), new List<TradeDto>()));
        // `??=` stores the selector or serializer in the cache only while that slot is null, so
        // the first save fills it and later saves reuse the same delegate.
        var tradeChunks = EnumerateChunks<TradeDto>(trades,
            DelegateCache.TradeTicks ??= DelegateCache.KeySelectors.TradeEntryTicks,
            DelegateCache.TradeChunkSerializer ??= DelegateCache.KeySelectors.SerializeTrades);
        var orderChunks = EnumerateChunks<BacktestOrderDto>(orders,
            DelegateCache.OrderTicks ??= DelegateCache.KeySelectors.OrderSubmittedTicks,
            DelegateCache.OrderChunkSerializer ??= DelegateCache.KeySelectors.SerializeOrders);

        // The directory for the path is prepared before the read-write connection is opened.
        using var connection = SqliteSchemaChecker.OpenReadWriteConnection(EnsureDirectoryFor(path));
        // Schema creation and the integrity check run before the transaction. If either throws, no
        // row has been written.
        CreateSchema(connection);
        CheckIntegrity(connection);

        // If anything throws before Commit, disposing the transaction rolls back the header and
        // every row written so far.
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = Resources.ProviderCatalog.Ben();
            command.Parameters.Add(SqliteSchemaChecker.BlobParameter("$data", header));
            command.ExecuteNonQuery();
        }
        // The row count written to the meta row is the full list size, whatever the number of
        // chunks that follow.
        WriteResultRows(connection, transaction, Resources.ProviderCatalog.gn(), trades.Count, tradeChunks);
        WriteResultRows(connection, transaction, Resources.ProviderCatalog.aAk(), orders.Count, orderChunks);
        transaction.Commit();
    }

    /// <summary>
    /// Replaces one file's rows: deletes its existing <c>segment</c> rows,
    /// upserts its meta row (row count, 1024 rows per page), then inserts
    /// every chunk. The caller owns the transaction and commits it.
    /// </summary>
    private static void WriteResultRows(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string file,
        int rowCount,
        IEnumerable<ChunkInfo> chunks)
    {
        // Old segments for this file are deleted first, so a smaller save does not leave stale
        // pages behind. For example, a file that had pages 0 to 2 and now has only page 0 would
        // otherwise keep pages 1 and 2.
        using (var deleteSegments = connection.CreateCommand())
        {
            deleteSegments.Transaction = transaction;
            deleteSegments.CommandText = "DELETE FROM segment WHERE file = $file;";
            deleteSegments.Parameters.AddWithValue("$file", file);
            deleteSegments.ExecuteNonQuery();
        }
        using (var writeFile = connection.CreateCommand())
        {
            writeFile.Transaction = transaction;
            writeFile.CommandText = Resources.ProviderCatalog.Beo();
            writeFile.Parameters.AddWithValue("$file", file);
            writeFile.Parameters.AddWithValue("$rows", rowCount);
            writeFile.Parameters.AddWithValue(Resources.ProviderCatalog.BAH(), 1024);
            writeFile.ExecuteNonQuery();
        }
        foreach (var e in chunks)
        {
            // Each chunk gets its own command, and that command is disposed at the end of its loop
            // pass.
            using var insertSegment = connection.CreateCommand();
            insertSegment.Transaction = transaction;
            insertSegment.CommandText = Resources.ProviderCatalog.BeP();
            insertSegment.Parameters.AddWithValue("$file", file);
            // Each segment row stores its page index, its first row offset, its row count, the
            // smallest and largest UTC ticks of its rows, and its compressed data.
            insertSegment.Parameters.AddWithValue("$page", e.Index);
            insertSegment.Parameters.AddWithValue("$idx", e.StartOffset);
            insertSegment.Parameters.AddWithValue("$rows", e.Count);
            insertSegment.Parameters.AddWithValue("$n", e.MinUtcTicks);
            insertSegment.Parameters.AddWithValue("$max", e.MaxUtcTicks);
            insertSegment.Parameters.Add(SqliteSchemaChecker.BlobParameter("$data", e.JsonGz));
            insertSegment.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Field-by-field comparison of the persisted history entry against the
    /// result it describes. Throws on any mismatch, otherwise goes on to
    /// check the entry itself.
    /// </summary>
    private static void VerifyHistoryMatches(BacktestHistoryEntry entry, BacktestResultResponse result)
    {
        // Strings are compared ordinally and scalar fields by exact equality. Instruments and
        // margin schedules use the normalizer's schedule comparison, capital usage uses its
        // validator, and the remaining lists must hold equal elements in the same order.
        if (!string.Equals(entry.Id, result.Id, StringComparison.Ordinal)
            || !string.Equals(entry.Status, result.Status, StringComparison.Ordinal)
            || !string.Equals(entry.RemoteJobId, result.RemoteJobId, StringComparison.Ordinal)
            || !string.Equals(entry.Algorithm, result.Algorithm, StringComparison.Ordinal)
            || !string.Equals(entry.PrimaryInstrumentId, result.PrimaryInstrumentId, StringComparison.Ordinal)
            || !string.Equals(entry.RunningOn, result.RunningOn, StringComparison.Ordinal)
            || entry.StartedAt != result.StartedAt
            || entry.CompletedAt != result.CompletedAt
            || entry.StoppedAt != result.StoppedAt
            || entry.StoppedEarly != result.StoppedEarly
            || !string.Equals(entry.StopReason, result.StopReason, StringComparison.Ordinal)
            || entry.StartingEquity != result.StartingEquity
            || entry.FinalEquity != result.FinalEquity
            || entry.TotalReturnPct != result.TotalReturnPct
            || entry.MaxDrawdownPct != result.MaxDrawdownPct
            || entry.TotalTrades != result.TotalTrades
            || entry.TimeWeightedTradeProfit != result.TimeWeightedTradeProfit
            || entry.LongSwaps != result.LongSwaps
            || entry.ShortSwaps != result.ShortSwaps
            || entry.TotalSwaps != result.TotalSwaps
            || entry.BacktestStartDate != result.BacktestStartDate
            || entry.BacktestEndDate != result.BacktestEndDate
            || !string.Equals(entry.PortfolioReportingCurrency, result.PortfolioReportingCurrency, StringComparison.Ordinal)
            || !BacktestRequestNormalizer.AreMarginSchedulesEqual(entry.Instruments, result.Instruments)
            || !BacktestRequestNormalizer.AreMarginSchedulesEqual(entry.MarginSchedules, result.MarginSchedules)
            || !entry.ExecutionAccounts.SequenceEqual(result.ExecutionAccounts)
            || !entry.ExecutionAccountResults.SequenceEqual(result.ExecutionAccountResults)
            || !entry.CurrencyConversionRoutes.SequenceEqual(result.CurrencyConversionRoutes)
            || !CapitalUsageValidator.AreSame(entry.CapitalUsageMetrics, result.CapitalUsageMetrics))
        {
            throw new InvalidDataException("Backtest result '" + result.Id + "' does not match its persisted run.rv metadata.");
        }
        // The entry checks run only after every field above has matched.
        ValidateCompletedEntry(entry, result.Id);
    }
}
