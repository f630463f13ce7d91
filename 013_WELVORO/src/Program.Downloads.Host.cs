/// <summary>
/// The download host's worker that forgets finished cTrader download jobs.
/// </summary>
public partial class Program
{
    private sealed partial class AppHost
    {
        /// <summary>How long a finished cTrader download job stays listed for status polls.</summary>
        private static readonly TimeSpan FinishedDownloadRetention = TimeSpan.FromHours(1);

        /// <summary>
        /// Until the application stops, drops cTrader download jobs that finished more than
        /// <see cref="FinishedDownloadRetention"/> ago, checking once a minute.
        /// </summary>
        internal async Task RunCTraderDownloadWorkerAsync()
        {
            var stopping = App.Lifetime.ApplicationStopping;
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(1), stopping);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                var cutoff = DateTime.UtcNow - FinishedDownloadRetention;
                foreach (var (jobId, job) in CTraderDownloadJobs)
                {
                    bool expired;
                    lock (job)
                        expired = job.CompletedAt < cutoff;
                    if (expired)
                        CTraderDownloadJobs.TryRemove(jobId, out _);
                }
            }
        }
    }
}
