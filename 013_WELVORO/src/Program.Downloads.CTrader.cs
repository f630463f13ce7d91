/*
 * Serves instrument symbol lists from two market data sources and wires up the cTrader data and
 * live trading services for the app host. The symbol handlers turn each source's symbol set into a
 * list of info records and return a problem result when the fetch fails. `AppHost` holds startup
 * state shared across the partial class, including the concurrent job tables that download
 * endpoints write into and worker delegates read from. Factory methods pull dependencies from the
 * service provider, and `UseCTraderRegistry` decides whether a shared connection registry is
 * injected. `StartCTraderDownload` registers a job, records a baseline, then starts the download
 * in the background and returns immediately.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.DataOps;
using WELVORO.Api.Services.DevicePush;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Services;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using WELVORO.CTrader.Services;
using WELVORO.Massive;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Validation;

public partial class Program
{
    /// <summary>
    /// Returns the cTrader symbol list as name and id pairs, using a per-account service lease when
    /// the factory supplies one for the given account and history flag.
    /// </summary>
    private static async Task<IResult> StreamCTraderDownloadAsync(
        WELVORO.Api.Services.CTraderAccountDataServiceFactory accountDataServices,
        WELVORO.CTrader.Services.CTraderDataService? sharedCTraderService,
        long? accountId,
        bool? includeHistory)
    {
        // The lease is disposed in the outer `finally`, so it is released on success, on a failed
        // connect and on any exception caught below.
        WELVORO.Api.Services.CTraderAccountDataServiceLease? accountLease = accountDataServices.Acquire(sharedCTraderService, accountId, includeHistory);
        try
        {
            var ctrader = accountLease.Service;
            try
            {
                // A failed connection gives a problem result without querying symbols; the lease
                // is still released.
                if (!await ctrader.ConnectAsync())
                    return Results.Problem(Localization.Messages.eFl());

                var symbols = await ctrader.GetSymbolsAsync();

                // Each key/value entry of the symbol map becomes one record, with the key as the
                // name and the value as the id.
                return Results.Ok(symbols
                    .Select(x => new CTraderSymbolInfo { Name = x.Key, SymbolId = x.Value }));
            }
            catch (Exception ex)
            {
                // Errors are logged with the full exception, but the caller only receives the
                // message text.
                Log.Error(ex, "Failed to get symbols from cTrader");
                return Results.Problem("Failed to get symbols from cTrader: " + ex.Message);
            }
        }
        finally
        {
            // Runs after either `return` inside the inner block has produced its result.
            accountLease?.Dispose();
        }
    }

    /// <summary>
    /// Returns the Massive symbol list, wrapping each symbol string in an info record.
    /// </summary>
    private static async Task<IResult> StreamMassiveDownloadAsync(
        WELVORO.Massive.MassiveDataService massiveDataService,
        CancellationToken cancellationToken)
    {
        // The filter lets an `OperationCanceledException` propagate only when this request's token
        // was cancelled. A cancellation from some other source, such as an inner timeout, is
        // logged and returned as a problem like any other failure.
        try
        {
            var symbols = await massiveDataService.GetSymbolsAsync(cancellationToken);
            return Results.Ok(symbols.Select(symbol => new MassiveSymbolInfo { Symbol = symbol }));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            Log.Error(ex, "Failed to get symbols from Massive");
            return Results.Problem("Failed to get symbols from Massive: " + ex.Message);
        }
    }

    private sealed partial class AppHost
    {
        /// <summary>
        /// Shared mutable state for the host; these fields are set during startup and read by the
        /// factory and endpoint methods below.
        /// </summary>
        public SecuredApiListener Listener;
        public ApiListener DeviceAccessListener;
        public WelvoroConfiguration Configuration;
        public DevicePushOptions DevicePushOptions;
        public bool UseCTraderRegistry;
        public string RootPath;
        public string BaseUrl;
        public StartupCoordinator Endpoints;
        public WebApplication App;
        public string AppVersion;
        public bool IsDevelopment;
        public string InstanceName;
        /// <summary>
        /// Keyed by job id, so endpoint threads and background download work can read and update
        /// jobs at the same time.
        /// </summary>
        public ConcurrentDictionary<string, CTraderDownloadJob> CTraderDownloadJobs;
        public ConcurrentDictionary<string, MassiveDownloadJob> MassiveDownloadJobs;
        public Action<CorsPolicyBuilder> ConfigureCors;
        /// <summary>
        /// Delegates that run the background download loops for each source.
        /// </summary>
        public Func<Task> CTraderDownloadWorker;
        public Func<Task> MassiveDownloadWorker;

        /// <summary>
        /// Builds the shared cTrader data service from bound configuration. It still builds a
        /// service when the cTrader section is absent, using empty credentials.
        /// </summary>
        internal CTraderDataService CreateCTraderDataService(IServiceProvider sp)
        {
            var options = sp.GetRequiredService<IOptions<WelvoroConfiguration>>().Value;
            var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
            var wiringLogger = loggerFactory.CreateLogger("DataServiceCTraderWiring");
            var securityMasterRefresh = sp.GetRequiredService<CTraderSecurityMasterRefreshService>();

            wiringLogger.LogInformation(
                "Built DataService: CTrader configuration null={CTraderConfigNull}",
                options.CTrader == null);

            // Only reports whether a client id is present, not its value.
            if (options.CTrader != null)
            {
                wiringLogger.LogInformation(
                    Localization.Messages.dBB(),
                    !string.IsNullOrEmpty(options.CTrader.ClientId),
                    options.CTrader.AccountId);
            }

            // Missing settings fall back to empty strings, account 0 and demo mode. The credential
            // cache account id is set only for a positive account: 12345 gives 12345, while 0 or a
            // missing section gives null, because the lifted comparison on null is false.
            var cTraderCredentials = new CTraderConfiguration
            {
                CredentialProfileId = options.CTrader?.CredentialProfileId,
                ClientId = options.CTrader?.ClientId ?? string.Empty,
                ClientSecret = options.CTrader?.ClientSecret ?? string.Empty,
                AccessToken = options.CTrader?.AccessToken ?? string.Empty,
                RefreshToken = options.CTrader?.RefreshToken ?? string.Empty,
                AccountId = options.CTrader?.AccountId ?? 0,
                CredentialCacheAccountId = options.CTrader?.AccountId > 0 ? options.CTrader.AccountId : null,
                IsDemo = options.CTrader?.IsDemo ?? true,
                Host = options.CTrader?.Host,
                Port = options.CTrader?.Port
            };
            wiringLogger.LogInformation(
                "DataService CTrader credentials resolved: valid={CTraderCredentialsValid}, accountId={AccountId}",
                cTraderCredentials.IsValid,
                cTraderCredentials.AccountId);

            // The connection registry is passed only when registry mode is on; otherwise the
            // service receives null.
            return new CTraderDataService(
                cTraderCredentials,
                options.DataFolder,
                loggerFactory,
                securityMasterRefresh,
                UseCTraderRegistry
                    ? sp.GetRequiredService<CTraderConnectionRegistry>()
                    : null);
        }

        /// <summary>
        /// Resolves every dependency of the live trading service from the provider and sets the
        /// account catalog and cached balance lookup after construction.
        /// </summary>
        internal LiveTradingService CreateLiveTradingService(IServiceProvider sp)
        {
            // The holder keeps the provider so the balance lookup delegate handed to the service
            // below can use it after construction.
            var holder = new ServiceProviderHolder();
            holder.Services = sp;

            var options = sp.GetRequiredService<IOptions<WelvoroConfiguration>>().Value;
            var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
            var logger = sp.GetRequiredService<ILogger<LiveTradingService>>();
            var algorithmFactory = sp.GetRequiredService<AlgorithmFactory>();
            var pluginLoader = sp.GetRequiredService<PluginAlgorithmLoader>();
            var liveBrokerClientFactory = sp.GetRequiredService<ILiveBrokerClientFactory>();
            var remoteWorkerClientFactory = sp.GetRequiredService<RemoteWorkerClientFactory>();
            var webSocketHandler = sp.GetRequiredService<WebSocketHandler>();
            var scheduleStore = sp.GetRequiredService<CTraderScheduleStore>();
            var symbolPropertiesDatabase = sp.GetRequiredService<SymbolPropertiesDatabase>();
            var securityMasterRefresh = sp.GetRequiredService<CTraderSecurityMasterRefreshService>();
            var interactiveBrokersGatewayAuthService = sp.GetRequiredService<InteractiveBrokersGatewayAuthService>();
            var nativeWorkloadProtectionService = sp.GetRequiredService<NativeWorkloadProtectionService>();
            var tradingHoursDefinitionStore = sp.GetRequiredService<TradingHoursDefinitionStore>();
            // Argument order must match the constructor's parameter list, since many of these are
            // passed positionally.
            return new LiveTradingService(
                options,
                loggerFactory,
                logger,
                algorithmFactory,
                pluginLoader,
                liveBrokerClientFactory,
                remoteWorkerClientFactory,
                webSocketHandler,
                symbolPropertiesDatabase,
                securityMasterRefresh,
                scheduleStore,
                sp.GetRequiredService<LiveTradeAuditStore>(),
                interactiveBrokersGatewayAuthService,
                nativeWorkloadProtectionService,
                tradingHoursDefinitionStore,
                sp.GetRequiredService<LiveSettingsStore>(),
                sp.GetRequiredService<INotificationPublisher>(),
                UseCTraderRegistry
                    ? sp.GetRequiredService<CTraderConnectionRegistry>()
                    : null,
                sp.GetRequiredService<CTraderLinkedIdentityStore>(),
                sp.GetRequiredService<WELVORO.Core.Security.IBrokerCredentialService>(),
                sp.GetRequiredService<IUserTradingConfirmation>())
            {
                CTraderAccountCatalog = sp.GetRequiredService<LiveBrokerAccountCatalogService>(),
                CachedCTraderAccountBalanceLookup = holder.LookupCachedBalance,
            };
        }

        /// <summary>
        /// Validates the request, registers a queued job, records a data library baseline, then
        /// starts the download without awaiting it and returns 202.
        /// </summary>
        internal IResult StartCTraderDownload(
            CTraderDownloadRequest request,
            CTraderDataService sharedCTraderService,
            CTraderAccountDataServiceFactory accountDataServices)
        {
            var download = new DownloadContext();
            download.AccountDataServices = accountDataServices;
            download.SharedCTraderService = sharedCTraderService;
            download.Request = request;

            // An empty or null symbol list is rejected before any job is created, so bad requests
            // leave nothing in the job table.
            if (download.Request.Symbols == null || download.Request.Symbols.Count == 0)
                return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.dBD() });

            // The job id is a fixed prefix followed by a new GUID, so ids are unique for each
            // call.
            download.JobId = Localization.Messages.dBd() + Guid.NewGuid().ToString(Localization.Messages.CS());
            download.Job = new CTraderDownloadJob
            {
                Id = download.JobId,
                Status = Localization.Messages.ix(),
                StartedAt = DateTime.UtcNow,
                TotalSymbols = download.Request.Symbols.Count,
                Request = download.Request
            };
            // The job is stored before the background run starts, so status lookups can find it as
            // soon as the response is sent.
            CTraderDownloadJobs[download.JobId] = download.Job;

            // The baseline is captured under the job id before the download writes any data, so
            // later comparisons see the pre-download state.
            App.Services.GetRequiredService<DataLibraryService>().CaptureDownloadBaseline(
                download.JobId,
                Localization.Messages.mB(),
                download.Request.Resolution,
                download.Request.Symbols,
                null);

            // Fire-and-forget: failures inside the run are not observed here and must be recorded
            // on the job by the run itself.
            Task.Run(download.RunDownloadJob);

            // The location combines a route prefix with the job id, and the body echoes the id, a
            // status text and the start time.
            return Results.Accepted(
                Localization.Messages.dBE() + download.JobId,
                new Wrappers.DownloadAcceptance<string, string, DateTime>(
                    download.JobId,
                    Localization.Messages.DFc(),
                    download.Job.StartedAt));
        }
    }
}
