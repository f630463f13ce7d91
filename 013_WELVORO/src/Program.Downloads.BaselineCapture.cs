/*
 * Tracks a bulk market-data download job and wires up host startup tasks. The capture object
 * passes its settings to MassiveData.DownloadAsync along with OnProgress, which folds each
 * progress event into the shared Job record; when the download ends, the final outcome is written
 * into that same record. Every change to Job is made under a lock on Job itself. The shutdown
 * handler's Run initializes endpoints, optionally publishes them, starts lifetime watching,
 * registers a platform-specific shutdown path and launches the cTrader download worker in the
 * background.
 */
using WELVORO.Massive;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Runtime.InteropServices;
using Validation;

public partial class Program
{
    private sealed partial class MassiveBaselineCapture
    {
        internal void OnProgress(MassiveDownloadProgressEvent progress)
        {
            // Progress events and RunDownloadAsync both write this record, so every read and write
            // of Job here happens under this lock.
            lock (Job)
            {
                // A lock-wait report only changes the status and message, then returns early and
                // leaves all counters untouched.
                if (progress.WaitingForLock)
                {
                    // Only a running job is relabelled, so a status already set to anything else
                    // is not overwritten.
                    if (Job.Status == Localization.Messages.StatusRunning())
                    {
                        Job.Status = Localization.Messages.StatusWaitingForLock();
                    }

                    Job.Message = progress.Message;
                    return;
                }

                if (Job.Status == Localization.Messages.StatusWaitingForLock())
                {
                    Job.Status = Localization.Messages.StatusRunning();
                }

                // Clears any lock-wait message once real progress resumes.
                Job.Message = null;
                // Math.Max keeps the counters from moving backwards: with 5 completed symbols
                // recorded, a late event reporting 3 leaves 5.
                Job.CompletedSymbols = Math.Max(Job.CompletedSymbols, progress.CompletedSymbols);
                Job.CurrentSymbol = string.IsNullOrEmpty(progress.Symbol) ? Job.CurrentSymbol : progress.Symbol;
                Job.BarsDownloaded = Math.Max(Job.BarsDownloaded, progress.BarsDownloaded);
                // Period fields are overwritten rather than maxed, and only when the event carries
                // a positive period total; events with a zero total keep the previous period
                // state.
                if (progress.TotalPeriods > 0)
                {
                    Job.CompletedPeriods = progress.CompletedPeriods;
                    Job.TotalPeriods = progress.TotalPeriods;
                    if (!string.IsNullOrEmpty(progress.CurrentPeriod))
                    {
                        Job.CurrentPeriod = progress.CurrentPeriod;
                    }
                }
            }
        }

        internal async Task RunDownloadAsync()
        {
            // Captured locally because the finally block clears Job.CancellationSource before
            // disposing the source.
            var cancellation = Job.CancellationSource;
            try
            {
                try
                {
                    var result = await MassiveData.DownloadAsync(
                        new MassiveDownloadRequest
                        {
                            Symbols = Symbols,
                            Resolution = Resolution,
                            FromDate = FromDate,
                            ToDate = ToDate,
                            ResumeIfPossible = Request.ResumeIfPossible,
                            RefreshCorporateActions = Request.RefreshCorporateActions,
                            MaxDegreeOfParallelism = Request.MaxDegreeOfParallelism,
                            QuoteStorageMode = QuoteStorageMode,
                            QuoteArchiveTransport = QuoteArchiveTransport,
                            TradeArchiveTransport = TradeArchiveTransport,
                            CompactArchive = Request.CompactArchive,
                            ArchiveCohortManifestPath = Request.ArchiveCohortManifestPath,
                            ArchiveCapacityPlanPath = Request.ArchiveCapacityPlanPath,
                        },
                        OnProgress,
                        RunBaselineCapture,
                        RunFinalCapture,
                        cancellation.Token);

                    lock (Job)
                    {
                        // Final figures replace the running counters outright, since they come
                        // from the completed result rather than from individual events.
                        Job.CompletedSymbols = result.SuccessfulSymbols;
                        Job.BarsDownloaded = result.TotalBars;
                        Job.Errors = result.Errors;
                        Job.CompletedAt = DateTime.UtcNow;
                        Job.Status = result.Success
                            ? Localization.Messages.StatusCompleted()
                            : Localization.Messages.StatusFailed();
                        Job.Message = null;
                    }
                }
                catch (Exception ex)
                {
                    // Classify receives whether cancellation was requested, and the status it
                    // returns decides the log level below.
                    var (status, error) = Analytics.Series.JobOutcome.Classify(ex, cancellation.IsCancellationRequested);
                    lock (Job)
                    {
                        Job.Status = status;
                        Job.Error = error;
                        Job.CompletedAt = DateTime.UtcNow;
                        Job.Message = null;
                    }

                    // Cancellation is logged at information level without the exception; every
                    // other status is logged as an error together with it.
                    if (status == Localization.Messages.StatusCancelled())
                    {
                        Log.Information(Localization.Messages.MassiveDownloadCancelledLog(), JobId);
                    }
                    else
                    {
                        Log.Error(ex, Localization.Messages.MassiveDownloadFailedLog(), JobId);
                    }
                }
            }
            finally
            {
                lock (Job)
                {
                    Job.CancellationSource = null;
                }

                // Disposed only after the reference is cleared under the lock, so the job never
                // points at a disposed source.
                cancellation.Dispose();
            }
        }
    }

    private sealed partial class SignalShutdownHandler
    {
        public string Host;
        public IDisposable Registration;
        public PosixSignalRegistration SignalRegistration;
        public AppHost Owner;

        internal void Run()
        {
            // Endpoints are initialized first because publishing reads their access token.
            Owner.Endpoints.Initialize();
            if (!string.IsNullOrWhiteSpace(Host))
            {
                StartupCoordinator.PublishEndpoint(Host, Owner.Listener.Port, Owner.Endpoints.AccessToken, Owner.App.Logger);
            }

            Registration = StartupCoordinator.StartWatching(Owner.App.Lifetime, Owner.App.Logger);
            // SIGTERM is routed to HandlePosixSignal only off Windows, while Windows gets a
            // shutdown hook instead, so each platform registers exactly one of the two paths.
            if (!OperatingSystem.IsWindows())
            {
                SignalRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, HandlePosixSignal);
            }

            if (OperatingSystem.IsWindows())
            {
                ShutdownHooks.RegisterShutdownHook(Owner.App.Lifetime, Owner.App.Logger, StartupCoordinator.ShutdownGracePeriod);
                Owner.App.Logger.LogInformation(Localization.Messages.ShutdownHookRegisteredLog(), ShutdownHooks.Describe());
            }

            // The ??= operator creates the worker delegate once and caches it on Owner; Task.Run
            // starts it without awaiting, so Run returns immediately.
            Task.Run(Owner.CTraderDownloadWorker ??= Owner.RunCTraderDownloadWorkerAsync);
        }
    }

    private sealed partial class RemoteWorkerContext
    {
    }
}
