/*
 * Starts the API in-process and resolves the batch backtest service from it, then checks three
 * things: a two-item batch whose items both fail is reported and saved as failed, bad requests and
 * ids are refused before anything is stored, and the static helpers copy a stored history entry or
 * job into a batch record. Each test gets its own ApiHost and data folder, so every test's batch
 * list starts empty.
 */
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.BatchBacktest;

public sealed class BatchBacktestTests
{
    private static readonly DateTime Start = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every item runs over the same five days from Start, and only the algorithm name differs
    /// between items.
    /// </summary>
    private static BacktestRequest Backtest(string algorithm) => new([], Start, Start.AddDays(5), string.Empty) { Algorithm = algorithm };

    [Fact]
    public async Task A_batch_runs_its_items_through_the_backtest_service_whose_starts_stop_at_the_licence_check_and_is_saved_as_failed()
    {
        await using var api = await ApiHost.StartAsync();
        var batches = api.App.Services.GetRequiredService<BatchBacktestService>();

        var batchId = batches.StartBatch(new BatchBacktestRequest { BatchName = "pair", Backtests = [Backtest("MovingAverageCrossover"), Backtest("Other")] });
        // Awaiting the batch's Completion lets every item finish before its status and manifest
        // are read, so no item is still running when they are checked.
        await Assert.Single(batches.GetAllBatches()).Completion;
        var status = batches.GetBatchStatus(batchId)!;
        // The manifest is loaded from the repository to check the saved copy, not only the
        // in-memory status.
        var stored = api.App.Services.GetRequiredService<JobRepository>().LoadBatchManifest(batchId)!;

        // Each item's start reads Localization.StringTable in the licence check (NativeLicenseService.PathsAndReasons.cs:31).
        Assert.Equal(nameof(BatchBacktestStatus.Failed), status.Status);
        // Failed items still count as completed, so two of two done gives 100 percent progress
        // with no successes.
        Assert.Equal((2, 2, 0, 100d), (status.CompletedBacktests, status.FailedBacktests, status.SuccessfulBacktests, status.ProgressPercent));
        Assert.All(status.Items, item => Assert.Equal(BacktestJobStatus.Failed, item.Status));
        // The batch's error is the first item's error.
        Assert.Equal(status.Items[0].Error, status.Error);
        Assert.Equal(nameof(BatchBacktestStatus.Failed), stored.Status);
        Assert.Equal(["Failed", "Failed"], stored.Items.Select(item => item.Status));
        Assert.Null(batches.GetBatchStatus("missing"));
    }

    [Fact]
    public async Task A_batch_without_backtests_or_slots_is_refused_and_an_invalid_id_is_not_read()
    {
        await using var api = await ApiHost.StartAsync();
        var batches = api.App.Services.GetRequiredService<BatchBacktestService>();

        // A request without backtests, a concurrency limit of zero and an id containing "../" are
        // each refused with ArgumentException, and the list stays empty.
        Assert.Throws<ArgumentException>(() => batches.StartBatch(new BatchBacktestRequest()));
        Assert.Throws<ArgumentException>(() => batches.StartBatch(new BatchBacktestRequest { Backtests = [Backtest("A")], MaxConcurrentBacktests = 0 }));
        Assert.Throws<ArgumentException>(() => batches.GetBatchStatus("../other"));
        Assert.Empty(batches.GetAllBatches());
    }

    [Fact]
    public void A_stored_backtest_is_copied_into_its_record_only_with_an_exact_status_and_a_completed_one_only_with_its_result()
    {
        // A fresh record at 40 percent is built for each copy, so the copies never share state.
        BacktestJobRecord Record() => new() { Request = Backtest("A"), ProgressPercent = 40 };
        var failed = new BacktestHistoryEntry { Id = "b1", Status = "Failed", Error = "no data", TotalTrades = 3 };
        var completed = new BacktestHistoryEntry { Id = "b2", Status = "Completed", FinalEquity = 1100 };

        var failedRecord = Record();
        BatchBacktestService.CopyHistoryToRecord(failedRecord, failed, null);
        var completedRecord = Record();
        BatchBacktestService.CopyHistoryToRecord(completedRecord, completed, new BacktestResultResponse { ProfitFactor = 1.5m, WinRate = 0.6m });

        // A failed entry keeps the record's 40 percent and takes its error and trade count; with
        // no result passed, ProfitFactor stays null.
        Assert.Equal((BacktestJobStatus.Failed, 40d, "no data", 3), (failedRecord.Status, failedRecord.ProgressPercent, failedRecord.Error, failedRecord.TotalTrades));
        Assert.Null(failedRecord.ProfitFactor);
        // A completed entry sets progress to 100, takes ProfitFactor and WinRate from the result
        // and FinalEquity from the entry.
        Assert.Equal((BacktestJobStatus.Completed, 100d, 1.5m, 0.6m, 1100m), (completedRecord.Status, completedRecord.ProgressPercent, completedRecord.ProfitFactor, completedRecord.WinRate, completedRecord.FinalEquity));
        // A completed entry without a result, a status differing only in case, and this new job
        // are each refused.
        Assert.Throws<InvalidDataException>(() => BatchBacktestService.CopyHistoryToRecord(Record(), completed, null));
        Assert.Throws<ArgumentException>(() => BatchBacktestService.CopyHistoryToRecord(Record(), new BacktestHistoryEntry { Id = "b3", Status = "failed" }, null));
        Assert.Throws<InvalidDataException>(() => BatchBacktestService.CopyJobToRecord(Record(), new BacktestJob("running", Backtest("A"))));
    }
}
