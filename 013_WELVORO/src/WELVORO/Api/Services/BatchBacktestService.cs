/*
 * Tracks batch backtest jobs and their per-item records: it copies finished child job or stored
 * history state into item records, derives a batch status from the item statuses, and builds
 * status responses that prefer live child jobs over manifest data. Item processing loads stored
 * history under the job's own SyncRoot, and broadcasting reports each finished item over the web
 * socket. Shutdown starts once through BeginShutdown, which cancels known jobs and runs
 * ShutdownAsync. ShutdownAsync waits for executions to drain, awaits their tasks, completes and
 * disposes every job, and gathers all errors into one AggregateException. The shared syncRoot
 * guards the jobs map, the execution task list, the collected shutdown failures and shutdownTask.
 */
using App.Conversion;
using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;
namespace WELVORO.Api.Services;
public sealed partial class BatchBacktestService: IAsyncDisposable, IDisposable {
 internal const string ExecutionPrefix="batch-backtest-execution-";
 private readonly BacktestService backtestService;
 private readonly ResultSerializer resultSerializer;
 private readonly BatchBacktestResultSerializer batchResultSerializer;
 private readonly WebSocketHandler webSocketHandler;private readonly JobRepository jobRepository;private readonly ILogger<BatchBacktestService> logger;
 /// <summary>
 /// shutdownTask holds the single shutdown run, so repeated BeginShutdown calls return the same
 /// task.
 /// </summary>
 private Task? shutdownTask;private int activeExecutionCount;
 /// <summary>
 /// Set to 1 with Volatile.Write so other threads can read the request without taking syncRoot.
 /// </summary>
 private int shutdownRequested;
 /// <summary>
 /// Rejects jobs that are not in a terminal status or have no CompletedAt. A Completed job is
 /// stored at 100 percent even if its last report was lower, for example 97. When CompletedSummary
 /// is null the record keeps whatever metric values it already had.
 /// </summary>
 internal static void CopyJobToRecord(BacktestJobRecord record,BacktestJob job) {
 ArgumentNullException.ThrowIfNull(record);
 ArgumentNullException.ThrowIfNull(job);
 if(!IsTerminalStatus(job.Status))
 throw new InvalidDataException($"Batch backtest job {job.Id} cannot be stored while its status is {job.Status}.");
 if(job.CompletedAt is not DateTime completedAt)
 throw new InvalidDataException("Batch backtest job "+job.Id+" has no completion time.");
 record.Status=job.Status;
 record.ProgressPercent=job.Status==BacktestJobStatus.Completed?100: job.ProgressPercent;
 record.ProcessedBars=job.ProcessedBars;record.TotalBars=job.TotalBars;
 record.StartedAt=job.StartedAt;
 record.CompletedAt=completedAt;
 record.Error=job.Error;
 BacktestCompletedSummary? summary=job.CompletedSummary;
 if(summary==null)
 return;
 record.StartingEquity=summary.StartingEquity;record.FinalEquity=summary.FinalEquity;
 record.TotalReturnPct=summary.TotalReturnPct;
 record.MaxDrawdownPct=summary.MaxDrawdownPct;record.TimeWeightedTradeProfit=summary.TimeWeightedTradeProfit;
 record.ProfitFactor=summary.ProfitFactor;
 record.WinRate=summary.WinRate;
 record.TotalTrades=summary.TotalTrades;
}
 /// <summary>
 /// ProfitFactor and WinRate come only from the stored result, so a Completed history without one
 /// is rejected. Enum.Parse is case-sensitive here, so a status string that does not match an enum
 /// name exactly throws. Statuses other than Completed leave the record's existing progress
 /// unchanged.
 /// </summary>
 internal static void CopyHistoryToRecord(BacktestJobRecord record,BacktestHistoryEntry history,BacktestResultResponse? completedResult) {
 if(history.Status==nameof(BacktestJobStatus.Completed)&&completedResult==null)
 throw new InvalidDataException("Completed backtest "+history.Id+" has no stored result.");
 record.Status=Enum.Parse<BacktestJobStatus>(history.Status,false);
 record.ProgressPercent=record.Status==BacktestJobStatus.Completed?100:record.ProgressPercent;record.StartedAt=history.StartedAt;record.CompletedAt=history.CompletedAt;
 record.Error=history.Error;
 record.StartingEquity=history.StartingEquity;record.FinalEquity=history.FinalEquity;
 record.TotalReturnPct=history.TotalReturnPct;
 record.MaxDrawdownPct=history.MaxDrawdownPct;
 record.TimeWeightedTradeProfit=history.TimeWeightedTradeProfit;
 record.TotalTrades=history.TotalTrades;
 record.ProfitFactor=completedResult?.ProfitFactor;record.WinRate=completedResult?.WinRate;
}
 /// <summary>
 /// With three items all Completed the batch is Completed, or PartiallyCompleted if interrupted.
 /// With none Completed it is Failed. An empty item list counts as Completed unless interrupted.
 /// </summary>
 private static BatchBacktestStatus ResolveBatchStatus(BatchBacktestJob job,bool interrupted=false) {
 lock(job.SyncRoot) {int completed=job.Items.Count(item=>item.Status==BacktestJobStatus.Completed);if(!interrupted&&completed==job.Items.Count)return BatchBacktestStatus.Completed;if(completed>0)return BatchBacktestStatus.PartiallyCompleted;
return BatchBacktestStatus.Failed;
}
 }
 /// <summary>
 /// A live child replaces the status, bar and time fields, but TotalTrades always comes from the
 /// manifest. Progress counts terminal items: four items with one Completed and one Failed give 50.
 /// </summary>
 private static BatchBacktestStatusResponse BuildStatusResponse(BatchBacktestManifest manifest,Func<string,BacktestJob?>?liveChild=null) {
 List<BatchBacktestItemStatus>items=manifest.Items.Select(item=> {
 BacktestJob?live=liveChild?.Invoke(item.LocalBacktestId);
 return live==null?ToItemStatus(item):new(){BatchItemId=item.BatchItemId,ItemIndex=item.ItemIndex,LocalBacktestId=item.LocalBacktestId,Status=live.Status,ProcessedBars=live.ProcessedBars,TotalBars=live.TotalBars,StartedAt=live.StartedAt,CompletedAt=live.CompletedAt,TotalTrades=item.TotalTrades,Error=live.Error};})
.ToList();
int completed=items.Count(item=>IsTerminalStatus(item.Status));
int successful=items.Count(item=>item.Status==BacktestJobStatus.Completed);
int failed=items.Count(item=>item.Status==BacktestJobStatus.Failed);
return new(){BatchId=manifest.BatchId,Status=manifest.Status,BatchName=manifest.BatchName,StartedAt=manifest.StartedAt,CompletedAt=manifest.CompletedAt,
TotalBacktests=items.Count,CompletedBacktests=completed,SuccessfulBacktests=successful,FailedBacktests=failed,ProgressPercent=items.Count==0?0:completed*100d/items.Count,
Error=manifest.Error,Items=items};
}
 /// <summary>
 /// Cancellation is requested only after syncRoot is released, so no job code runs while the lock
 /// is held.
 /// </summary>
 private Task BeginShutdown() {BatchBacktestJob[]jobsToCancel;
 Task started;
 lock(syncRoot) {if(shutdownTask!=null)return shutdownTask;
 Volatile.Write(ref shutdownRequested,1);
 jobsToCancel=jobs.Values.ToArray();
 // With no active executions the drained signal is set here, so ShutdownAsync does not wait on it.
 if(activeExecutionCount==0)
 executionsDrained.TrySetResult();
 shutdownTask=started=Task.Run(ShutdownAsync);
}
foreach(BatchBacktestJob job in jobsToCancel )job.RequestCancellation();
return started;
}
 private async Task ProcessItemAsync(string backtestId,BatchBacktestJob job) {
 BacktestHistoryEntry? history=await resultSerializer.LoadHistoryAsync(backtestId).ConfigureAwait(false);
 BacktestResultResponse? result=history?.Status==nameof(BacktestJobStatus.Completed)?await resultSerializer.LoadResultAsync(backtestId).ConfigureAwait(false):null;
 // Single throws unless exactly one record has this id.
 lock(job.SyncRoot) {BacktestJobRecord record=job.Items.Single(item=>string.Equals(item.LocalBacktestId,backtestId,StringComparison.Ordinal));
 // Missing history marks the item Failed instead of leaving it in its prior status.
 if(history==null) {
 record.Status=BacktestJobStatus.Failed;
 record.CompletedAt=DateTime.UtcNow;
 record.Error="Batch backtest finished without producing its completed result.";
 }
 else
 CopyHistoryToRecord(record,history,result);
 }
 }
 /// <summary>
 /// The record is looked up under the lock and broadcast after it. A broadcast error is only
 /// logged, so it never fails the item.
 /// </summary>
 private async Task BroadcastItemAsync(string backtestId,BatchBacktestJob job) {
 if(webSocketHandler==null)
 return;
 BacktestJobRecord record;
 lock(job.SyncRoot)
 record=job.Items.Single(item=>item.LocalBacktestId==backtestId);
 try {
 await webSocketHandler.BroadcastBatchBacktestItemCompleteAsync(job.BatchId,backtestId,record.Request.Algorithm,BacktestRequestNormalizer.GetPrimaryInstrument(record.Request).Symbol,record.Status.ToString(),record.TotalReturnPct,record.MaxDrawdownPct,record.TimeWeightedTradeProfit,record.ProfitFactor,record.WinRate,record.TotalTrades,record.FinalEquity,record.Error).ConfigureAwait(false);
 }
 catch(Exception ex) {logger.LogWarning(ex,"Failed to broadcast completion for batch item {BacktestId} in batch {BatchId}.",backtestId,job.BatchId);
 }
 }
 private async Task ShutdownAsync() {List<Exception>failures=[];
 BatchBacktestJob[]stoppedJobs=[];
 try {
 try {
 await AwaitTaskAsync(executionsDrained.Task,failures).ConfigureAwait(false);
 Task[]tasks;
 lock(syncRoot) {stoppedJobs=jobs.Values.ToArray();
 tasks=executionTasks.ToArray();
 }
 // Cancelling again covers jobs added after BeginShutdown took its snapshot.
 foreach(BatchBacktestJob job in stoppedJobs )job.RequestCancellation();
 try {
 await Task.WhenAll(tasks).ConfigureAwait(false);
 }
 catch {}
 lock(syncRoot) {failures.AddRange(shutdownFailures);
 shutdownFailures.Clear();
 }
 await AwaitTaskAsync(Task.WhenAll(stoppedJobs.Select(static job=>job.ExecutionTask)),failures).ConfigureAwait(false);
 }
 catch(Exception ex) {AddFailure(failures,ex);
 }
 }
 finally {HashSet<BatchBacktestJob>allJobs=new(ReferenceEqualityComparer.Instance);
 allJobs.UnionWith(stoppedJobs);
 allJobs.UnionWith(jobs.Values);
 foreach(BatchBacktestJob job in allJobs) {
 try {
 job.Complete();
 job.Dispose();
 }
 catch(Exception ex) {AddFailure(failures,ex);
 }
 }
 jobs.Clear();
 }
 if(failures.Count>0)throw new AggregateException("Batch backtest service encountered errors during shutdown.",failures);
 }
 private static async Task AwaitTaskAsync(Task waitTask,List<Exception>failures) {
 try {
 await waitTask.ConfigureAwait(false);
 }
 catch(Exception ex) {AddFailure(failures,waitTask.Exception??ex);
 }
 }
}
