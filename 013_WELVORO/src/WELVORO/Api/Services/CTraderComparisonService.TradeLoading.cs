/*
 * Loads the closed trades for one comparison row from two sources, the stored local backtest
 * result and the cTrader report file, and pairs each trade with a net profit list aligned by
 * index. Net profits are matched through a dictionary from TradeRecord to a queue of values, so
 * equal records take their values in order. Known loader failures are rethrown as
 * CTraderComparisonTradesException with status 404 when the local result is missing and 409
 * otherwise. A manifest writer serializes JSON to a temporary file beside the report path and then
 * moves it over that path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;

namespace WELVORO.Api.Services;

public sealed partial class CTraderComparisonService : IDisposable, IAsyncDisposable
{
    private async Task<(IReadOnlyList<TradeRecord> Trades, IReadOnlyList<decimal?> NetProfits)> LoadLocalTradesAsync(
        CTraderComparisonRequest request,
        CTraderComparisonResultRow resultRow)
    {
        var backtestId = resultRow.BacktestId;
        // A matched candidate's own optimization id takes priority, and the request-level id is
        // the fallback only when the candidate's id is blank or no candidate matches.
        var candidate = request.Candidates.FirstOrDefault(item => item.BacktestId == backtestId);
        var optimizationId = string.IsNullOrWhiteSpace(candidate?.OptimizationId)
            ? request.OptimizationId
            : candidate.OptimizationId;

        BacktestResultResponse? result;
        try
        {
            // The optimization store is used only when a candidate matched and an optimization id
            // exists. A request-level optimization id with no matching candidate still falls back
            // to the plain result store.
            result = candidate is not null && !string.IsNullOrWhiteSpace(optimizationId)
                ? await optimizationResultSerializer.LoadOptimizationBacktestAsync(optimizationId, backtestId).ConfigureAwait(false)
                : await resultSerializer.LoadResultAsync(backtestId).ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            throw new CTraderComparisonTradesException(409, Localization.Messages.dfo(), ex.Message);
        }
        catch (InvalidDataException ex)
        {
            throw new CTraderComparisonTradesException(409, Localization.Messages.dfo(), ex.Message);
        }

        // A missing result is reported as 404, unlike the 409 used for malformed or rejected data.
        if (result is null)
            throw new CTraderComparisonTradesException(
                404,
                Localization.Messages.dfP(),
                Localization.Messages.dfp() + backtestId + Localization.Messages.dfQ());

        try
        {
            var trades = ProjectClosedTrades(result.Trades, result.TotalTrades);
            var netProfits = new Dictionary<TradeRecord, Queue<decimal?>>();
            // This loop skips open trades and trades missing exit time, exit price or gross
            // profit. It builds each record from the same fields passed to ProjectClosedTrades, so
            // the lookup below depends on TradeRecord equality matching those projected records.
            foreach (var trade in result.Trades)
            {
                if (trade.IsOpen ||
                    !trade.ExitTime.HasValue ||
                    !trade.ExitPrice.HasValue ||
                    !trade.GrossProfitAccountCurrency.HasValue)
                    continue;

                var record = new TradeRecord(
                    NormalizeDirection(trade.Direction, $"{Localization.Messages.Pe()}{trade.Id}"),
                    trade.EntryTime,
                    trade.ExitTime.Value,
                    trade.EntryPrice,
                    trade.ExitPrice.Value,
                    trade.Quantity,
                    trade.GrossProfitAccountCurrency.Value);
                EnqueueNetProfit(netProfits, record, trade.NetProfitAccountCurrency);
            }

            // Values are dequeued per match. For example, two equal records with net profits 5 and
            // 7 get 5 and then 7 in projected order, and a third equal record gets null.
            return (trades, trades
                .Select(trade => netProfits.TryGetValue(trade, out var queue) && queue.Count > 0 ? queue.Dequeue() : null)
                .ToList());
        }
        catch (InvalidDataException ex)
        {
            throw new CTraderComparisonTradesException(409, Localization.Messages.dfq(), ex.Message);
        }
    }

    private static async Task<(IReadOnlyList<TradeRecord> Trades, IReadOnlyList<decimal?> NetProfits)> LoadCTraderTradesAsync(
        CTraderComparisonResultRow resultRow,
        CancellationToken cancellationToken)
    {
        // The path is checked before any read. The row's Error text is appended to the message
        // only when it is non-null.
        if (string.IsNullOrWhiteSpace(resultRow.CTraderReportPath) || !File.Exists(resultRow.CTraderReportPath))
            throw new CTraderComparisonTradesException(
                409,
                Localization.Messages.dfR(),
                Localization.Messages.dfr() + resultRow.BacktestId + Localization.Messages.dfS()
                + (resultRow.Error == null ? string.Empty : Localization.Messages.dfs() + resultRow.Error));

        try
        {
            var report = await LoadReportAsync(resultRow.CTraderReportPath, cancellationToken).ConfigureAwait(false);
            // The report is read a second time to get net profits keyed by the same records that
            // the first read returned as trades.
            var netProfits = await LoadReportNetProfitsAsync(resultRow.CTraderReportPath, cancellationToken).ConfigureAwait(false);
            return (report.Trades, report.Trades
                .Select(trade => netProfits.TryGetValue(trade, out var queue) && queue.Count > 0 ? queue.Dequeue() : null)
                .ToList());
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
        {
            // Only data, JSON and IO failures become 409. Other exceptions, including
            // cancellation, propagate unchanged.
            throw new CTraderComparisonTradesException(409, Localization.Messages.dfT(), ex.Message);
        }
    }

    private static async Task WriteManifestAsync(
        string reportPath,
        CTraderComparisonReportManifest manifest,
        CancellationToken cancellationToken)
    {
        // GetDirectoryName returns null for a root path, so such a path fails here before anything
        // is written.
        var directory = Path.GetDirectoryName(reportPath)
            ?? throw new InvalidOperationException(Localization.Messages.dHK());
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target's own directory, so the move below is a rename
        // within one volume.
        var tempPath = Path.Combine(
            directory,
            string.Concat(
                Localization.Messages.Bc(),
                Path.GetFileName(reportPath),
                Localization.Messages.Bc(),
                Guid.NewGuid().ToString(Localization.Messages.CS()),
                Localization.Messages.yV()));
        try
        {
            await File.WriteAllTextAsync(
                tempPath,
                WelvoroJsonSerializer.Serialize(manifest, ManifestJsonOptions),
                cancellationToken).ConfigureAwait(false);
            // Passing true overwrites an existing manifest at reportPath.
            File.Move(tempPath, reportPath, true);
        }
        finally
        {
            // This removes the temporary file when writing or moving failed. After a successful
            // move it no longer exists, so nothing is deleted.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }
}
