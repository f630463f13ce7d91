/*
 * Persists bar data into a SQLite artifact database and reads bars and full backtest results back
 * from it or from an output folder. SaveBarGroups groups the bars by instrument and timeframe,
 * turns each group into records through a GroupWriteContext, and inserts them all in one
 * transaction. It refuses to save when rows for the backtest already exist. LoadBars and
 * LoadBarPage join persisted bars with a snapshot from an active writer registered for the folder,
 * retrying until both sides agree on the committed count. ReadBacktestResult and LoadFullResult
 * read a result header, reject one that carries trades or orders inline, and attach those lists
 * from separate artifacts through WithOrdersAndTrades.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Api.Models;
using App.Conversion;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public sealed partial class ResultSerializer
{
    private void SaveBarGroups(string outputFolder, string backtestId, IReadOnlyList<BarDto> bars)
    {
        // The context carries the backtest id used by every insert below, and its ToRecords turns
        // each group into one or more records.
        var context = new GroupWriteContext();
        context.BacktestId = backtestId;
        // Validation and record building happen before any connection is opened, so bad input
        // fails without touching the database.
        ValidateBars(bars);
        // Ordinal ordering by instrument, then timeframe, gives a culture-independent record
        // order; SelectMany flattens groups that ToRecords splits into several indexed records.
        List<BarGroupRecord> records = bars
            .GroupBy(DelegateCache.KeySelectors.BarGroupKey)
            .OrderBy(DelegateCache.KeySelectors.GroupInstrumentId, StringComparer.Ordinal)
            .ThenBy(DelegateCache.KeySelectors.GroupTimeframe, StringComparer.Ordinal)
            .SelectMany(context.ToRecords)
            .ToList();

        using SqliteConnection connection = SqliteSchemaChecker.OpenConnection(GetArtifactDatabasePath(outputFolder));
        EnsureArtifactSchema(connection);
        using SqliteTransaction transaction = connection.BeginTransaction();

        // The check runs inside the insert transaction. Any returned row means groups already
        // exist for this backtest, and the save throws instead of adding duplicate or mixed
        // groups.
        using (SqliteCommand existsCommand = connection.CreateCommand())
        {
            existsCommand.Transaction = transaction;
            existsCommand.CommandText = Resources.ProviderCatalog.BarGroupsExistQuery();
            existsCommand.Parameters.AddWithValue(Resources.ProviderCatalog.BacktestIdParameter(), context.BacktestId);
            if (existsCommand.ExecuteScalar() != null)
            {
                throw new InvalidDataException(Resources.ProviderCatalog.BarGroupsExistPrefix() + context.BacktestId + Resources.ProviderCatalog.BarGroupsExistSuffix());
            }
        }

        // Every insert shares the one transaction. If any insert throws, the transaction is
        // disposed uncommitted and nothing from this call is kept.
        foreach (BarGroupRecord record in records)
        {
            using SqliteCommand insertCommand = connection.CreateCommand();
            insertCommand.Transaction = transaction;
            insertCommand.CommandText = Resources.ProviderCatalog.InsertBarGroupStatement();
            insertCommand.Parameters.AddWithValue(Resources.ProviderCatalog.BacktestIdParameter(), context.BacktestId);
            insertCommand.Parameters.AddWithValue(Resources.ProviderCatalog.InstrumentIdParameter(), record.InstrumentId);
            insertCommand.Parameters.AddWithValue(Resources.ProviderCatalog.TimeframeParameter(), record.Timeframe);
            insertCommand.Parameters.AddWithValue(Resources.ProviderCatalog.IndexParameter(), record.Index);
            insertCommand.Parameters.AddWithValue(Resources.ProviderCatalog.StartTicksParameter(), record.StartUtcTicks);
            insertCommand.Parameters.AddWithValue(Resources.ProviderCatalog.EndTicksParameter(), record.EndUtcTicks);
            insertCommand.Parameters.AddWithValue(Resources.ProviderCatalog.CountParameter(), record.Count);
            insertCommand.Parameters.Add(SqliteSchemaChecker.CreateBlobParameter(Resources.ProviderCatalog.PayloadParameter(), record.JsonGz));
            insertCommand.ExecuteNonQuery();
        }

        // Commit is the only point where the inserted groups become durable.
        transaction.Commit();
    }

    private IReadOnlyList<BarDto> LoadBars(
        string outputFolder,
        string backtestId,
        string instrumentId,
        string timeframe,
        DateTime? from,
        DateTime? to)
    {
        var filter = new DateRangeFilter();
        filter.From = from;
        filter.To = to;

        // Without an instrument, a timeframe or an active writer for the folder, only persisted
        // bars are returned, with the date range passed through to the read.
        if (string.IsNullOrWhiteSpace(instrumentId)
            || string.IsNullOrWhiteSpace(timeframe)
            || !activeBarWriters.TryGetValue(outputFolder, out BacktestBarArtifactWriter writer))
        {
            return ReadPersistedBars(outputFolder, backtestId, instrumentId, timeframe, filter.From, filter.To);
        }

        // The persisted read and the writer snapshot are taken separately, so the writer may
        // persist bars in between. A count mismatch means the two views overlap or leave a gap, so
        // the attempt is repeated, up to eight times. Example: persisted 100 with the snapshot at
        // 120 committed retries; if the next attempt sees 120 on both sides with 5 pending, 125
        // bars are combined.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            // Persisted bars are read without the range so their count can be compared with
            // CommittedCount; a null result counts as empty.
            IReadOnlyList<BarDto> persisted = ReadPersistedBars(outputFolder, backtestId, instrumentId, timeframe, null, null) ?? Array.Empty<BarDto>();
            ArtifactBarSnapshot snapshot;
            try
            {
                snapshot = writer.Snapshot(backtestId, instrumentId, timeframe);
            }
            catch (ObjectDisposedException)
            {
                return ReadPersistedBars(outputFolder, backtestId, instrumentId, timeframe, filter.From, filter.To);
            }

            if (persisted.Count != snapshot.CommittedCount)
            {
                continue;
            }

            // checked makes an overflowing sum throw instead of producing a negative capacity.
            var combined = new List<BarDto>(checked(persisted.Count + snapshot.Bars.Count));
            combined.AddRange(persisted);
            combined.AddRange(snapshot.Bars);
            // Persisted bars come first and the snapshot's pending bars follow; the date filter is
            // applied only after they are joined.
            return combined.Where(filter.Includes).ToList();
        }

        throw new IOException(Resources.ProviderCatalog.MessagePrefix() + outputFolder + Resources.ProviderCatalog.BarsUnstableSuffix());
    }

    private PersistedBarPage LoadBarPage(string outputFolder, string backtestId, string instrumentId, string timeframe, int offset, int count)
    {
        if (!activeBarWriters.TryGetValue(outputFolder, out BacktestBarArtifactWriter writer))
        {
            return ReadPersistedBarPage(outputFolder, backtestId, instrumentId, timeframe, offset, count);
        }

        for (int attempt = 0; attempt < 8; attempt++)
        {
            // A null page counts as zero total. TotalCount is the persisted total used for the
            // consistency check, not the page length.
            PersistedBarPage persisted = ReadPersistedBarPage(outputFolder, backtestId, instrumentId, timeframe, offset, count) ?? new PersistedBarPage(0, new List<BarDto>());
            ArtifactBarSnapshot snapshot;
            try
            {
                snapshot = writer.Snapshot(backtestId, instrumentId, timeframe);
            }
            catch (ObjectDisposedException)
            {
                return ReadPersistedBarPage(outputFolder, backtestId, instrumentId, timeframe, offset, count);
            }

            if (persisted.TotalCount != snapshot.CommittedCount)
            {
                continue;
            }

            // The page indexes a virtual sequence: positions below CommittedCount come from the
            // persisted page, and positions from CommittedCount up to total come from the
            // snapshot's pending bars.
            int total = checked(snapshot.CommittedCount + snapshot.Bars.Count);
            // Math.Max keeps the capacity non-negative when offset lies past total.
            var pageBars = new List<BarDto>(Math.Min(count, Math.Max(0, total - offset)));
            pageBars.AddRange(persisted.Bars);
            // Example: 10 committed, 5 pending, offset 8, count 5 gives total 15, start
            // max(8,10)=10 and end min(15,13)=13. Skip 0 and take 3 then add pending bars 10–12
            // after the persisted bars.
            int start = Math.Max(offset, snapshot.CommittedCount);
            // The sum is done in long so a huge count such as int.MaxValue plus an offset cannot
            // overflow before being clamped to total.
            int end = checked((int)Math.Min((long)total, (long)offset + (long)count));
            // start is at or past end when the page ends before the pending bars or offset is
            // beyond total, and then only persisted bars are returned.
            if (start < end)
            {
                pageBars.AddRange(snapshot.Bars.Skip(start - snapshot.CommittedCount).Take(end - start));
            }

            return new PersistedBarPage(total, pageBars);
        }

        throw new IOException(Resources.ProviderCatalog.MessagePrefix() + outputFolder + Resources.ProviderCatalog.BarPageUnstableSuffix());
    }

    /// <summary>
    /// The copy keeps each listed property of source by plain assignment, so collections are shared
    /// rather than duplicated, and only Orders and Trades are replaced. Any property not listed
    /// here is left at its default in the copy.
    /// </summary>
    private static BacktestResultResponse WithOrdersAndTrades(BacktestResultResponse source, List<BacktestOrderDto> orders, List<TradeDto> trades) => new()
    {
        Id = source.Id,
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
        HistoricalQuoteExecutionAudit = source.HistoricalQuoteExecutionAudit,
        TickQuoteQuality = source.TickQuoteQuality,
        RecordedQuoteScenarioAudits = source.RecordedQuoteScenarioAudits,
        PercentageSwapValuationAudits = source.PercentageSwapValuationAudits,
        TerminalPositionAudit = source.TerminalPositionAudit,
        HistoricalQuoteWindows = source.HistoricalQuoteWindows,
        MarketDepthReplay = source.MarketDepthReplay,
        ContinuousFuturesRolls = source.ContinuousFuturesRolls,
        Warnings = source.Warnings,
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
        Orders = orders,
        Trades = trades,
        EquityCurve = source.EquityCurve,
        CommissionSettlements = source.CommissionSettlements,
        CorporateActions = source.CorporateActions,
        RunningOn = source.RunningOn,
        RemoteJobId = source.RemoteJobId,
    };

    /// <summary>
    /// The database is opened read-only, and the method returns null when the query yields no
    /// result payload.
    /// </summary>
    internal static BacktestResultResponse ReadBacktestResult(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath, Resources.ProviderCatalog.DatabasePathParameterName());

        BacktestResultResponse header;
        using (SqliteConnection connection = SqliteSchemaChecker.OpenReadOnlyConnection(databasePath))
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = Resources.ProviderCatalog.SelectResultQuery();
            // The as cast turns a missing row or a non-blob value into null rather than throwing.
            byte[] payload = command.ExecuteScalar() as byte[];
            header = payload == null ? null : SqliteSchemaChecker.DeserializeCompressed<BacktestResultResponse>(payload);
        }

        if (header == null)
        {
            return null;
        }

        // When the header has no id, the database path serves as the key for the artifact reads
        // and in error messages.
        string backtestId = string.IsNullOrWhiteSpace(header.Id) ? databasePath : header.Id;

        List<TradeDto> inlineTrades = header.Trades;
        List<BacktestOrderDto> inlineOrders = header.Orders;
        // Trades and orders are expected only in their own artifacts; a header that also carries
        // non-empty lists is treated as invalid data.
        if ((inlineTrades != null && inlineTrades.Count != 0) || (inlineOrders != null && inlineOrders.Count != 0))
        {
            throw new InvalidDataException(Resources.ProviderCatalog.MessagePrefix() + backtestId + Resources.ProviderCatalog.InlineItemsSuffix());
        }

        // Offset 0 with count int.MaxValue reads each artifact in full.
        List<TradeDto> trades = ReadArtifactPage<TradeDto>(databasePath, backtestId, Resources.ProviderCatalog.TradesArtifact(), 0, int.MaxValue, DelegateCache.KeySelectors.DeserializeTrades).Items;
        List<BacktestOrderDto> orders = ReadArtifactPage<BacktestOrderDto>(databasePath, backtestId, Resources.ProviderCatalog.OrdersArtifact(), 0, int.MaxValue, DelegateCache.KeySelectors.DeserializeOrders).Items;
        return WithOrdersAndTrades(header, orders, trades);
    }

    /// <summary>
    /// This folder-based counterpart to ReadBacktestResult reads the header from a JSON artifact
    /// and caches the assembled result; it returns null when no header is found.
    /// </summary>
    private BacktestResultResponse LoadFullResult(string outputFolder)
    {
        BacktestResultResponse header = ReadJsonArtifact<BacktestResultResponse>(outputFolder, Resources.ProviderCatalog.ResultFileName());
        if (header == null)
        {
            return null;
        }

        List<TradeDto> inlineTrades = header.Trades;
        List<BacktestOrderDto> inlineOrders = header.Orders;
        if ((inlineTrades != null && inlineTrades.Count != 0) || (inlineOrders != null && inlineOrders.Count != 0))
        {
            throw new InvalidDataException(Resources.ProviderCatalog.MessagePrefix() + outputFolder + Resources.ProviderCatalog.InlineItemsSuffix());
        }

        List<TradeDto> trades = ReadArtifactPage<TradeDto>(outputFolder, Resources.ProviderCatalog.TradesArtifact(), 0, int.MaxValue, DelegateCache.KeySelectors.DeserializeTrades).Items;
        List<BacktestOrderDto> orders = ReadArtifactPage<BacktestOrderDto>(outputFolder, Resources.ProviderCatalog.OrdersArtifact(), 0, int.MaxValue, DelegateCache.KeySelectors.DeserializeOrders).Items;
        BacktestResultResponse result = WithOrdersAndTrades(header, orders, trades);
        // The cached result is the one with the artifact orders and trades already attached.
        CacheResult(outputFolder, result);
        return result;
    }
}
