/*
 * Starts the WELVORO API process. Three command-line modes return before any web host exists: the
 * diagnostic bundle, the standalone asset-scan report and the stdio MCP server. Otherwise it
 * builds an ASP.NET Core host with Serilog logging, Kestrel endpoints taken from the WELVORO:Api
 * settings, file-backed stores under the cfg root, DataProtection-backed issuers, hosted
 * background services, a CORS policy and an MCP server with tool-call filters. After Build it adds
 * middleware in a fixed order and maps routes, some of them gated on release-mode flags. Startup
 * hooks log status and verify the optimization layout, a host licence file may be loaded before
 * Run, and a failure inside Run is stored in LastStartupError before a five-second wait.
 */
using System.Net;
using System.Text.Json;
using WELVORO.Api;
using WELVORO.Api.ApiKeys;
using WELVORO.Api.Licensing;
using WELVORO.Api.CloudNodes;
using WELVORO.Api.Configuration;
using WELVORO.Api.Files;
using WELVORO.Api.Health;
using WELVORO.Api.Idempotency;
using WELVORO.Api.Infrastructure;
using WELVORO.Api.OperatorUi;
using WELVORO.Api.Payments;
using WELVORO.Api.Secrets;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.Api.ServiceAccounts;
using WELVORO.Core.Interfaces;
using WELVORO.Execution;
using WELVORO.Licensing.Client;
using WELVORO.Platform.Contracts;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Json;
using Serilog;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.AspNetCore.Authentication;

// A hardware diagnostic bundle must not depend on the rest of the host, so it
// is dispatched before anything else is configured.
if (SupportDiagnosticBundleProgram.TryRun(args))
{
    // TryRun returning true means the bundle mode consumed the arguments, so the process ends here
    // without building a host.
    return;
}

// Python-free release mode: produce a standalone source-scan report before the
// web host is built.
string? pythonScanRoot = ParseOptionValue(args, "--add-python-scan");
// ParseOptionValue accepts both "--add-python-scan <dir>" and "--add-python-scan=<dir>". If the
// flag has no usable value it yields null, and startup continues to the web host.
if (pythonScanRoot is not null)
{
    // The engine_assets folder beside the binaries is preferred as the asset root.
    var engineAssetRoot = Path.Combine(AppContext.BaseDirectory, "engine_assets");
    if (!Directory.Exists(engineAssetRoot))
    {
        // Without that folder, the base directory itself is scanned as the asset root.
        engineAssetRoot = AppContext.BaseDirectory;
    }

    // The third argument only reports whether optimization/core_api.py exists under the base
    // directory; the file is not read here.
    var pythonFreeScan = WELVORO.Api.Startup.PythonFreeLauncherGuard.AddPythonAssetScan(
        engineAssetRoot,
        pythonScanRoot,
        File.Exists(Path.Combine(AppContext.BaseDirectory, "optimization", "core_api.py")));
    Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(
        pythonFreeScan,
        new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }));
    // After printing the report the process exits without starting the host.
    return;
}

// The whole argument must match, ignoring case. Stdio MCP mode runs until the server returns and
// never builds the web host.
if (args.Contains("--mcp-stdio-local", StringComparer.OrdinalIgnoreCase))
{
    await WELVORO.Api.Mcp.WelvoroMcpServer.RunStdioAsync();
    return;
}

// From here on, every step configures the web host.
var builder = WebApplication.CreateBuilder(args);

// Log level override via CLI flags: --verbose / -v / --silent, plus WELVORO_LOG_LEVEL env var.
var (resolvedLogLevel, verbose, silent) = LaunchArgs.ResolveLogLevel(args);

// Serilog's file sink (buffered=false) writes every event immediately, so the
// tail of the log survives a hard kill.
var logFilePath = Path.Combine(AppContext.BaseDirectory, "api.log");
// Serilog has no Trace or Critical level, so Trace folds into Debug and Critical into Error.
// LogLevel.None reaches the default arm and logs at Information.
var serilogLevel = resolvedLogLevel switch
{
    LogLevel.Trace or LogLevel.Debug => Serilog.Events.LogEventLevel.Debug,
    LogLevel.Information              => Serilog.Events.LogEventLevel.Information,
    LogLevel.Warning                  => Serilog.Events.LogEventLevel.Warning,
    LogLevel.Error or LogLevel.Critical => Serilog.Events.LogEventLevel.Error,
    _                                 => Serilog.Events.LogEventLevel.Information,
};
// shared: true lets more than one process append to the same api.log. The one-second flush
// interval bounds how long written events can sit before reaching disk.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Is(serilogLevel)
    .WriteTo.File(
        logFilePath,
        outputTemplate: "[{Timestamp:HH:mm:ss.fff} {Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}",
        buffered: false,
        flushToDiskInterval: TimeSpan.FromSeconds(1),
        shared: true)
    // Always include stderr so a hard-killed process still leaves its last stderr output in the capture.
    .WriteTo.Console(standardErrorFromLevel: Serilog.Events.LogEventLevel.Verbose)
    .CreateLogger();
// Clearing the default providers makes Serilog the only sink for ILogger output, so nothing is
// written twice to the console.
builder.Logging.ClearProviders();
// dispose: true disposes the static Log.Logger when the host's logging shuts down, which flushes
// the file sink.
builder.Logging.AddSerilog(dispose: true);

builder.WebHost.ConfigureKestrel(options =>
{
    // This removes the Server response header from every Kestrel response.
    options.AddServerHeader = false;

    var certFile = builder.Configuration["WELVORO:Api:Tls:CertPath"];
    var keyFile = builder.Configuration["WELVORO:Api:Tls:KeyPath"];
    // The port falls back to 5080 when WELVORO:Api:Port is missing or not an integer; "80a", for
    // example, gives 5080.
    var webPort = int.TryParse(builder.Configuration["WELVORO:Api:Port"], out var wp) ? wp : 5080;
    var bindAddress = builder.Configuration["WELVORO:Api:BindAddress"];

    // An empty certificate path selects plain HTTP. Any value selects HTTPS on all interfaces, and
    // BindAddress is not consulted in that case.
    if (string.IsNullOrEmpty(certFile))
    {
        // Plain HTTP: loopback only unless the bind address explicitly asks for all interfaces.
        if (string.Equals(bindAddress, "0.0.0.0", StringComparison.OrdinalIgnoreCase))
            options.ListenAnyIP(webPort);
        else
            options.ListenLocalhost(webPort);

        var bindIsAnyInterface =
            string.IsNullOrWhiteSpace(bindAddress) ||
            string.Equals(bindAddress, "0.0.0.0", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(bindAddress, "*", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(bindAddress, "::", StringComparison.OrdinalIgnoreCase);
        if (!bindIsAnyInterface
            && IPAddress.TryParse(bindAddress, out var _))
        {
            Serilog.Log.Warning(
                WelvoroLicenseDiagnostics.ReceiveSelectedInterfaceBlockedBeforeMinidisplay(
                    bindAddress!));
        }
    }
    else
    {
        // A missing key path loads the certificate file with an empty password; otherwise the
        // certificate and its key are loaded from the two PEM files.
        if (string.IsNullOrEmpty(keyFile))
            options.ListenAnyIP(webPort, listenOptions => listenOptions.UseHttps(certFile, ""));
        else
            options.ListenAnyIP(webPort, listenOptions => listenOptions.UseHttps(X509Certificate2.CreateFromPemFile(certFile, keyFile)));
    }
});

// The file and DPAPI secret providers below resolve their default file names against this root.
var secretsRootResolver = new SecretsRootPathResolver(AppContext.BaseDirectory);

// Operator API keys: cfg/ApiKeys.json lives beside the rest of the cfg store.
var apiKeysRootResolver = new PersistencePathResolver(AppContext.BaseDirectory);
// ApiKeys:StorageRoot can override the directory; the file name ApiKeys.json is fixed.
var apiKeysFilePath = Path.Combine(apiKeysRootResolver.ResolveRoot("ApiKeys", builder.Configuration.GetValue<string>("ApiKeys:StorageRoot")), "ApiKeys.json");

// Cloud-node identity registry: a file-backed JSON store under the same cfg root as ApiKeys.
var cloudNodeStorageRoot = apiKeysRootResolver.ResolveRoot("CloudNode", builder.Configuration.GetValue<string>("CloudNode:StorageRoot"));
// The same store instance is registered under its interface and handed to the registration
// service, so both work on one object.
var cloudNodeStore = new FileCloudNodeRegistryStore(Path.Combine(cloudNodeStorageRoot, "registry.json"));
// Registering the prebuilt instance means the container returns this exact object rather than
// creating one.
builder.Services.AddSingleton<ICloudNodeRegistryStore>(cloudNodeStore);
builder.Services.AddSingleton(sp => new CloudNodeRegistrationService(
    cloudNodeStore,
    sp.GetRequiredService<ILogger<CloudNodeRegistrationService>>()));
// Resolving the singleton makes the hosted service and the injected CloudNodeRegistrationService
// one instance. AddHostedService<T>() would construct a second one.
builder.Services.AddHostedService(sp => sp.GetRequiredService<CloudNodeRegistrationService>());

// The provider name is lower-cased, so "File" and "file" match. A missing or unrecognised value
// such as "vault" falls to environment variables.
var secretProvider = builder.Configuration["Secrets:Provider"]?.ToLowerInvariant() ?? "env";
switch (secretProvider)
{
    case "file":
        // Secrets:FilePath overrides the location; otherwise Keys.json is used under the secrets
        // root.
        var filePath = secretsRootResolver.Resolve(
            builder.Configuration["Secrets:FilePath"],
            "Keys.json");
        builder.Services.AddSingleton<ISecretProvider>(new FileSecretProvider(filePath));
        break;
    case "dpapi":
        // Secrets:DpapiPath overrides the location; otherwise Keys.dpapi is used under the secrets
        // root.
        var dpapiPath = secretsRootResolver.Resolve(
            builder.Configuration["Secrets:DpapiPath"],
            "Keys.dpapi");
        builder.Services.AddSingleton<ISecretProvider>(new DpapiSecretProvider(dpapiPath));
        break;
    default:
        builder.Services.AddSingleton<ISecretProvider>(new EnvSecretProvider());
        break;
}

// These options shape minimal-API JSON: output is indented, null properties are omitted, and
// request bodies bind property names regardless of case.
builder.Services.ConfigureHttpJsonOptions(options =>
{
    options.SerializerOptions.WriteIndented = true;
    options.SerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;
    options.SerializerOptions.PropertyNameCaseInsensitive = true;
});

builder.Services.AddCors();
builder.Services.AddAlpacaServices(builder.Configuration);
builder.Services.AddBinanceServices(builder.Configuration);
builder.Services.AddInteractiveBrokersServices(builder.Configuration);
// The account-screen store root is computed when the singleton is first resolved, from
// IWelvoroLayout with engine type Core and folder NativeBridge.
builder.Services.AddSingleton<INativeAccountScreenStore, WELVORO.Data.AccountScreens.FileNativeAccountScreenStore>(sp =>
    WELVORO.Data.AccountScreens.FileNativeAccountScreenStore.ForRoot(
        WELVORO.Data.PersistencePathResolver.FromLayout(
            sp.GetRequiredService<WELVORO.Engine.IWelvoroLayout>()).ResolveRoot(
            engineType: "Core",
            cfgFolder: "NativeBridge")));
builder.Services.AddSingleton<WELVORO.Engine.BrokerAccountScreenRuntime>();
builder.Services.AddScoped<IAccountScreensService, AccountScreensService>();
builder.Services.AddSecrets();

builder.Services.AddSingleton<IApiSecurityContext, ApiSecurityContext>();
builder.Services.AddSingleton<IApiRoleAuthorizationService, ApiRoleAuthorizationService>();
builder.Services.AddSingleton<INativeAdminTransportService, NativeAdminTransportService>();
builder.Services.AddSingleton<NativeExecutionBoundaryService>();
builder.Services.AddSingleton<NativeFactorResearchService>();
builder.Services.AddSingleton<AccountRiskReviewService>();

// The WELVORO:Licensing section supplies the licensing defaults before NativeLicenseService is
// registered.
var licensingConfig = builder.Configuration.GetSection("WELVORO:Licensing");
builder.Services.ConfigureLicensingDefaults(licensingConfig);
builder.Services.AddSingleton<NativeLicenseService>();

// DataProtection persists the operator API-key material under
// CfgFolder/DataProtection-Keys so issued keys survive a restart.
var amlLayout = WELVORO.Data.PersistencePathResolver.FromLayout(
    new WELVORO.Engine.WelvoroLayout(
        AppContext.BaseDirectory,
        WELVORO.Models.VendorTag.Official));
// WELVORO:OptimizationLayoutRoot overrides the root; otherwise the Optimization auto-backup folder
// is used. Its SnapshotPath later feeds the kill-ledger reconciler and the authoring manifest
// service, and the startup hook verifies the fingerprint against the snapshot manifest.
var optimizationLayout = new OptimizationLayoutFingerprint(
    amlLayout.ResolveRoot(
        builder.Configuration["WELVORO:OptimizationLayoutRoot"],
        autoBackupFolder: "Optimization").ResolvedPath);

// Stored key material is readable only under the same application name and the same protector
// purpose string, so changing "WELVORO.ApiKeys" or any ".v1" purpose below leaves previously
// persisted keys, tokens and sessions unreadable.
builder.Services.AddDataProtection()
    .SetApplicationName("WELVORO.ApiKeys")
    .PersistKeysToFileSystem(amlLayout.ResolveCfgDirectory("DataProtection-Keys"));

// Keys persist to ApiKeys.json, and their protected parts use the "WELVORO.ApiKeys.v1" purpose.
// Authentication events go to welvoro-api-key-auth.log under ApiKeys/Logs, the same file the
// reconciler later receives.
builder.Services.AddSingleton(sp => new ApiKeyIssuer(
    filePath: apiKeysFilePath,
    protector: sp.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>()
        .CreateProtector("WELVORO.ApiKeys.v1"),
    auditLogFilePath: Path.Combine(apiKeysRootResolver.ResolveRoot("ApiKeys", "Logs"), "welvoro-api-key-auth.log")));

// Service accounts share the ApiKeys DataProtection key ring and cfg root.
builder.Services.AddSingleton(sp => new ServiceAccountIssuer(
    filePath: Path.Combine(apiKeysRootResolver.ResolveRoot("ApiKeys", builder.Configuration.GetValue<string>("ServiceAccounts:StorageRoot")), "service-accounts.json"),
    tokenProtector: sp.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>()
        .CreateProtector("WELVORO.ServiceAccounts.v1"),
    rolesProvider: sp.GetRequiredService<ServiceAccountRolesProvider>()));

// The idempotency store takes its settings from the Idempotency section.
builder.Services.AddSingleton<IIdempotencyStore>(_ => MemoryIdempotencyStore.CreateFromConfiguration(builder.Configuration.GetSection("Idempotency")));
// The cast holds because the factory above always creates a MemoryIdempotencyStore. The hosted
// service is therefore the same singleton that request handlers use.
builder.Services.AddHostedService(sp => (MemoryIdempotencyStore)sp.GetRequiredService<IIdempotencyStore>());

// Managed-key licence proxy: the API holds the tokens and performs the upstream exchange.
builder.Services.AddSingleton(sp => new ManagedLicenseProxyService(
    keyDirectory: Path.Combine(apiKeysRootResolver.ResolveRoot("ApiKeys", "ManagedKeys"), "sessions"),
    activationIdempotencyDirectory: Path.Combine(apiKeysRootResolver.ResolveRoot("ApiKeys", "ManagedKeys"), "idempotency"),
    protector: sp.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>()
        .CreateProtector("WELVORO.ManagedLicenseProxy.v1")));

builder.Services.AddSingleton<BridgeAuditService>();
builder.Services.AddSingleton<OptimizationJobManager>();
builder.Services.AddSingleton<OptimizationSnapshotWriter>();
// The reconciler receives the snapshot path, the cfg, AML and three authentication log locations,
// the OptimizationApi folder and the default subsystem list. The paths repeat those used by the
// issuers above so both sides see the same files.
builder.Services.AddHostedService(sp => new WELVORO.Api.KillLedgerReconcilerService(
    optimizationLayout.SnapshotPath,
    Path.Combine(sp.GetRequiredService<IWelvoroLayout>().CfgFolder, "Logs"),
    Path.Combine(amlLayout.ResolveRoot(autoBackupFolder: "AML").ResolvedPath, "Logs"),
    Path.Combine(apiKeysRootResolver.ResolveRoot("ApiKeys", "Logs"), "welvoro-api-key-auth.log"),
    Path.Combine(apiKeysRootResolver.ResolveRoot("ApiKeys", "Logs"), "service-account-auth.log"),
    Path.Combine(apiKeysRootResolver.ResolveRoot("ApiKeys", "Logs"), "welvoro-iam-admin.log"),
    Path.Combine(AppContext.BaseDirectory, "OptimizationApi"),
    WELVORO.Api.KillLedgerReconciler.DefaultSubsystems));
// Build provenance is collected once, at registration, and shared as a singleton.
builder.Services.AddSingleton(BackendBuildProvenanceService.FromConsoleAssemblies());
builder.Services.AddSingleton<FixedAssetCalendarService>();
// The chart proof rows path is derived from the cfg folder of the resolved layout.
builder.Services.AddSingleton(sp => new SetTradeChartRouteProofPersister(
    StrategySetCatalog.DefaultChartProofRowsPath(
        sp.GetRequiredService<IWelvoroLayout>().CfgFolder)));
builder.Services.AddSingleton<ScheduledOptimizationService>();
// Admin workers use the workspace store rooted under cfg/WorkerWorkspaces.
builder.Services.AddSingleton(sp =>
{
    // The workspace store is rooted at the layout's cfg folder.
    var layout = sp.GetRequiredService<IWelvoroLayout>();
    return new WELVORO.Optimization.WorkerWorkspaces.AdminWorkerWorkspaceStore(layout.CfgFolder);
});
builder.Services.AddSingleton<IProfessionalTierGate, LocalProfessionalTierGate>();
builder.Services.AddSingleton<HistoricalDataService>();
builder.Services.AddSingleton<MaesSignalService>();
builder.Services.AddSingleton<DemoTradingHarness>();
builder.Services.AddSingleton<IsolatedMarketSimulationService>();
builder.Services.AddSingleton<WorkerManagementService>();
builder.Services.AddHostedService<CloudControlLogExportResponder>();
builder.Services.AddSingleton<IPilotWorkerJobProcessor, LocalPilotWorkerJobProcessor>();
builder.Services.AddHostedService<PilotWorkerJobSupervisorService>();
builder.Services.AddSingleton<TradeChartResearchService>(sp => new TradeChartResearchService(
    sp.GetRequiredService<ILogger<TradeChartResearchService>>(),
    sp.GetRequiredService<ScheduledOptimizationService>()));
builder.Services.AddHostedService(sp => sp.GetRequiredService<TradeChartResearchService>());
builder.Services.AddSingleton<AccountRiskActionService>(sp => new AccountRiskActionService(
    WELVORO.Api.Services.AccountRiskReviewService.CreatePersistentDefault(),
    sp.GetRequiredService<ScheduledOptimizationService>()));
// The authoring manifest service gets the optimization snapshot path and the AML Reports folder.
builder.Services.AddSingleton(sp =>
{
    var authoringManifestService = new LocalAuthoringManifestService(
        sp.GetRequiredService<ScheduledOptimizationService>(),
        sp.GetRequiredService<IWelvoroProfessionalLicensingService>(),
        sp.GetRequiredService<IWelvoroLayout>().CfgFolder,
        optimizationLayout.SnapshotPath,
        reportsFolder: Path.Combine(amlLayout.ResolveRoot(autoBackupFolder: "AML").ResolvedPath, "Reports"),
        backendBuildProvenance: sp.GetRequiredService<BackendBuildProvenanceService>());
    // GetService returns null unless the sync service was registered, which happens only with
    // --sync and a configured URL. Without it the manifest service runs with no sync coordinator.
    var syncCoordinator = sp.GetService<SupabaseSyncService>();
    if (syncCoordinator != null)
    {
        authoringManifestService.SetSyncCoordinator(syncCoordinator);
    }
    return authoringManifestService;
});
// As with the other hosted registrations, the background service is the same singleton that
// endpoints resolve.
builder.Services.AddHostedService(sp => sp.GetRequiredService<LocalAuthoringManifestService>());

// --sync: database persistence service (optional)
SupabaseSyncService? coldStartSyncService = null;
// Contains without a comparer is case-sensitive, so "--SYNC" does not enable sync, unlike the
// case-insensitive stdio check above.
var hasSyncFlag = args.Contains("--sync");
var hasSupabaseUrl = !string.IsNullOrWhiteSpace(builder.Configuration["Database:SupabaseUrl"]);

// The flag alone, without a database URL, only logs a warning and leaves sync off.
if (hasSyncFlag && !hasSupabaseUrl)
{
    Serilog.Log.Warning("[WELVORO-Sync] --sync flag provided but Database:SupabaseUrl is not configured. Sync disabled.");
}

if (hasSyncFlag && hasSupabaseUrl)
{
    Serilog.Log.Information("[WELVORO-Sync] Cold-start sync enabled (Database:SupabaseUrl configured)");
    var supabaseUrl = builder.Configuration["Database:SupabaseUrl"]!;
    // A missing service role key becomes an empty string, and the service is still constructed.
    var supabaseServiceRoleKey = builder.Configuration["Database:SupabaseServiceRoleKey"] ?? "";

    // This client belongs to the sync service for the life of the process, with a 60-second
    // timeout per request.
    var syncHttpClient = new System.Net.Http.HttpClient
    {
        Timeout = TimeSpan.FromSeconds(60)
    };

    // Construct but defer Start() to the cold-start hook.
    coldStartSyncService = new SupabaseSyncService(
        httpClient: syncHttpClient,
        supabaseUrl: supabaseUrl,
        serviceRoleKey: supabaseServiceRoleKey,
        logger: new Serilog.Extensions.Logging.SerilogLoggerFactory(Log.Logger).CreateLogger<SupabaseSyncService>());

    // Registering the prebuilt instance lets the manifest service, the sync worker and the
    // cold-start hook share it. Its logger came straight from Log.Logger because no container
    // existed yet.
    builder.Services.AddSingleton(coldStartSyncService);
}

// The availability client uses a 4-second timeout, an Accept header of application/json and gzip,
// deflate and Brotli decompression.
builder.Services.AddHttpClient<WelvoroCloudAvailabilityService>()
    .ConfigureHttpClient(client =>
    {
        client.Timeout = TimeSpan.FromSeconds(4);
        client.DefaultRequestHeaders.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    })
    .ConfigureHttpMessageHandlerBuilder(handlerBuilder =>
    {
        // With AllowAutoRedirect false, a 3xx response is returned to the caller as-is and is not
        // followed.
        handlerBuilder.PrimaryHandler = new System.Net.Http.SocketsHttpHandler
        {
            AutomaticDecompression =
                System.Net.DecompressionMethods.GZip
                | System.Net.DecompressionMethods.Deflate
                | System.Net.DecompressionMethods.Brotli,
            AllowAutoRedirect = false,
        };
    });

// The ServiceAccountIssuer singleton also runs as a background service.
builder.Services.AddHostedService(sp => sp.GetRequiredService<ServiceAccountIssuer>());
builder.Services.AddWelvoroApiServices();

// Admin worker background service: spawns, monitors and cleans up worker processes.
builder.Services.AddHostedService(sp => new HarnessLifecycle.WorkerBackgroundService(
    sp.GetRequiredService<WorkerManagementService>(),
    sp.GetRequiredService<ScheduledOptimizationService>(),
    sp.GetRequiredService<IWelvoroProfessionalLicensingService>(),
    sp.GetRequiredService<ILogger<HarnessLifecycle.WorkerBackgroundService>>(),
    // Safe default: order execution stays disabled unless
    // WELVORO_WORKER_DISABLE_ORDER_EXECUTION is set to false.
    new HarnessLifecycle.WorkerBackgroundOptions
    {
        DisableOrderExecution = builder.Configuration.GetValue("WELVORO_WORKER_DISABLE_ORDER_EXECUTION", true),
    }
));
// Supabase sync worker (uploads run records when --sync is provided).
if (coldStartSyncService != null)
    builder.Services.AddHostedService(sp => new SupabaseSyncWorkerService(
        sp.GetRequiredService<SupabaseSyncService>(),
        sp.GetRequiredService<ILogger<SupabaseSyncWorkerService>>()));

// The UI port, 5155 by default, builds the loopback origins allowed below.
var corsUiPort = builder.Configuration.GetValue<int>("WELVORO:Ui:Port", 5155);
builder.Services.AddCors(options => options.AddPolicy("MmDesktop", policy =>
{
    // Exposing the evidence digest header lets browser script read it from cross-origin responses.
    policy.WithExposedHeaders(StrategySetCatalog.EvidenceDigestHeader);

    string? allowedOrigin;
    // Export mode allows only the Electron origin and ignores WELVORO:Ui:Origin.
    if (ExportModeOrigins.Active)
    {
        allowedOrigin = ExportModeOrigins.ElectronOrigin;
    }
    else
    {
        var strictOrigin =
            builder.Configuration["WELVORO:Ui:Origin"]?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(strictOrigin))
        {
            policy
                .WithOrigins(
                    ExportModeOrigins.ElectronOrigin,
                    $"http://127.0.0.1:{corsUiPort}",
                    $"http://localhost:{corsUiPort}")
                .AllowAnyHeader()
                .AllowAnyMethod();
            return;
        }
        Uri strictUri;
        if (!Uri.TryCreate(strictOrigin, UriKind.Absolute, out strictUri!)
            || !ExportModeOrigins.LoopbackHosts.Contains(strictUri.Host)
            || (!string.Equals(strictUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(strictUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            || !string.IsNullOrEmpty(strictUri.UserInfo)
            || (strictUri.AbsolutePath != "/" && strictUri.AbsolutePath.Length != 0)
            || !string.IsNullOrEmpty(strictUri.Query)
            || !string.IsNullOrEmpty(strictUri.Fragment))
        {
            throw new InvalidOperationException(
                "WELVORO:Ui:Origin must be one exact configured loopback HTTP(S) origin.");
        }
        allowedOrigin = strictUri.Scheme + "://" + strictUri.Authority;
    }
    policy.WithOrigins(allowedOrigin).AllowAnyHeader().AllowAnyMethod();
}));

builder.Services.AddMcpServer(options =>
    {
        // The server reports the API's application version to MCP clients.
        options.ServerInfo = new Implementation { Name = "WELVORO MCP Server", Version = ApiSurfaceMetadata.ApplicationVersion };
        // Unmatched tool calls go to the same dispatcher as stdio mode. Null parameters are
        // replaced by a request named "unknown" so the dispatcher always receives a name.
        options.Handlers.CallToolHandler = async (request, cancellationToken) =>
        {
            return await WELVORO.Api.Mcp.WelvoroMcpServer.CallToolAsync(
                request.Params ?? new CallToolRequestParams { Name = "unknown" },
                cancellationToken);
        };
    })
    .WithHttpTransport()
    .AddCallToolFilter(next =>
    async (request, cancellationToken) =>
    {
        // A call that matched no registered tool primitive is passed on without the attribute
        // check and reaches the handler above.
        if (request.MatchedPrimitive is not { } primitive)
        {
            return await next(request, cancellationToken);
        }

        // Tool calls must be authorized before any tool body runs; listing tools stays open.
        if (!primitive.Metadata.OfType<AuthorizeAttribute>().Any())
        {
            // A tool without [Authorize] metadata gets an error result rather than an exception,
            // and its body never runs.
            return new CallToolResult
            {
                IsError = true,
                Content =
                [
                    new TextContentBlock
                    {
                        Text = $"MCP Error: Forbidden. Tool '{request.Params?.Name}' is not authorized.",
                    }
                ]
            };
        }

        return await next(request, cancellationToken);
    })
    .AddCallToolFilter(next => async (request, cancellationToken) =>
    {
        // Any exception thrown further down becomes an IsError result that carries the exception
        // message, so the client gets a tool error instead of a failed protocol request.
        try
        {
            return await next(request, cancellationToken);
        }
        catch (Exception ex)
        {
            return new CallToolResult
            {
                IsError = true,
                Content = [new TextContentBlock { Text = $"MCP Error: {ex.Message}" }]
            };
        }
    });

// The MCP authentication scheme advertises this resource URI in its protected-resource metadata.
builder.Services.AddAuthentication()
    .AddMcp(options =>
    {
        options.ResourceMetadata = new() { Resource = new Uri("https://mcp-host.example/mcp") };
    });
builder.Services.AddAuthorization();

// Build freezes the service registrations; from here on only middleware and routes are added.
var app = builder.Build();
// The cloud CORS middleware is the first in the pipeline, ahead of the token guard and the named
// CORS policy.
app.UseMiddleware<WelvoroCloudCorsMiddleware>();

// Startup status: cfg/ApiKeys.json is the only operator credential file.
app.Lifetime.ApplicationStarted.Register(() =>
{
    // Verify runs inside this try. A missing manifest or a mismatch is therefore logged as the
    // key-store warning below and skips the remaining status lines, but it does not stop the host.
    try
    {
        var fingerprint = app.Services.GetRequiredService<OptimizationLayoutFingerprint>();
        var manifest = app.Services.GetRequiredService<WELVORO.Api.OptimizationSnapshotStartupManifest>();
        fingerprint.Verify(manifest);

        app.Logger.LogInformation("WELVORO Core console listening on {Address}", FormatUiListenAddress(app.Urls, builder.Configuration));
        app.Logger.LogInformation("Operator API key file: cfg/ApiKeys.json (mint/revoke via /api-keys)");
        var bindsAllInterfaces = string.Equals(
            builder.Configuration["WELVORO:Api:BindAddress"], "0.0.0.0", StringComparison.OrdinalIgnoreCase);
        var (posture, note) = WELVORO.Api.Security.UiListeningPosture.Classify(FormatUiListenAddress(app.Urls, builder.Configuration), bindsAllInterfaces);
        app.Logger.LogInformation("UI listening posture: {Posture} — {Note}", posture, note);
        app.Logger.LogInformation(WelvoroLicenseDiagnostics.ListeningPeerSummary());

        // Only the file's existence is checked; its contents are not read here.
        if (File.Exists(apiKeysFilePath))
        {
            app.Logger.LogInformation("Operator API keys store: present at {Path}", Path.GetFullPath(apiKeysFilePath));
        }
        else
        {
            app.Logger.LogInformation("Operator API keys store: absent at {Path} — mint via POST /api-keys", Path.GetFullPath(apiKeysFilePath));
        }
    }
    catch (Exception ex)
    {
        app.Logger.LogWarning(ex, "Operator API key store access failed while resolving startup status");
    }
});

// The header-only token guard runs before CORS, authentication and every endpoint.
app.Use(HeaderOnlyTokenTransportGuard.InvokeAsync);
// MCP keeps its own tool allowlist, so the egress guard skips /mcp.
app.UseWhen(
    static context => !string.Equals(
        context.Request.Path.Value,
        "/mcp",
        StringComparison.OrdinalIgnoreCase),
    static branch => branch.Use(ExportModeOrigins.EgressGuardInvokeAsync));
// UseCors answers preflight requests itself. Placing it before authentication lets OPTIONS
// requests succeed without credentials.
app.UseCors("MmDesktop");
app.UseAuthentication();
app.UseAuthorization();
// The egress guard above skips only the exact path "/mcp", ignoring case; a longer path such as
// "/mcp/x" still passes through it.
app.MapMcp("/mcp");
// The operator UI is added after authentication and authorization, so it sees the authenticated
// user.
app.UseOperatorUi();

// Licence and entitlement routes are mapped unconditionally so an unlicensed install can reach them.
app.MapLicenseEndpoints();
// The native licence routes are thin wrappers that return 200 with whatever the service produces.
app.MapGet("/api/native/license/status", async (NativeLicenseService licenseService, CancellationToken cancellationToken) =>
    Results.Ok(await licenseService.GetStatusAsync(cancellationToken)));
app.MapPost("/api/native/license/activate", async (NativeLicenseService licenseService, ActivateLicenseRequest request, CancellationToken cancellationToken) =>
    Results.Ok(await licenseService.ActivateAsync(request, cancellationToken)));
app.MapPost("/api/native/license/refresh", async (NativeLicenseService licenseService, CancellationToken cancellationToken) =>
    Results.Ok(await licenseService.RefreshAsync(cancellationToken)));
app.MapPost("/api/native/license/deactivate", async (NativeLicenseService licenseService, DeactivateLicenseRequest request, CancellationToken cancellationToken) =>
    Results.Ok(await licenseService.DeactivateAsync(request, cancellationToken)));
app.MapRequestNonceEndpoints();
app.MapApiKeyEndpoints();
app.MapServiceAccountEndpoints();
app.MapOrgRosterEndpoints();
// Gated on the intended build profile, not on runtime configuration.
if (CustomerReleaseMode.MothershipEnabled)
{
    // These routes are mapped only when the build profile enables them.
    app.MapAdminWorkerEndpoints();
    app.MapFixedAssetCalendarEndpoints();
    app.MapCloudNodeEndpoints();
    app.MapCloudBackboneEndpoints();
    app.MapWelvoroSystemMapEndpoints();
    app.MapMcpToolEndpoints();
    app.MapSyncTestEndpoint();

    // --sync: cold-start hook executes after the app starts
    if (coldStartSyncService != null)
    {
        // Register takes an Action, so this async lambda runs as async void. The try/catch is the
        // only thing that keeps a cold-start failure from escaping. The hook exists only in this
        // branch, whereas the sync worker registered earlier depends only on --sync.
        app.Lifetime.ApplicationStarted.Register(async () =>
        {
            try
            {
                // CancellationToken.None means host shutdown does not cancel a cold start that is
                // in progress.
                await coldStartSyncService.StartAsync(CancellationToken.None);

                var logger = app.Services.GetRequiredService<ILogger<Program>>();
                logger.LogInformation("[WELVORO-Sync] Cold-start complete. Starting background worker...");
            }
            catch (Exception ex)
            {
                var logger = app.Services.GetRequiredService<ILogger<Program>>();
                logger.LogError(ex, "[WELVORO-Sync] Cold-start hook error");
            }
        });
    }
}

app.MapOptimizationEndpoints();
app.MapBackendBuildEndpoints();
app.MapGet("/api/native/execution-boundary/status", async (NativeExecutionBoundaryService boundaryService, CancellationToken cancellationToken) =>
    Results.Ok(await boundaryService.GetStatusAsync(cancellationToken)));
app.MapPost("/api/native/execution-boundary/start", async (NativeExecutionBoundaryService boundaryService, CancellationToken cancellationToken) =>
    Results.Ok(await boundaryService.StartAsync(cancellationToken)));
app.MapNativeAdminTransportEndpoints();
app.MapPilotWorkerJobEndpoints();
app.MapStrategyEndpoints();
app.MapMaesEndpoints();
app.MapAccountScreensEndpoints();
app.MapAssetEndpoints();
app.MapOperatorWorkerEndpoints();
// The tier gate runs first. Removal is given CancellationToken.None, so a client disconnect does
// not abort it partway. Failure returns 400 with the same result body.
app.MapDelete("/api/workers/{workerId}", async (IProfessionalTierGate gate, CancellationToken cancellationToken, WorkerManagementService workerService, string workerId) =>
{
    if (!await gate.IsProfessionalAllowedAsync(cancellationToken))
    {
        return CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.ProfessionalTierRequired());
    }

    var result = await workerService.RemoveWorkerAsync(workerId, CancellationToken.None);
    return result.IsSuccess ? Results.Ok(result) : Results.BadRequest(result);
});
// host and user are not route values, so they bind from the query string. A request missing either
// one is rejected by binding before the handler runs.
app.MapGet("/api/workers/{workerId}/ssh-setup", async (IProfessionalTierGate gate, CancellationToken cancellationToken, WorkerManagementService workerService, string workerId, string host, string user) =>
{
    if (!await gate.IsProfessionalAllowedAsync(cancellationToken))
    {
        return CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.ProfessionalTierRequired());
    }

    // The SSH setup info is returned as 200 once the tier gate passes.
    return Results.Ok(workerService.GetSshSetupInfo(workerId, host, user));
});
app.MapDemoTradingEndpoints();
app.MapMarketSimulationEndpoints();
app.MapTradePerformanceEndpoints();
app.MapNativeChartSurfaceEndpoints();
app.MapNativeFactorTaxEndpoints();
app.MapManagedLicenseEndpoints();
app.MapHistoricalDataEndpoints();
app.MapIsolatedHistoricalDataEndpoints();
app.MapAuthoringManifestEndpoints();
app.MapApplicationTrialEndpoints();

app.MapPaymentsEndpoints();

// API-only mode hides the operator UI and portal surfaces.
if (!CustomerReleaseMode.ApiOnly)
{
    // These UI and portal surfaces are skipped in API-only mode.
    app.MapSustratoEndpoints();
    app.MapAshlarEndpoints();
    app.MapSuiteHomeEndpoints();
    app.MapPortalLocalizationUiEndpoints();
    app.MapPortalStaticEndpoints();
    app.MapBinariesPortalEndpoints();
}

// Before Run, app.Urls may be empty, in which case the address is built from configuration by
// FormatUiListenAddress.
var listenAddress = FormatUiListenAddress(app.Urls, builder.Configuration);
app.Lifetime.ApplicationStarted.Register(() =>
{
    app.Logger.LogInformation("WELVORO listening at {Address}", listenAddress);
});

// On process exit the host licence is cleared synchronously. Any exception is swallowed so exit is
// not blocked.
AppDomain.CurrentDomain.ProcessExit += (_, _) =>
{
    try
    {
        var svc = app.Services.GetRequiredService<IWelvoroProfessionalLicensingService>();
        svc.ClearHostLicenseAsync().GetAwaiter().GetResult();
    }
    catch { /* best-effort cleanup */ }
};

string? loadPath = null;
// The loop stops one short of the end, so a trailing "--log-export" with no value is ignored. When
// the flag appears several times, the last value wins.
for (var i = 0; i < args.Length - 1; i++)
{
    // The value after the flag is resolved to an absolute path against the current directory.
    if (args[i].Equals("--log-export", StringComparison.OrdinalIgnoreCase))
        loadPath = Path.GetFullPath(args[i + 1]);
}

// The licence loads before Run, so startup waits for it. A failure is printed to stderr in yellow
// and startup continues.
if (loadPath != null)
{
    try
    {
        var svc = app.Services.GetRequiredService<IWelvoroProfessionalLicensingService>();
        await svc.SetHostLicenseAsync(loadPath);
        var activation = svc.GetHostActivation();
        if (activation != null)
        {
            var capability = svc.GetHostCapability();
            // Missing stats print as 0, so the output reads like "OptRuns=0/<max>" against the
            // professional limits.
            Console.WriteLine($"[ProLic] {capability?.LicenseState} Tier={activation.AccessTier} Plan={activation.AccountPlan} " +
                              $"Seat={activation.MachineFingerprint} " +
                              $"OptRuns={capability?.OptimizationStats?.RunsConsumed ?? 0}/{AccessPolicy.ProfessionalMaxOptimizationRuns} " +
                              $"Backtests={capability?.OptimizationStats?.BacktestsExecuted ?? 0}/{AccessPolicy.ProfessionalMaxBacktests}");
        }
        else
        {
            Console.WriteLine($"[ProLic] No valid license: {svc.GetHostLicenseError()}");
        }
    }
    catch (Exception ex)
    {
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.Error.WriteLine($"[ProLic] Failed to load license: {ex.Message}");
        Console.ResetColor();
    }
}

try
{
    // Run blocks until the host shuts down.
    app.Run();
}
catch (Exception ex)
{
    // A startup failure is kept so it can be reported to the UI instead of
    // killing the process silently.
    LastStartupError = ex;
    // Errors from writing to the console are swallowed so the delay below still happens.
    try
    {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.Error.WriteLine("[Bridge] Fatal startup error: " + ex.Message);
        Console.ResetColor();
    }
    catch { }
    // Delay the exit so the UI has time to receive the error.
    await Task.Delay(TimeSpan.FromSeconds(5));
}

static string FormatUiListenAddress(ICollection<string> urls, IConfiguration configuration)
{
    var firstUrl = urls.FirstOrDefault();
    if (string.IsNullOrWhiteSpace(firstUrl))
    {
        var scheme = string.IsNullOrWhiteSpace(configuration["WELVORO:Api:Tls:CertPath"]) ? "http" : "https";
        var port = int.TryParse(configuration["WELVORO:Api:Port"], out var configuredPort) ? configuredPort : 5080;
        return $"{scheme}://localhost:{port}";
    }

    firstUrl = firstUrl.Trim();
    return firstUrl
        .Replace("://0.0.0.0:", "://localhost:", StringComparison.OrdinalIgnoreCase)
        .Replace("://[::]:", "://localhost:", StringComparison.OrdinalIgnoreCase)
        .Replace("://*:", "://localhost:", StringComparison.OrdinalIgnoreCase);
}

// The separate-value form is searched first across all arguments, then the "option=value" form. In
// "--add-python-scan --verbose" the next token starts with "-" and is rejected, so the result is
// null unless an "=" form appears. Whitespace-only values are rejected, and the first match wins.
static string? ParseOptionValue(string[] args, string option)
{
    for (var index = 0; index < args.Length - 1; index++)
    {
        if (string.Equals(args[index], option, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(args[index + 1])
            && !args[index + 1].TrimStart().StartsWith("-", StringComparison.Ordinal))
        {
            return args[index + 1];
        }
    }

    var prefix = option + "=";
    for (var index = 0; index < args.Length; index++)
    {
        if (args[index].StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(args[index][prefix.Length..]))
        {
            return args[index][prefix.Length..];
        }
    }
    return null;
}

public partial class Program
{
    /// <summary>
    /// Only the catch around Run sets this property, and the private setter keeps writes inside
    /// Program.
    /// </summary>
    public static Exception? LastStartupError { get; private set; }
}
