using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>The reads and writes the research routes call: one stored bar by position, and an in-memory job's result saved before its header is read.</summary>
public sealed partial class ResultSerializer
{
    /// <summary>
    /// The one-bar page at a position of the instrument's stored bars, with the series' total; the
    /// series is named by its timeframe as the bar writer names it.
    /// </summary>
    public Task<PersistedBarPage> LoadPersistedBarsAsync(string jobId, BacktestInstrumentRequest instrument, int position) =>
        Task.FromResult(LoadBarPage(GetJobFolder(jobId), jobId, instrument.Id, WELVORO.Core.Models.Timeframe.Parse(instrument.DataResolution!).ToString(), position, 1));

    public Task SaveResultsAsync(string jobId, BacktestJob job) =>
        SaveTerminalStateAsync(jobId, job, BacktestJobStatus.Completed, job.StartedAt, null);
}
