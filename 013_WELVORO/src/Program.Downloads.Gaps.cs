using System.Collections.Concurrent;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.CTrader.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

/// <summary>
/// The download handlers' helper classes:
/// the cTrader job's context and progress, the Massive job's final capture, the finished-job
/// worker, and the live service's cached-balance lookup.
/// </summary>
public partial class Program
{
    private sealed partial class DownloadContext
    {
        public CTraderAccountDataServiceFactory AccountDataServices;
        public CTraderDataService SharedCTraderService;
        public CTraderDownloadRequest Request;
        public string JobId;
        public CTraderDownloadJob Job;

        /// <summary>The data service's per-symbol progress, copied to the job under its lock.</summary>
        internal void ReportProgress(DownloadProgressEvent progress)
        {
            lock (Job)
            {
                Job.CompletedSymbols = Math.Max(Job.CompletedSymbols, progress.CompletedSymbols);
                Job.CurrentSymbol = string.IsNullOrEmpty(progress.Symbol) ? Job.CurrentSymbol : progress.Symbol;
                Job.BarsDownloaded = Math.Max(Job.BarsDownloaded, progress.BarsDownloaded);
            }
        }
    }

    private sealed class ServiceProviderHolder
    {
        public IServiceProvider Services;

        /// <summary>
        /// The currency and balance that the account catalog last loaded for a cTrader account;
        /// null when it holds none.
        /// </summary>
        public (string, decimal?)? LookupCachedBalance(long accountId, bool isDemo)
        {
            var configuration = Services.GetRequiredService<IOptions<WelvoroConfiguration>>().Value.CTrader;
            return configuration is null
                ? null
                : Services.GetRequiredService<LiveBrokerAccountCatalogService>().GetCachedBalance(configuration, accountId, isDemo);
        }
    }
}

/// <summary>The positional records that the handlers return or alias.</summary>
internal static partial class Wrappers
{
    public sealed record DownloadAcceptance<TJobId, TStatus, TStartedAt>(TJobId JobId, TStatus Status, TStartedAt StartedAt);

    public sealed record SecurityMasterRefreshResponse<T1, T2, T3, T4, T5, T6, T7>(
        T1 Success, T2 SymbolCount, T3 SymbolsPath, T4 SwapsPath, T5 SchedulePath, T6 Error, T7 Counts);
}
