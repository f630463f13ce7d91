/*
 * Builds, configures and runs the HTTP API host. It sets up logging and the log folder, registers
 * services (authentication, broker order routing chosen from configuration, market data, engine
 * supervision, execution queuing, licensing, tool server), then builds the request pipeline and
 * maps routes. Middleware registered with app.Use and MapWhen runs in the order it is added. The
 * shadow-run branch therefore answers before the authentication and throttling middleware, and the
 * socket path branch only after them. The static helpers at the end are shared: the origin check
 * serves both the CORS policy and the hand-written preflight, and the address formatter and
 * execution lock serve the throttling middleware.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using WELVORO.Alpaca.Models;
using WELVORO.Alpaca.Services;
using WELVORO.Api;
using WELVORO.Binance;
using WELVORO.Api.Contracts;
using WELVORO.Api.Endpoints;
using WELVORO.Api.Models;
using WELVORO.Api.Models.Automation;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Automation;
using WELVORO.Api.Configuration;
using WELVORO.Api.Mcp.Tools;
using WELVORO.CTrader;
using WELVORO.CTrader.Protobuf;
using WELVORO.Core;
using WELVORO.Core.Security;
using WELVORO.Core.Runtime;
using WELVORO.Core.Simulation;
using WELVORO.Core.StockOrders;
using WELVORO.Data.Serialization;
using WELVORO.Execution;
using WELVORO.Engine;
using WELVORO.Engine.Abstractions;
using WELVORO.Engine.Native;
using WELVORO.Data.Stores;
using WELVORO.Data.Entities;
using WELVORO.Data.Sqlite.Stores;
using WELVORO.InteractiveBrokers;
using WELVORO.Licensing.Client.Managers;
using WELVORO.Optimization;
using WELVORO.Massive;
using WELVORO.Screener;
using WELVORO.Simulation;
using WELVORO.Data.Api;
using WELVORO.Data.Api.Models;
using Microsoft.AspNetCore.Http.Features;
using Serilog;
using static WELVORO.Api.Services.LocalOperationHistoryRecorder;
using ProtoOAOrderAmendmentReq = WELVORO.CTrader.Protobuf.ProtoOAOrderAmendmentReq;

var builder = WebApplication.CreateBuilder(args);

// UseSerilog with no arguments uses this static logger, so it must be assigned before that call;
// it writes only to the console.
Log.Logger = new LoggerConfiguration()
    .WriteTo.Console()
    .CreateLogger();

builder.Host.UseSerilog();

// The value is trimmed, so a blank or whitespace-only setting counts as absent and falls back to a
// Logs folder under the content root.
var apiLogDirectory = builder.Configuration["Logging:Directory"]?.Trim();
if (string.IsNullOrWhiteSpace(apiLogDirectory))
{
    apiLogDirectory = Path.Combine(builder.Environment.ContentRootPath, "Logs");
}

// CreateDirectory does nothing when the folder already exists, so repeated starts do not fail
// here.
Directory.CreateDirectory(apiLogDirectory);

// One-time startup census of host-compatible architecture/library violations.
// Report-only unless ARCH_CENSUS_ENFORCE is set; data collection must never block startup.
await CodebaseCensus.TryRunFromEnvironmentAsync("WELVORO.Api");

// The same path is used again by the root route, which serves its index page only when this folder
// exists.
var supportedClientUiPath = Path.Combine(builder.Environment.ContentRootPath, "wwwroot", "client");
if (Directory.Exists(supportedClientUiPath))
{
    // These writes happen before Build, so the host reads the overwritten urls value and listens
    // only on loopback port 5111, whatever was configured before.
    builder.Environment.WebRootPath = supportedClientUiPath;
    builder.Configuration["urls"] = "http://127.0.0.1:5111";
    builder.Configuration["http-port"] = "5111";
    builder.Configuration["http-host"] = "127.0.0.1";
    builder.Configuration["WELVORO_API_URL"] = "http://127.0.0.1:5111";
}

builder.Services.AddSingleton<LocalEventStore>();
builder.Services.AddSingleton<LocalOperationHistoryRecorder>();
// Both stores are scoped. Singletons that need one, such as SimulationHost below, must resolve it
// from a scope they create rather than from the root provider.
builder.Services.AddScoped<IMarketDataStore, SqliteMarketDataStore>();
builder.Services.AddScoped<ISimulationStore, SqliteSimulationStore>();
builder.Services.AddSingleton<TradingCalendarService>();

// This scheme is the default, so any endpoint that authenticates without naming a scheme uses this
// handler; it reads time through the system clock.
builder.Services.AddAuthentication(Auth0AuthenticationHandler.SchemeName)
    .AddScheme<Auth0AuthenticationSchemeOptions, Auth0AuthenticationHandler>(Auth0AuthenticationHandler.SchemeName, options => options.TimeProvider = TimeProvider.System);
builder.Services.AddHttpContextAccessor();
// Multipart forms and the raw request body share one cap, so neither can accept a larger batch
// than the other.
builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = MarketDataBatchRequestGuards.MaxBatchPayloadBytes);
// The Kestrel limit applies to every request body, not only the batch endpoints.
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = MarketDataBatchRequestGuards.MaxBatchPayloadBytes);
builder.Services.AddSingleton<IApiUserContextAccessor, HttpApiUserContextAccessor>();
builder.Services.AddSingleton<ExecutionAbuseGuard>();
builder.Services.AddHttpClient();
builder.Services.AddSingleton<WELVORO.Licensing.Client.Providers.ILicenseServerUsageTransport, WELVORO.Api.Security.ServerLicenseUsageTransport>();
builder.Services.AddSingleton<ILicenseManager, ServerLicenseManager>();
builder.Services.AddSingleton<IWorkspaceScopedFileStore, WorkspaceScopedFileStore>();
builder.Services.AddSingleton<IUserProvisioningAuthority, UserProvisioningAuthority>();
// The cTrader provider is optional: GetService returns null when it is not registered. The gate
// delegate is evaluated on each call, so it follows the provider's current state and reports false
// when there is no provider.
builder.Services.AddSingleton<ExecutionFacade>(sp => new ExecutionFacade(
    sp.GetService<CTraderTradingDataProvider>(),
    sp.GetRequiredService<ISimulationEngine>(),
    () => sp.GetService<CTraderTradingDataProvider>()?.HasActiveTradingGate ?? false));
// The gateway interface forwards to the same singleton, so both registrations share one facade and
// its state.
builder.Services.AddSingleton<WELVORO.Core.Services.IExecutionGateway>(sp => sp.GetRequiredService<ExecutionFacade>());

// Stock order placement — no-leak default: mode from config, switch to Connected when broker is live
builder.Services.AddSingleton<IStockOrderGateway>(sp =>
{
    var config = sp.GetRequiredService<IConfiguration>();
    // The mode is trimmed and compared case-insensitively, so " alpaca " selects the Alpaca
    // gateway. An absent or unknown value falls through to the simulated gateway.
    var configured = config["StockOrders:Mode"]?.Trim() ?? "";
    // Each branch resolves only its own dependencies inside this factory. A broker client is
    // needed only when its mode is selected, and the factory runs once, on first resolution.
    return configured.Equals("Binance", StringComparison.OrdinalIgnoreCase)
        ? new BinanceStockOrderGateway(sp.GetRequiredService<BinanceBrokerClient>())
        : configured.Equals("Alpaca", StringComparison.OrdinalIgnoreCase)
        ? new AlpacaStockOrderGateway(sp.GetRequiredService<AlpacaClient>())
        : configured.Equals("Connected", StringComparison.OrdinalIgnoreCase)
        ? new GatedStockOrderGateway(
            sp.GetRequiredService<BrokerCredentialValidationStore>(),
            sp.GetRequiredService<BrokerOperationLogService>(),
            sp.GetRequiredService<BrokerAccountLifecycleRegistry>(),
            sp.GetRequiredService<ILoggerFactory>().CreateLogger("StockOrderGate"))
        : new SimulatedStockOrderGateway();
});

// Stock data — always from Massive when API key is present, regardless of order mode
builder.Services.AddSingleton<StockDataService>(sp =>
{
    var config = sp.GetRequiredService<IConfiguration>();
    var logger = sp.GetRequiredService<ILoggerFactory>().CreateLogger<StockDataService>();
    var apiKey = config["Massive:ApiKey"];
    // A blank key yields a null REST client. A missing base URL is passed as an empty string, not
    // null.
    return new StockDataService(
        string.IsNullOrWhiteSpace(apiKey) ? null : new MassiveRestClient(apiKey, config["Massive:BaseUrl"]?.Trim() ?? ""),
        logger);
});

builder.Services.AddAMMCTrader();
builder.Services.AddWELVOROScreener();
builder.Services.AddSingleton<WELVORO.Engine.Native.NativeEngineApi>();
builder.Services.AddSingleton<WELVORO.Core.LLM.AILlmRegistry>();
builder.Services.AddSingleton<WELVORO.Core.LLM.ProgrammaticToolDispatcher>();
builder.Services.AddSingleton<Microsoft.Extensions.Caching.Memory.IMemoryCache>(
    _ => new Microsoft.Extensions.Caching.Memory.MemoryCache(
        new Microsoft.Extensions.Caching.Memory.MemoryCacheOptions()));
builder.Services.AddWELVOROInteractiveBrokers();
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<ContractRegistry>();
builder.Services.AddSingleton<BrokerOperationLogService>();
builder.Services.AddSingleton<LocalDataMutationService>();
builder.Services.AddSingleton<LocalApiAuditLogService>();
builder.Services.AddSingleton<BrokerSymbolResolver>();
builder.Services.AddSingleton<CTraderSymbolResolver>();
builder.Services.AddSingleton<AlpacaSymbolResolver>();
builder.Services.AddSingleton<AlpacaEnvironmentResolver>();
// CFD universe source for the live workspace: the persistent cTrader credential
// validation record, resolved lazily per request.
builder.Services.AddSingleton<Func<string?>>(sp =>
{
    var store = sp.GetRequiredService<BrokerCredentialValidationStore>();
    return () =>
    {
        var credential = CTraderCredentialAccounts.SelectCredential(store);
        var live = CTraderCredentialAccounts.LiveAccounts(credential);
        var demo = CTraderCredentialAccounts.DemoAccounts(credential);
        // A demo-only credential cannot connect a live account, so the demo
        // universe is served unless the credential prioritises the live environment.
        var priority = credential is null ? null : CTraderCredentialAccounts.EnvironmentPriority(live, demo);
        // Example: priority "Live" with no live accounts but one demo account skips this line and
        // returns that demo account's id on the next check.
        if (priority == "Live" && live.Count > 0)
            return live[0].CtidTraderAccountId.ToString();
        if (demo.Count > 0)
            return demo[0].CtidTraderAccountId.ToString();
        if (credential is null) return null;
        // With no listed accounts, the configured default trader account is used only when it is
        // positive; otherwise the stored account id is tried.
        var defaultAccountId = CTraderConstruction.AcceptedOptionals(credential).TraderAccountId;
        if (defaultAccountId > 0)
            return defaultAccountId.ToString();
        // Parsing normalises the stored text: " 007" becomes 7 and is returned as "7". Text that
        // does not parse gives null.
        if (long.TryParse(credential.CTraderAccountId, out var validatedAccountId))
            return validatedAccountId.ToString();
        return null;
    };
});
builder.Services.AddSingleton<IRuntimeStatusBroadcaster, RuntimeStatusBroadcaster>();
builder.Services.AddSingleton<IRetainedSimulationEventBroadcaster, RetainedSimulationEventBroadcaster>();
builder.Services.AddSingleton<IUserProvisioningGate, WELVORO.Api.Security.UserProvisioningGate>();
builder.Services.AddSingleton<EngineHostSupervisor>();
// The hosted service is the same singleton instance, so code that injects the supervisor talks to
// the instance the host starts and stops.
builder.Services.AddHostedService(sp => sp.GetRequiredService<EngineHostSupervisor>());
builder.Services.AddSingleton<IEngineEventSharedMemoryTransport, WELVORO.Engine.InteropPlatformEngineTransport>();
builder.Services.AddSingleton<IEngineRuntimeControlTransport, WELVORO.Engine.InteropPlatformEngineTransport>();
builder.Services.AddSingleton<EngineEventBridge>();
// The same pattern applies here: the bridge that is injected elsewhere is the one the host runs.
builder.Services.AddHostedService(sp => sp.GetRequiredService<EngineEventBridge>());
// CreateScope gives this singleton a scoped store it keeps for its whole lifetime, because a
// scoped service cannot be taken from the root provider.
builder.Services.AddSingleton<SimulationHost>(sp =>
    new SimulationHost(sp.GetRequiredService<ISimulationEngine>(), sp.CreateScope().ServiceProvider.GetRequiredService<ISimulationStore>()));
builder.Services.AddSingleton<WELVORO.Core.StrategyAuthoring.IStrategyAuthoringService>(sp =>
    new SimulationHostStrategyAuthoringService(sp.GetRequiredService<SimulationHost>()));
builder.Services.AddSingleton<WELVORO.Data.Contracts.IClosedTradeHistoryStore>(sp =>
    LocalClosedTradeHistoryStore.ForDefaultLocalDatabase(
        sp.GetRequiredService<ILoggerFactory>().CreateLogger<LocalClosedTradeHistoryStore>()));
builder.Services.AddSingleton<HistoricalTradesSyncService>();
// The interface forwards to the concrete singleton above, so both names share one sync service
// instance.
builder.Services.AddSingleton<WELVORO.Core.Runtime.IHistoricalTradesSyncService>(
    sp => sp.GetRequiredService<HistoricalTradesSyncService>());
builder.Services.AddSingleton<WELVORO.Core.Runtime.IHistoricalShadowImportService, HistoricalShadowImportService>();
builder.Services.AddSingleton<VersionService>();
builder.Services.AddSingleton<ILocalStatusStore, LocalStatusStore>();
builder.Services.AddSingleton<ILocalBootstrapService, LocalBootstrapService>();
builder.Services.Configure<EngineOptions>(builder.Configuration.GetSection(EngineOptions.SectionName));
builder.Services.AddSingleton<IEngineOptionsRuntimeWriter, BrowserEngineOptionsRuntimeWriter>();
builder.Services.AddSingleton<IPostRestartSettingsApplicator, PostRestartSettingsApplicator>();
builder.Services.AddSingleton<BrowserSaveWorkflow>();
// The engine controller interface is the supervisor itself, not a separate implementation.
builder.Services.AddSingleton<ILocalEngineController>(sp => sp.GetRequiredService<EngineHostSupervisor>());
builder.Services.AddSingleton<LiveTradingService>();
builder.Services.AddSingleton<LiveSettingsStore>();
builder.Services.AddSingleton<WELVORO.Core.Risk.IUpdatableRiskSettings, LiveRiskSettingsStore>();
builder.Services.AddSingleton<MarketDataService>();
builder.Services.AddSingleton<IProfessionalTierGate, WELVORO.Api.Security.ProfessionalTierGate>();
// AI strategy compilation/repair AND the general skill agent
// (run_analysis / save_output / note_session / …) via the configured AI provider.
builder.Services.AddSingleton<SkillMarkdownService>();
builder.Services.AddSingleton<SkillExecutionService>();
builder.Services.AddSingleton<SkillPermissionPolicy>();
builder.Services.AddSingleton<IApplicationConfigurationService, ApplicationConfigurationService>();

// Each limit is read as a nullable int, so an absent key passes null to the router rather than
// zero.
builder.Services.AddSingleton<LocalExecutionWorkerRouter>(sp => new LocalExecutionWorkerRouter(
    sp.GetRequiredService<DesktopApiUserContextAccessor>(),
    sp.GetRequiredService<IApiUserContextAccessor>(),
    sp.GetRequiredService<ILoggerFactory>().CreateLogger<LocalExecutionWorkerRouter>(),
    poolMaxSize: sp.GetRequiredService<IConfiguration>().GetValue<int?>("Execution:PoolMaxSize"),
    userMaxPending: sp.GetRequiredService<IConfiguration>().GetValue<int?>("Execution:UserMaxPending"),
    engineMaxPending: sp.GetRequiredService<IConfiguration>().GetValue<int?>("Execution:EngineMaxPending")));
// The router is both injected into the execution lock below and run as a hosted service, through
// one shared instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<LocalExecutionWorkerRouter>());

builder.Services.AddCors(options =>
{
    // Origins are checked by IsAllowedClientOrigin at request time, not against a fixed list.
    options.AddPolicy("AllowWELVORO", policy =>
        policy.SetIsOriginAllowed(IsAllowedClientOrigin)
        .AllowAnyHeader()
        .AllowAnyMethod());
});

builder.Services.AddOpenApi();
// When settings are missing, the app name, base URL and a 20-second timeout fall back to defaults;
// the client id and required tier stay null.
builder.Services.AddWELVOROLicenseServices(options =>
{
    options.AppName = builder.Configuration["Licensing:AppName"] ?? "WELVORO";
    options.ClientId = builder.Configuration["Licensing:ClientId"];
    options.BaseUrl = builder.Configuration["Licensing:BaseUrl"] ?? "https://verify.licensing.example/api";
    options.TimeoutSeconds = builder.Configuration.GetValue("Licensing:TimeoutSeconds", 20);
    options.RequiredTier = builder.Configuration["Licensing:RequiredTier"];
});

builder.Services.AddMcpServer(options =>
{
    // The advertised version comes from the assembly version, with a literal fallback when the
    // assembly has none.
    options.ServerInfo = new()
    {
        Name = "WELVORO Data",
        Version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "1.0.0"
    };
})
.WithHttpTransport()
.WithTools<SkillsMcpTools>()
.WithTools<OperationalMcpTools>();

var runtimeSettingsRecord = builder.Configuration.GetSection("Runtime");
// Parsing ignores case, so "remoteapi" selects RemoteApi. An absent or unparsable value falls back
// to Localhost. Enum.TryParse also accepts numeric text.
var processRole = builder.Configuration.GetSection("App:ProcessRole").Value is { } processRoleValue
    && Enum.TryParse<WelvoroProcessRole>(processRoleValue, true, out var configuredProcessRole)
    ? configuredProcessRole
    : WelvoroProcessRole.Localhost;
var haSettingsRecord = builder.Configuration.GetSection("HighAvailability");
// The "ApiKey" key wins; the older environment-style key is read only when it is absent.
var legacyApiKey = builder.Configuration["ApiKey"] ?? builder.Configuration["WELVORO_API_KEY"];
builder.Services.AddWELVOROStock(options =>
{
    options.MassiveApiKey = builder.Configuration["Massive:ApiKey"];
    options.MassiveBaseUrl = builder.Configuration["Massive:BaseUrl"];
    options.AlpacaMarketDataFeed = builder.Configuration["Alpaca:DataFeed"];
    options.DataRoot = builder.Configuration["WELVORO:DataRoot"];
    options.EnableAuth = false;
    options.EnableResearch = false;
    options.ProxyAddress = builder.Configuration["Proxy:Address"];
    options.ProxyPort = builder.Configuration.GetValue<int?>("Proxy:Port");
    options.ProxyScheme = builder.Configuration["Proxy:Scheme"];
});
// This envelope is built once, on first resolution, from configuration as it stands at that
// moment.
builder.Services.AddSingleton<RoleConstrainedRuntimeConfigurationEnvelope>(_ => new RoleConstrainedRuntimeConfigurationEnvelope(new RuntimeConfigurationEnvelope
{
    Rest = new RuntimeRestSection
    {
        BaseUrl = builder.Configuration["App:Api:RestBaseUrl"] ?? "http://127.0.0.1:5111",
        AllowInsecureLocalhost = IsLoopbackBaseUrl(builder.Configuration["App:Api:RestBaseUrl"] ?? "http://127.0.0.1:5111")
    },
    BrokerIntent = new RuntimeBrokerIntentSection
    {
        Broker = builder.Configuration["StockOrders:Mode"],
        PaperOrLive = builder.Configuration["Mode"],
        Account = builder.Configuration["BrokerAccount"],
        Server = builder.Configuration["BrokerServer"],
        AutoLogin = builder.Configuration.GetValue<bool>("BrokerAutoLogin"),
        OfficialStrategyArtifact = builder.Configuration["OfficialStrategyArtifact"],
        EffectivePrimaryVenue = builder.Configuration["BrokerEffectivePrimaryVenue"],
        EffectiveSecondaryVenues = builder.Configuration.GetSection("BrokerEffectiveSecondaryVenues").Get<IReadOnlyList<string>>(),
        BrokerProfileIdentity = builder.Configuration["BrokerProfileIdentity"],
        RestartRequired = builder.Configuration.GetValue<bool?>("BrokerRestartRequired")
    },
    Auth = new RuntimeAuthSection
    {
        DesktopRefreshToken = builder.Configuration["DesktopRefreshToken"]
    },
    Tls = new RuntimeTlsSection
    {
        RootCertificatePath = builder.Configuration["RootCertificatePath"],
        TofuRequired = builder.Configuration.GetValue<bool?>("TofuRequired") ?? true
    },
    Proxy = new RuntimeProxySection
    {
        Address = builder.Configuration["Proxy:Address"],
        Port = builder.Configuration.GetValue<int?>("Proxy:Port"),
        Scheme = builder.Configuration["Proxy:Scheme"]
    },
    Massive = new RuntimeMassiveSection
    {
        ApiKey = builder.Configuration["Massive:ApiKey"],
        BaseUrl = builder.Configuration["Massive:BaseUrl"]
    },
    Alpaca = new RuntimeAlpacaSection
    {
        DataFeed = builder.Configuration["Alpaca:DataFeed"]
    },
    DataRoot = builder.Configuration["WELVORO:DataRoot"],
    Role = processRole,
    ExposeConfiguration = builder.Configuration.GetValue("App:Api:ExposeConfiguration", false),
    LegacyIdentity = RuntimeIdentity.Resolve(
        runtimeSettingsRecord,
        haSettingsRecord,
        processRole == WelvoroProcessRole.RemoteApi ? WelvoroProcessRole.RemoteApi : processRole,
        legacyApiKey)
}));

var app = builder.Build();

// The named policy is the one registered above with the origin predicate.
app.UseCors("AllowWELVORO");

app.Use(async (context, next) =>
{
    // Any OPTIONS request that carries Access-Control-Request-Method ends here and never reaches
    // routing or authentication.
    if (HttpMethods.IsOptions(context.Request.Method) && context.Request.Headers.ContainsKey("Access-Control-Request-Method"))
    {
        var requestOrigin = context.Request.Headers.Origin.ToString();
        // A disallowed origin gets no allow headers, so the browser rejects the cross-origin call
        // even though the response completes normally.
        if (IsAllowedClientOrigin(requestOrigin))
        {
            context.Response.Headers.Append("Access-Control-Allow-Origin", requestOrigin);
            context.Response.Headers.Append("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
            context.Response.Headers.Append("Access-Control-Allow-Headers", context.Request.Headers.AccessControlRequestHeaders.ToString());
            // Browsers may cache this preflight answer for 600 seconds.
            context.Response.Headers.Append("Access-Control-Max-Age", "600");
        }
        // Vary is set in both cases, so caches keep answers for different origins and request
        // headers apart.
        context.Response.Headers.Vary = "Origin, Access-Control-Request-Method, Access-Control-Request-Headers";
        await context.Response.CompleteAsync();
        return;
    }

    var environment = context.RequestServices.GetRequiredService<IHostEnvironment>();
    // Development allows web sockets to any loopback port; other environments allow only the fixed
    // hosts in the second policy. The header is set before next runs, so it is present before the
    // response starts.
    if (environment.IsDevelopment())
    {
        context.Response.Headers["Content-Security-Policy"] =
            "default-src 'self'; connect-src 'self' ws://127.0.0.1:* ws://localhost:*; img-src 'self' data:; script-src 'self'; style-src 'self' 'unsafe-inline'";
    }
    else
    {
        context.Response.Headers["Content-Security-Policy"] =
            "default-src 'self'; connect-src 'self' https://api.platform.example wss://api.platform.example http://127.0.0.1:5111 ws://127.0.0.1:5111 http://localhost:5111 ws://localhost:5111; img-src 'self' https://*.i; script-src 'self'; style-src 'self' 'unsafe-inline'";
    }
    await next();
});

app.MapOpenApi();
// PathString equality ignores case, so both history paths match in any casing and any HTTP method.
// Because this branch comes before authentication, every such request gets the 403 JSON body.
app.MapWhen(
    context => context.Request.Path == "/api/shadow-runs/ctrader/history" || context.Request.Path == "/api/shadow-runs/ibkr/history",
    branch =>
{
    branch.Run(context =>
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return context.Response.WriteAsJsonAsync(new
        {
            code = "shadow_authority_unsupported",
            message = "this broker authority lacks historical order-event preservation support"
        });
    });
});
app.MapWelvoroHistoricalActivityEndpoints();
app.MapWelvoroOperationsEndpoints();
// When the client folder is missing, the root answers with a permanent redirect instead of a file.
app.MapGet("/", () => Directory.Exists(supportedClientUiPath)
    ? Results.File(Path.Combine(supportedClientUiPath, "index.html"), contentType: "text/html; charset=UTF-8")
    : Results.Redirect("http://127.0.0.1:5111", true));
// Pre-activation routes deliberately predate the Auth0/licence client gate. They
// are the desktop shell's first reachable API boundary and host no profile,
// account, credential, strategy, or order behaviour.
app.MapWelvoroSupportedClientBootstrapEndpoints();

app.MapWelvoroProvisioningEndpoints();
// Health endpoint is unauthenticated and built directly (UDS-compatible).

app.MapGet("/api/health", () =>
{
    // The snapshot is null when no supervisor is current, so the health call still answers "ok"
    // with an empty supervised field.
    var supervised = EngineHostSupervisor.Current;
    var snapshot = supervised is null ? null : new
    {
        supervised.Kind,
        supervised.State,
        supervised.IsDesktopOwned,
        supervised.SchemaVersion,
        supervised.ProcessId,
        supervised.LoopbackPort,
        supervised.UserSid,
        supervised.SessionId,
        supervised.WorkspaceRoot,
        supervised.BootstrapCodec,
        supervised.PingRoundTripMs,
        supervised.RepairState,
        supervised.RepairReasonCode,
        supervised.EngineServerFingerprint,
        supervised.AutoLoginAttempted,
        supervised.AutoLoginSucceeded,
        supervised.ErrorCode,
        supervised.StartedAt,
        supervised.LastError
    };
    return Results.Ok(new { status = "ok", time = DateTimeOffset.UtcNow, supervised = snapshot });
});
#pragma warning disable CS0618 // Foundation glue retains these bridge endpoints for the isolated engine process.
app.MapEngineRuntimeControlEndpoints();
#pragma warning restore CS0618
app.MapEngineRuntimeStatusEndpoints();
app.MapEngineOptionEndpoints();
app.MapWelvoroDeploymentAndPointOfTimeEndpoints();

app.UseApiAuthentication();
app.Use(async (context, next) =>
{
    // A role that cannot be resolved, or the RemoteApi role, skips both the abuse guard and the
    // execution lock.
    if (!ProcessRoleStartupPolicy.TryResolveFromAppConfig(context.RequestServices.GetRequiredService<IConfiguration>(), out var role)
        || role == WelvoroProcessRole.RemoteApi)
    {
        await next(context);
        return;
    }

    var guard = context.RequestServices.GetRequiredService<ExecutionAbuseGuard>();
    // The caller key combines the path, the remote address normalised by FormatRemoteAddress, and
    // the user name, which may be null for unauthenticated requests.
    if (!guard.TryAcceptRequest(context.Request.Path.Value, FormatRemoteAddress(context.Connection.RemoteIpAddress), context.User.Identity?.Name, out var retryAfter))
    {
        // The header is whole seconds, rounded up and at least 1: 2.3 s gives "3" and 0 s gives
        // "1". The body reports the plain ceiling, so 0 s shows 0 there.
        context.Response.Headers.RetryAfter = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds)).ToString(CultureInfo.InvariantCulture);
        await Results.Json(new { error = "Too many execution requests", retryAfterSeconds = Math.Ceiling(retryAfter.TotalSeconds) }, statusCode: StatusCodes.Status429TooManyRequests).ExecuteAsync(context);
        return;
    }

    // The request's abort token is passed through, so a client disconnect while waiting for the
    // lock reaches the 503 branch below.
    await WithTradingExecutionLockAsync(context, next, context.RequestAborted);
});
app.MapMarketDataApi("market-data", "market/capabilities", () => new MarketDataApiCapabilities
{
    ProviderName = "WELVORO",
    SupportsSimulationReplay = true,
    SupportsProviderLiveStream = true,
    Surface = new MarketDataSurfaceCapabilities
    {
        SupportsProviderDatasetImport = false,
        SupportsProviderCandleFetch = true,
        SupportsRuntimeFit = true,
        SupportsHistoricalViewOnly = true,
        SupportsOrderHandoff = true,
        SupportsSimulationReplay = true,
        SupportsLiveSimulationBridge = true,
        SupportsProviderLiveStream = true
    }
});

app.MapWelvoroLiveTradingEndpoints();
app.MapWelvoroLiveSavedSettingsEndpoints();

app.MapPost("/api/live/settings/sessions", async (
    LiveSaveSessionSettingRequest request,
    LiveTradingService liveTradingService,
    LiveSettingsStore settingsStore,
    CancellationToken cancellationToken) =>
{
    if (string.IsNullOrWhiteSpace(request.Name))
        return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.SavedSettingNameRequired() });

    var session = request.Session;
    // Only the algorithm kind or a manual kind is accepted. A symbol is always required, and an
    // algorithm name only for the algorithm kind.
    if (string.IsNullOrWhiteSpace(session.SessionKind)
        || (session.SessionKind != Localization.Messages.AlgorithmSessionKind() && !LiveSessionKinds.IsManual(session.SessionKind))
        || string.IsNullOrWhiteSpace(session.Symbol)
        || (session.SessionKind == Localization.Messages.AlgorithmSessionKind() && string.IsNullOrWhiteSpace(session.Algorithm)))
        return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.InvalidSavedSession() });

    // Reference checks run only after the shape checks pass.
    var invalidReference = LiveSavedSettingsEndpoints.InvalidSavedConfigurationReference([request.Session]);
    if (invalidReference != null)
        return Results.BadRequest(new ErrorResponse { Error = invalidReference });

    try
    {
        // Secrets of the active session are carried into the saved copy, but the response is
        // redacted, so stored secrets are never echoed back.
        var preserved = liveTradingService.PreserveActiveSessionSecretsForSave(request.Session);
        var saved = await settingsStore.SaveSessionAsync(request.Name, preserved, cancellationToken);
        return Results.Ok(LiveSettingsStore.RedactSecrets(saved));
    }
    catch (BrokerCredentialConflictException ex)
    {
        return Results.Json(new BrokerCredentialErrorResponse
        {
            Error = ex.Message,
            ErrorCode = Localization.Messages.BrokerCredentialConflictCode(),
            CurrentRevision = ex.CurrentRevision
        }, statusCode: StatusCodes.Status409Conflict);
    }
    catch (ArgumentException)
    {
        return Results.BadRequest(new ErrorResponse
        {
            Error = Localization.Messages.InvalidSavedSessionRequest(),
            ErrorCode = Localization.Messages.InvalidSavedSettingCode()
        });
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
    {
        return Results.Json(new ErrorResponse
        {
            Error = Localization.Messages.SavedSessionWriteFailed(),
            ErrorCode = Localization.Messages.SavedSettingWriteFailedCode()
        }, statusCode: StatusCodes.Status500InternalServerError);
    }
});

app.MapPost("/api/live/settings/portfolios", async (
    LiveSavePortfolioSettingRequest request,
    LiveTradingService liveTradingService,
    LiveSettingsStore settingsStore,
    CancellationToken cancellationToken) =>
{
    if (string.IsNullOrWhiteSpace(request.Name))
        return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.SavedSettingNameRequired() });

    // A portfolio with no sessions is rejected before any reference check or save.
    if (request.Portfolio.Sessions.Count == 0)
        return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.SavedPortfolioSessionsRequired() });

    var invalidReference = LiveSavedSettingsEndpoints.InvalidSavedConfigurationReference(request.Portfolio.Sessions);
    if (invalidReference != null)
        return Results.BadRequest(new ErrorResponse { Error = invalidReference });

    try
    {
        var preserved = liveTradingService.PreserveActiveSessionSecretsForSave(request.Portfolio);
        var saved = await settingsStore.SavePortfolioAsync(request.Name, preserved, cancellationToken);
        return Results.Ok(LiveSettingsStore.RedactSecrets(saved));
    }
    catch (BrokerCredentialConflictException ex)
    {
        return Results.Json(new BrokerCredentialErrorResponse
        {
            Error = ex.Message,
            ErrorCode = Localization.Messages.BrokerCredentialConflictCode(),
            CurrentRevision = ex.CurrentRevision
        }, statusCode: StatusCodes.Status409Conflict);
    }
    catch (ArgumentException)
    {
        return Results.BadRequest(new ErrorResponse
        {
            Error = Localization.Messages.InvalidSavedPortfolioRequest(),
            ErrorCode = Localization.Messages.InvalidSavedSettingCode()
        });
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
    {
        return Results.Json(new ErrorResponse
        {
            Error = Localization.Messages.SavedPortfolioWriteFailed(),
            ErrorCode = Localization.Messages.SavedSettingWriteFailedCode()
        }, statusCode: StatusCodes.Status500InternalServerError);
    }
});

app.MapPost("/api/trading-calendars/{calendarName}/refresh", async (
    TradingCalendarService tradingCalendarService,
    string calendarName,
    bool? applyAutomated,
    CancellationToken cancellationToken) =>
    Results.Ok(await tradingCalendarService.RefreshAutomatedCalendarAsync(calendarName, applyAutomated ?? true, 10, 10, cancellationToken)));

app.MapPost("/api/trading-calendars/overrides", async (
    TradingCalendarService tradingCalendarService,
    UpsertTradingCalendarOverrideRequest request,
    CancellationToken cancellationToken) =>
{
    try
    {
        return Results.Ok(await tradingCalendarService.UpsertOverrideAsync(request, cancellationToken));
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new ErrorResponse { Error = ex.Message });
    }
});

app.MapDelete("/api/trading-calendars/{calendarName}/overrides/{overrideKey}", async (
    TradingCalendarService tradingCalendarService,
    string calendarName,
    string overrideKey,
    CancellationToken cancellationToken) =>
    await tradingCalendarService.DeleteOverrideAsync(calendarName, overrideKey, cancellationToken)
        ? Results.Ok(new DeletedResponse { Deleted = true })
        : Results.NotFound(new ErrorResponse { Error = Localization.Messages.TradingCalendarOverrideNotFound() }));

app.MapWelvoroClosedPositionHistoryEndpoints();
app.MapWelvoroBrokerLogEndpoints();
app.MapWelvoroLocalDataEndpoints();
app.MapWelvoroBrokerOrderSnapshotEndpoints();
app.MapEngineStatusPushEndpoints();
app.MapMcp("/api/mcp");
// The prefix match ignores case and any subpath. These requests have already passed authentication
// and throttling before they receive an empty 410.
app.MapWhen(
    context => context.Request.Path.StartsWithSegments("/socket.io", StringComparison.OrdinalIgnoreCase),
    branch => branch.Run(context =>
    {
        context.Response.StatusCode = StatusCodes.Status410Gone;
        return Task.CompletedTask;
    }));
app.MapWelvoroOperationHistoryApiEndpoints();

// Strategy registry & runtime execution (persistent C# strategies only)
app.MapWelvoroRuntimeStrategyEndpoints();

// Run blocks until the host shuts down, so the local functions below are only helpers called from
// the pipeline.
app.Run();

static async ValueTask WithTradingExecutionLockAsync(HttpContext context, RequestDelegate next, CancellationToken cancellationToken)
{
    var method = context.Request.Method;
    var path = context.Request.Path;
    // The session read bypasses the lock only for GET with this exact casing, because Value is
    // compared with ordinary string equality.
    if (HttpMethods.IsGet(method) && path.Value == "/api/live/session")
    {
        await next(context);
        return;
    }

    var environment = context.RequestServices.GetRequiredService<IHostEnvironment>();
    // Outside Development, the preflight POST bypasses the lock; this path match ignores case.
    if (!environment.IsDevelopment()
        && HttpMethods.IsPost(method)
        && string.Equals(path.Value, "/api/live/preflight", StringComparison.OrdinalIgnoreCase))
    {
        await next(context);
        return;
    }

    if (ExecutionAbuseGuard.RequiresGlobalTradingExecutionSerialization(method, path))
    {
        var worker = context.RequestServices.GetRequiredService<LocalExecutionWorkerRouter>();
        // Routes that are not immediate trading reads count as mutations, and the label passed to
        // the worker reflects this.
        var isMutation = !ExecutionAbuseGuard.IsImmediateTradingReadRoute(path);
        var userId = context.RequestServices.GetRequiredService<IApiUserContextAccessor>().GetRequiredContext().UserId;
        try
        {
            // next runs inside the worker, so whether the request waits or is refused depends on
            // the router's pool and pending limits.
            await worker.ExecuteAsync(
                isMutation ? "trading-live-execution-mutation" : "trading-live-execution-read",
                userId,
                async _ => await next(context),
                cancellationToken);
            return;
        }
        catch (ExecutionCapacityException exception)
        {
            // Same rounding as the guard: a 0.4 s retry becomes a header of "1".
            context.Response.Headers.RetryAfter = Math.Max(1, (int)Math.Ceiling(exception.RetryAfter.TotalSeconds)).ToString();
            await Results.Json(new { error = "Execution capacity is curre" + "n" + "tly full.", retryAfterSeconds = Math.Ceiling(exception.RetryAfter.TotalSeconds) }, statusCode: StatusCodes.Status429TooManyRequests).ExecuteAsync(context);
            return;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }
    }

    await next(context);
}

static string FormatRemoteAddress(System.Net.IPAddress? address) => address?.IsIPv4MappedToIPv6 == true ? address.MapToIPv4().ToString() : address?.ToString() ?? "unknown";

static bool IsAllowedClientOrigin(string origin)
{
    // Empty or non-absolute origins, such as the literal "null" some browsers send, are rejected.
    if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
    var host = uri.Host.ToLowerInvariant();
    return host == "localhost" || host == "127.0.0.1" || host == "0.0.0.0"
        || host.EndsWith(".localhost") || uri.Scheme == "app";
}

// Null or relative input returns false. Only these two host names count, so "[::1]" is not treated
// as loopback.
static bool IsLoopbackBaseUrl(string? baseUrl) =>
    Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
    && (uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
        || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
