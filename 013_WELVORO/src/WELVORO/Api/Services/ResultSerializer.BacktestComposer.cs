/*
 * Stores backtest results in SQLite, checks them afterwards, and converts engine records into
 * response DTOs. SaveBacktestResult runs three commands inside one transaction, and
 * VerifyResultRecord reopens the database read-only to confirm that exactly that one record was
 * written. CloneWithJobInfo copies a result under a new id and job. RollMapper and
 * IndicatorPointFilter are small stateful helpers whose fields must be set before their methods
 * are called.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Engine;
using Microsoft.Data.Sqlite;

namespace WELVORO.Api.Services;

public sealed partial class ResultSerializer
{
    /// <summary>
    /// Each name is bound into the catalog query, and a null scalar (no row returned) throws with
    /// that name in the message. Checking stops at the first missing name, and an empty array
    /// passes.
    /// </summary>
    static void VerifyNamesExist(SqliteConnection connection, params string[] names)
    {
        foreach (var name in names)
        {
            // A new command is created for each name so the bound parameters never pile up across
            // iterations.
            using var command = connection.CreateCommand();
            command.CommandText = Resources.ProviderCatalog.Bgu();
            command.Parameters.AddWithValue(Resources.ProviderCatalog.BgV(), name);
            if (command.ExecuteScalar() is null)
                throw new InvalidDataException(Resources.ProviderCatalog.Bgv() + name + Resources.ProviderCatalog.CL());
        }
    }
    /// <summary>
    /// All three writes happen or none do: any throw before Commit disposes the uncommitted
    /// transaction, which rolls it back.
    /// </summary>
    static void SaveBacktestResult(
        string databasePath,
        string resultId,
        string runKey,
        string sourceId,
        long revision,
        string fingerprint,
        BacktestResultResponse result)
    {
        using var connection = global::WalkForwardAudit.SqliteSchemaChecker.OpenOrCreateConnection(databasePath);
        using var transaction = connection.BeginTransaction();

        using (var claimCommand = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite refuses to run a command on a connection with an open
            // transaction unless the command is enlisted in it.
            claimCommand.Transaction = transaction;
            claimCommand.CommandText = Resources.ProviderCatalog.BgW();
            claimCommand.Parameters.AddWithValue(Resources.ProviderCatalog.BCq(), resultId);
            claimCommand.Parameters.AddWithValue(Resources.ProviderCatalog.BCW(), runKey);
            // The claim must affect exactly one row, so zero or several matches abort the whole
            // save.
            if (claimCommand.ExecuteNonQuery() != 1)
                throw new InvalidDataException(Resources.ProviderCatalog.Bgw());
        }

        using (var headerCommand = connection.CreateCommand())
        {
            headerCommand.Transaction = transaction;
            headerCommand.CommandText = Resources.ProviderCatalog.BgX();
            // The header blob is compressed JSON of the result with empty order and trade
            // collections passed in.
            headerCommand.Parameters.Add(global::WalkForwardAudit.SqliteSchemaChecker.BlobParameter(Resources.ProviderCatalog.aQE(), global::WalkForwardAudit.SqliteSchemaChecker.CompressJson(WithOrdersAndTrades(result, [], []))));
            if (headerCommand.ExecuteNonQuery() != 1)
                throw new InvalidDataException(Resources.ProviderCatalog.Bgx());
        }

        using (var recordCommand = connection.CreateCommand())
        {
            recordCommand.Transaction = transaction;
            recordCommand.CommandText = Resources.ProviderCatalog.BgY();
            recordCommand.Parameters.AddWithValue(Resources.ProviderCatalog.BCW(), runKey);
            recordCommand.Parameters.AddWithValue(Resources.ProviderCatalog.BCw(), sourceId);
            recordCommand.Parameters.AddWithValue(Resources.ProviderCatalog.Bgy(), revision);
            recordCommand.Parameters.AddWithValue(Resources.ProviderCatalog.BgZ(), fingerprint);
            recordCommand.ExecuteNonQuery();
        }

        // Commit comes only after the claim and header checks have both passed.
        transaction.Commit();
    }
    /// <summary>
    /// Id, RunningOn and RemoteJobId come from the arguments, and every other property listed is
    /// taken from source. Any property of the response not listed here keeps its default value.
    /// </summary>
    internal static BacktestResultResponse CloneWithJobInfo(
        string id,
        string remoteJobId,
        string runningOn,
        BacktestResultResponse source)
        => new()
        {
            Id = id,
            Status = source.Status,
            StartedAt = source.StartedAt,
            CompletedAt = source.CompletedAt,
            Algorithm = source.Algorithm,
            Instruments = source.Instruments,
            PrimaryInstrumentId = source.PrimaryInstrumentId,
            ExecutionAccounts = source.ExecutionAccounts,
            MarginSchedules = source.MarginSchedules,
            PortfolioReportingCurrency = source.PortfolioReportingCurrency,
            CurrencyConversionRoutes = source.CurrencyConversionRoutes,
            ExecutionAccountResults = source.ExecutionAccountResults,
            Parameters = source.Parameters,
            Folder = source.Folder,
            RunManifest = source.RunManifest,
            BacktestStartDate = source.BacktestStartDate,
            BacktestEndDate = source.BacktestEndDate,
            StartingEquity = source.StartingEquity,
            FinalEquity = source.FinalEquity,
            TotalReturnPct = source.TotalReturnPct,
            MaxDrawdownPct = source.MaxDrawdownPct,
            CapitalUsageMetrics = source.CapitalUsageMetrics,
            MaxPositiveEquityDelta = source.MaxPositiveEquityDelta,
            TimeWeightedTradeProfit = source.TimeWeightedTradeProfit,
            TotalSwaps = source.TotalSwaps,
            LongSwaps = source.LongSwaps,
            ShortSwaps = source.ShortSwaps,
            TotalTrades = source.TotalTrades,
            WinningTrades = source.WinningTrades,
            LosingTrades = source.LosingTrades,
            WinRate = source.WinRate,
            AverageWin = source.AverageWin,
            AverageLoss = source.AverageLoss,
            ProfitFactor = source.ProfitFactor,
            StoppedEarly = source.StoppedEarly,
            StopReason = source.StopReason,
            StoppedAt = source.StoppedAt,
            Orders = source.Orders,
            Trades = source.Trades,
            EquityCurve = source.EquityCurve,
            CommissionSettlements = source.CommissionSettlements,
            CorporateActions = source.CorporateActions,
            RunningOn = runningOn,
            RemoteJobId = remoteJobId
        };

    /// <summary>
    /// Passes only if the query returns exactly one row whose columns 0 to 3 equal the expected id,
    /// key, revision and fingerprint. Absence, mismatch and extra rows all throw the same error.
    /// </summary>
    static void VerifyResultRecord(
        string databasePath,
        string expectedId,
        string expectedKey,
        long expectedRevision,
        string expectedFingerprint)
    {
        using var connection = global::WalkForwardAudit.SqliteSchemaChecker.OpenReadOnlyDatabase(databasePath);
        using var command = connection.CreateCommand();
        command.CommandText = Resources.ProviderCatalog.BgK();
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw new InvalidDataException(Resources.ProviderCatalog.Bgz());
        // Comparisons are ordinal, and the final Read runs only when every field matched. A true
        // result from it means a second row, which also fails.
        if (!string.Equals(reader.GetString(1), expectedKey, StringComparison.Ordinal)
            || reader.GetInt64(2) != expectedRevision
            || !string.Equals(reader.GetString(3), expectedFingerprint, StringComparison.Ordinal)
            || !string.Equals(reader.GetString(0), expectedId, StringComparison.Ordinal)
            || reader.Read())
            throw new InvalidDataException(Resources.ProviderCatalog.Bgz());
    }

    /// <summary>
    /// Each record carries its range as UTC ticks and its payload as gzip-compressed JSON bytes.
    /// </summary>
    sealed record BarGroupRecord(string InstrumentId, string Timeframe, int Count, long StartUtcTicks,
        long EndUtcTicks, int Index, byte[] JsonGz);
    sealed record ChunkInfo(int Index, int StartOffset, int Count, long MinUtcTicks, long MaxUtcTicks,
        byte[] JsonGz);

    /// <summary>
    /// Builds roll DTOs by resolving each roll's symbol through SymbolInstrumentMap, which must be
    /// assigned before ToRollDto is called.
    /// </summary>
    private sealed class RollMapper
    {
        public IReadOnlyDictionary<Symbol, BacktestInstrumentRequest> SymbolInstrumentMap;

        internal BacktestContinuousFuturesRollDto ToRollDto(ContinuousFuturesRollRecord roll)
        {
            // The DTO's InstrumentId and Symbol come from the mapped instrument request, not from
            // the roll itself.
            var instrument = ResultSerializer.RequireInstrument(roll.Symbol, SymbolInstrumentMap, Resources.ProviderCatalog.Emt());
            return new BacktestContinuousFuturesRollDto
            {
                InstrumentId = instrument.Id,
                Symbol = instrument.Symbol,
                FromContract = roll.FromContract,
                ToContract = roll.ToContract,
                RollTimeUtc = roll.RollTimeUtc,
                ExecutedAtUtc = roll.ExecutedAtUtc,
                Handling = roll.Kind.ToString(),
                Kind = roll.Kind.ToString(),
                AutoRoll = roll.AutoRoll ? Resources.ProviderCatalog.wa() : Resources.ProviderCatalog.wA(),
                RollGroupIds = roll.RollGroupIds.ToList(),
                FromPrice = roll.FromPrice,
                ToPrice = roll.ToPrice,
                AdjustmentMode = roll.AdjustmentMode.ToString(),
                Adjustment = roll.Adjustment,
                ClosedQuantity = roll.ClosedQuantity,
                ReopenedQuantity = roll.ReopenedQuantity,
                CloseOrderIds = roll.CloseOrderIds.ToList(),
                ReopenOrderIds = roll.ReopenOrderIds.ToList(),
                CloseFillPrice = roll.CloseFillPrice,
                ReopenFillPrice = roll.ReopenFillPrice,
                Commission = roll.Commission,
                SpreadAndSlippageCost = roll.SpreadAndSlippageCost,
                Note = roll.Note
            };
        }
    }

    /// <summary>
    /// Points whose timestamp is not a page edge are always kept. At an edge, only occurrences in
    /// [Start, Start + Count) survive.
    /// </summary>
    sealed class IndicatorPointFilter
    {
        /// <summary>
        /// Must contain every edge timestamp, because the indexer below throws KeyNotFoundException
        /// for a missing key.
        /// </summary>
        public Dictionary<System.DateTime, int> BaselineOccurrences;
        /// <summary>
        /// Running per-timestamp counter that ShouldIncludePoint mutates. Points must therefore be
        /// fed in display order, and one instance serves a single pass.
        /// </summary>
        public Dictionary<System.DateTime, int> OccurrenceCounts;
        public PageCursor Cursor;
        internal bool ShouldIncludePoint(
            ChartIndicatorPointDto point)
        {
            if (!Cursor.EdgeOccurrences.TryGetValue(point.Timestamp,
                    out (int Start, int Count, int Expected) range))
                return true;
            // A point that carries its own DisplayOccurrence is judged by that value and leaves
            // the counter untouched.
            int? occurrence = point.DisplayOccurrence;
            if (!occurrence.HasValue)
            {
                // If the baseline count for this edge differs from the count the cursor expects,
                // unnumbered points at that edge are all dropped.
                if (BaselineOccurrences[point.Timestamp] != range.Expected)
                    return false;
                // Example: with Start 2 and Count 3, unnumbered points at one edge receive
                // occurrences 0, 1, 2, 3, 4 and 5, and only 2, 3 and 4 pass.
                occurrence = OccurrenceCounts.GetValueOrDefault(point.Timestamp);
                OccurrenceCounts[point.Timestamp] = occurrence.Value + 1;
            }
            return occurrence >= range.Start
                && occurrence < range.Start + range.Count;
        }
    }
}
