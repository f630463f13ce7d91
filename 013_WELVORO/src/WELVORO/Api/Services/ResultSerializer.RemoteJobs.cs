using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class ResultSerializer
{
    /// <summary>
    /// Stores a result read back from a remote worker under the local job id, in the job's result
    /// store, as a local run's result is stored.
    /// </summary>
    public async Task SaveResultResponseAsync(string jobId, BacktestResultResponse response)
    {
        var folder = GetJobFolder(jobId);
        Directory.CreateDirectory(folder);
        await Task.Run(() => SaveBacktestResult(GetResultDatabasePath(folder), response)).ConfigureAwait(false);
    }
}
