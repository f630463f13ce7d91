using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Api;
using WELVORO.Core;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Data;
using WELVORO.Massive;
using WELVORO.Screener;
using WELVORO.Alpaca;
using WELVORO.Binance;
using WELVORO.CTrader;
using WELVORO.Engine.Native;
using WELVORO.Simulation;
using WELVORO.Execution;
using WELVORO.InteractiveBrokers;
using WELVORO.Optimization;
using WELVORO.Optimization.WalkForward;
using WELVORO.PluginSdk;
using WELVORO.Platform.Contracts;
using WELVORO.PluginSdk.Adapters;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Server;
using Scalar.AspNetCore;
using Serilog;
using Serilog.Events;

// ── Data Registry & Configuration ─────────────────────────────────────────
DataRegistry.LoadConfiguration();

// ── JSON Serialization Options ────────────────────────────────────────────
// Use CamelCase for property names and serialize enums as strings
// (e.g., "Long" instead of "1") so clients can match enum names directly.
var jsonOptions = new JsonSerializerOptions
{
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase, // Convert all JSON property names to camelCase
    DictionaryKeyPolicy = JsonNamingPolicy.CamelCase, // Convert dictionary keys (e.g. RegimeProfile slots) to camelCase too.
    WriteIndented = false, // Disable "pretty print" — saves bandwidth on large responses
    PropertyNameCaseInsensitive = true, // Accept "symbol", "Symbol", or "SYMBOL" from clients
    Converters = { new JsonStringEnumConverter() } // Serialize enums as readable strings instead of numbers
};

var builder = WebApplication.CreateBuilder(args);

// ── Mode Detection ────────────────────────────────────────────────────────
// WELVORO.Api historically started in HTTP API mode. The workstation also supports
// a local MCP stdio mode so it can be hosted as a GitHub MCP Registry server.
var useMcpStdio = builder.Configuration.GetValue("UseMcpStdio", false) ||
                  args.Contains("--mcp-stdio", StringComparer.OrdinalIgnoreCase);

// ── Native Library Self-Healing ───────────────────────────────────────────
var currentDir = AppContext.BaseDirectory;
var nativeFileName = OperatingSystem.IsWindows() ? "WELVORO.Engine.Native.dll" :
                     OperatingSystem.IsMacOS() ? "libWELVORO.Engine.Native.dylib" :
                     OperatingSystem.IsLinux() ? "libWELVORO.Engine.Native.so" :
                     throw new PlatformNotSupportedException("Unsupported OS for native engine.");

string[] searchPaths =
[
    Path.Combine(currentDir, nativeFileName),
    Path.Combine(currentDir, "..", nativeFileName),
    Path.Combine(currentDir, "..", "..", nativeFileName),
    Path.Combine(currentDir, "..", "..", "..", nativeFileName),
];

if (searchPaths.Select(Path.GetFullPath).FirstOrDefault(File.Exists) == null)
{
    Console.WriteLine($"[WARNING] Native library '{nativeFileName}' not found in any search path!");
}
else
{
    Console.WriteLine($"[INFO] Native library loaded successfully from {Path.GetFullPath(searchPaths.Select(Path.GetFullPath).First(File.Exists))}");
}

// ── Serilog -- structured server file logging ─────────────────────────────
// Honours the Logging section in WELVORO.Runner.Desktop.settings.json (and any active overlay).
// Writes to logs/welvoro-YYYYMMDD.log in the app directory with daily rolling enabled by default.
{
    var (minimumLevel, filterOverrides) = ResolveSerilogLevels(builder.Configuration);

    var loggerConfig = new LoggerConfiguration()
        .MinimumLevel.Is(minimumLevel)
        // Per-area overrides from appsettings.json MarketScanLogging section.
        .MinimumLevel.Override("WELVORO.Runner.Desktop.Screener.MarketScanLogFilter",
            filterOverrides.ScannerOutput)
        .MinimumLevel.Override("WELVORO.Runner.Desktop.TradabilityMatrix",
            filterOverrides.TradabilityAudit)
        .MinimumLevel.Override("WELVORO.Runner.Desktop.BarSeriesCache",
            filterOverrides.CacheHitMiss)
        .MinimumLevel.Override("WELVORO.Runner.Desktop.Screener.ScannerBackend",
            filterOverrides.PerfTiming)
        .WriteTo.Console(outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{SourceContext}] {Message:lj}{NewLine}{Exception}");

    var serilogSection = builder.Configuration.GetSection("Logging:Serilog");
    if (serilogSection.Exists())
    {
        // Let Serilog drive the File + Seq sink wiring from configuration.
        loggerConfig = loggerConfig.ReadFrom.Configuration(serilogSection);
        Console.WriteLine("[INFO] Serilog using Logging:Serilog configuration section");
    }
    else
    {
        // Back-compat: direct file sink at <AppDir>/logs/welvoro-YYYYMMDD.log
        string logDir = Path.Combine(AppContext.BaseDirectory, "logs");
        Directory.CreateDirectory(logDir);

        bool enableFileLogging = builder.Configuration.GetValue("Logging:EnableFile", true);
        bool enableRollingLogs = builder.Configuration.GetValue("Logging:EnableRollingLogs", true);
        string filePath = builder.Configuration.GetValue("Logging:FilePath", Path.Combine("logs", "welvoro-api-.txt")) ?? Path.Combine("logs", "welvoro-api-.txt");
        string rollingPath = string.Equals(
                Path.GetExtension(filePath),
                ".log",
                StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(Path.GetDirectoryName(filePath)!, $"{Path.GetFileNameWithoutExtension(filePath)}-.log")
            : filePath;

        if (enableFileLogging)
        {
            if (enableRollingLogs)
            {
                loggerConfig.WriteTo.File(
                    path: rollingPath,
                    rollingInterval: RollingInterval.Day,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}");
            }
            else
            {
                loggerConfig.WriteTo.File(
                    path: filePath,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}");
            }
        }
    }

    Log.Logger = loggerConfig.CreateLogger();
    builder.Host.UseSerilog();
    Console.WriteLine("[INFO] Serilog structured file logging initialised");
}

var appDataRoot = DataRegistry.TradingSystemsRoot;
Directory.CreateDirectory(appDataRoot);
var engineDataOptions = new EngineDataOptions
{
    RootPath = appDataRoot
};

var sessionStoreOptions = new SessionStoreOptions
{
    DataRoot = Path.Combine(appDataRoot, "db"),
    MarketKey = DataRegistry.GetMarketRegistryKey(Timeframe.H1)
};

var exportOptions = new TradeHistoryExportOptions
{
    OutputDirectory = Path.Combine(appDataRoot, "exports", "tv-charts"),
    AutoExportOnClose = true,
    AutoExportOnHalt = false
};

var supabaseOptions = new SupabaseSyncOptions();
builder.Configuration.GetSection("WelvoroSync").Bind(supabaseOptions);

var supabaseAuthOptions = new SupabaseAuthOptions();
builder.Configuration.GetSection("SupabaseAuth").Bind(supabaseAuthOptions);

var supabaseWebhookOptions = new SupabaseWebhookOptions();
builder.Configuration.GetSection("SupabaseWebhook").Bind(supabaseWebhookOptions);

var stripeOptions = new StripeOptions();
builder.Configuration.GetSection("Stripe").Bind(stripeOptions);

// ── Services ───────────────────────────────────────────────────────────────
builder.Services.AddMemoryCache();
builder.Services.AddResponseCompression();

builder.Services.AddSingleton<SimulationEngine>();
builder.Services.AddScoped<MarketDataDecoratorService>();
builder.Services.AddSingleton<HistoricalReplayService>();
builder.Services.AddScoped<LicenseValidationService>();
builder.Services.AddScoped<CloudMarketSnapshotStreamService>();
builder.Services.AddSingleton(_ => Options.Create(supabaseOptions));
builder.Services.AddSingleton(_ => Options.Create(supabaseAuthOptions));
builder.Services.AddSingleton(_ => Options.Create(supabaseWebhookOptions));
builder.Services.AddSingleton(_ => Options.Create(stripeOptions));
builder.Services.AddSingleton(new DesktopAuthOptions());

builder.Services.AddSingleton<SupabaseAuthService>();
builder.Services.AddSingleton<DesktopAuthCodeService>();
builder.Services.AddSingleton<StripeBillingService>();
builder.Services.AddSingleton<TradingSystemStore>();
builder.Services.AddSingleton<OptimizationJobService>();
builder.Services.AddSingleton<WalkForwardService>();
builder.Services.AddSingleton<CloudOptimizationService>();
builder.Services.AddHostedService<WalkForwardCleanupHostedService>();
builder.Services.AddSingleton<CloudLiveTradingAccountStore>();
builder.Services.AddScoped<CloudOptimizationActorResolver>();

// ── CORS Configuration ────────────────────────────────────────────────────
// Allow the frontend app (Electron/React via Vite dev server) to call this backend API;
// only loopback and app:// origins, so other web pages cannot drive it.
builder.Services.AddCors(options =>
{
    options.AddPolicy("WELVORO", policy =>
    {
        policy.SetIsOriginAllowed(origin => Uri.TryCreate(origin, UriKind.Absolute, out var uri) && (uri.IsLoopback || uri.Scheme == "app"))
              .AllowAnyHeader()
              .WithMethods("GET", "POST", "PUT", "DELETE", "OPTIONS");
    });
});

// ── Plugin SDK Services ────────────────────────────────────────────────────────
// HTTP Client for plugin-to-core communication
builder.Services.AddHttpClient<PluginSdkHttpClient>(client =>
{
    client.Timeout = TimeSpan.FromSeconds(30);
});
builder.Services.AddSingleton<PluginAccountProjectionService>();

var massiveOptions = new MassiveProviderOptions();
builder.Configuration.GetSection("Massive").Bind(massiveOptions);
PersistedSettings.ApplySecrets(massiveOptions);
builder.Services.AddSingleton(_ => Options.Create(massiveOptions));
builder.Services.AddHttpClient<MassiveApiClient>(client =>
{
    client.Timeout = TimeSpan.FromSeconds(
        massiveOptions.Timeout <= 0
            ? 30
            : Math.Max(5, massiveOptions.Timeout));
});
builder.Services.AddHttpClient("symbol-logo-proxy", client =>
{
    client.Timeout = TimeSpan.FromSeconds(12);
    client.DefaultRequestHeaders.UserAgent.ParseAdd("WELVORO-LogoProxy/1.0");
});
builder.Services.AddSingleton<SymbolLogoProxyService>();
builder.Services.AddHttpClient<OpenFigiIdService>();
builder.Services.AddSingleton<SecurityMasterService>();

var screenerOptions = new ScreenerOptions();
builder.Configuration.GetSection("Screener").Bind(screenerOptions);
var screenerStore = new ScreenerStore(screenerOptions);
builder.Services.AddSingleton(_ => Options.Create(screenerOptions));
builder.Services.AddSingleton(screenerStore);

var alpacaOptions = new AlpacaOptions();
builder.Configuration.GetSection("Alpaca").Bind(alpacaOptions);
PersistedSettings.ApplySecrets(alpacaOptions);
builder.Services.AddSingleton(_ => Options.Create(alpacaOptions));

var binanceOptions = new BinanceOptions();
builder.Configuration.GetSection("Binance").Bind(binanceOptions);
PersistedSettings.ApplySecrets(binanceOptions);
builder.Services.AddSingleton(_ => Options.Create(binanceOptions));

var cTraderOptions = new CTraderOptions();
builder.Configuration.GetSection("CTrader").Bind(cTraderOptions);
builder.Configuration.GetSection("Account").Bind(cTraderOptions);
PersistedSettings.ApplySecrets(cTraderOptions);
PersistedSettings.ApplySecretsFromEnvironment(cTraderOptions);
builder.Services.AddSingleton(_ => Options.Create(cTraderOptions));
builder.Services.AddSingleton<CTraderOpenApiClient>();

var ibkrOptions = new InteractiveBrokersOptions();
builder.Configuration.GetSection("InteractiveBrokers").Bind(ibkrOptions);
PersistedSettings.ApplySecrets(ibkrOptions);
builder.Services.AddSingleton(_ => Options.Create(ibkrOptions));
builder.Services.AddHttpClient<IbkrClientPortalClient>();
builder.Services.AddSingleton<IbkrConnectionService>();
builder.Services.AddSingleton<IbkrReplyMessageService>();
builder.Services.AddSingleton<InteractiveBrokersGatewayAuthService>();

builder.Services.AddSingleton<LiveSettingsStore>();
builder.Services.AddSingleton<LiveExecutionOptionsSettingsStore>();
builder.Services.AddSingleton<LiveSessionService>();
builder.Services.AddSingleton<LiveBrokerAccountCatalogService>();
builder.Services.AddSingleton<LiveExecutionOptionsResolver>();
builder.Services.AddSingleton<IWelvoroPlatformContext, DesktopWelvoroPlatformContext>();
builder.Services.AddSingleton<ILiveExecutionService, LiveExecutionService>();
builder.Services.AddSingleton<LiveTradingService>();

// ── SDK Services ───────────────────────────────────────────────────────────
// Plugin registry for issuing plugin tokens
builder.Services.AddSingleton(_ => new PluginRegistry(DataRegistry.TradingSystemsRoot));
builder.Services.AddSingleton(_ => new PluginActivationStore(DataRegistry.TradingSystemsRoot));

// ── MCP Server Configuration ───────────────────────────────────────────────
// Model Context Protocol server support for AI/LLM integration
builder.Services.AddMcpServer()
    .WithHttpTransport()        // HTTP-based transport (used for remote clients like Electron)
    .WithStdioServerTransport() // Standard I/O (used when running as a subprocess)
    .WithToolsFromAssembly();   // Auto-register all [McpServerTool] methods in this assembly

// ── API Documentation ──────────────────────────────────────────────────────
// OpenAPI generates the spec; Scalar provides an interactive UI to explore it.
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddOpenApi();

if (useMcpStdio)
{
    // Stdio transport conventionally writes JSON-RPC messages to stdout, so all
    // Serilog output must stay on stderr. The desktop UI no longer needs the API;
    // MCP clients own the host process and manage its lifecycle.
    builder.Logging.ClearProviders();
    Log.Logger = new LoggerConfiguration()
        .MinimumLevel.Warning()
        .WriteTo.Console(standardErrorFromLevel: Serilog.Events.LogEventLevel.Verbose)
        .CreateLogger();
    builder.Logging.AddSerilog(Log.Logger, dispose: true);
    Console.WriteLine("[INFO] Starting WELVORO.Api in MCP stdio mode");
}
else
{
    // ── Kestrel Server Configuration ──────────────────────────────────────────
    // Listen on the loopback interface only: the frontend connects via localhost
    // (127.0.0.1), and no route enforces authentication, so other hosts must not reach it.
    builder.WebHost.ConfigureKestrel(options =>
    {
        options.ListenLocalhost(5197);                                     // HTTP: localhost:5197
        options.ListenLocalhost(5002, listenOptions => listenOptions.UseHttps()); // HTTPS: localhost:5002
    });
}

var app = builder.Build();

if (useMcpStdio)
{
    app.MapMcp();
    PopulateHistoricalReplayCache(app);
    await app.RunAsync();
    return;
}

// ── Middleware Pipeline ────────────────────────────────────────────────────
// Middleware is executed in order — each layer wraps the next.

// Response compression: gzip any response > ~1 KB before it leaves Kestrel.
// A typical SimulationResult (21 KB uncompressed) shrinks to ~5 KB.
// The Electron main process forwards Accept-Encoding and decompresses transparently.
app.UseResponseCompression();

// ── Desktop Auth JWT validation ────────────────────────────────────────────
// Validates Bearer tokens minted by the cloud auth server.
// Sets HttpContext.User with "sub" and "email" claims for the rest of the request pipeline.
// Must run before routing so OpenAPI docs and all /api/* routes can reject unauthenticated calls.
app.Use(async (ctx, next) =>
{
    var authHeader = ctx.Request.Headers.Authorization.ToString();
    if (!string.IsNullOrEmpty(authHeader))
    {
        var token = authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authHeader["Bearer ".Length..]
            : authHeader;

        var validated = await DesktopAuthJwtHelper.ValidateAsync(
            token, ctx.RequestServices.GetRequiredService<DesktopAuthOptions>(), default);

        if (validated is not null)
        {
            var tier = await ctx.RequestServices
                .GetRequiredService<WELVORO.Api.Services.SupabaseAuthService>()
                .GetTierForUserAsync(ctx.RequestServices
                    .GetRequiredService<IHttpClientFactory>().CreateClient(),
                    ctx.RequestServices.GetRequiredService<IOptions<SupabaseAuthOptions>>().Value,
                    validated.UserId);
            var claims = new[]
            {
                new System.Security.Claims.Claim("sub", validated.UserId),
                new System.Security.Claims.Claim("email", validated.Email),
                new System.Security.Claims.Claim("subscription_tier",
                    WELVORO.Api.Services.SupabaseAuthService
                        .SubscriptionTierToString(tier).ToLowerInvariant()),
                new System.Security.Claims.Claim("desktop_id", string.IsNullOrWhiteSpace(validated.DesktopId) ? string.Empty : validated.DesktopId),
            };
            ctx.User = new System.Security.Claims.ClaimsPrincipal(
                new System.Security.Claims.ClaimsIdentity(claims, "NodeDesktopAuth"));
        }
    }

    await next();
});

// Enables Scalar/OpenAPI only for explicitly configured admin/docs users.
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/openapi")
        || ctx.Request.Path.StartsWithSegments("/scalar")
        || ctx.Request.Path.StartsWithSegments("/api-docs"))
    {
        var authHeader = ctx.Request.Headers.Authorization.ToString();
        var token = authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authHeader["Bearer ".Length..]
            : authHeader;
        var validated = await DesktopAuthJwtHelper.ValidateAsync(
            token, ctx.RequestServices.GetRequiredService<DesktopAuthOptions>(), default);
        var tier = string.IsNullOrWhiteSpace(validated?.UserId)
            ? SubscriptionTier.Free
            : await ctx.RequestServices
                .GetRequiredService<WELVORO.Api.Services.SupabaseAuthService>()
                .GetTierForUserAsync(ctx.RequestServices
                    .GetRequiredService<IHttpClientFactory>().CreateClient(),
                    ctx.RequestServices.GetRequiredService<IOptions<SupabaseAuthOptions>>().Value,
                    validated.UserId);
        var actor = validated is null
            ? CloudOptimizationActor.Anonymous
            : new CloudOptimizationActor(validated.UserId, validated.Email, tier);
        var actors = ctx.RequestServices.GetRequiredService<CloudOptimizationActorResolver>();
        if (!actors.CanAccessApiDocs(actor))
        {
            ctx.Response.StatusCode = string.IsNullOrWhiteSpace(validated?.UserId) ? StatusCodes.Status401Unauthorized : StatusCodes.Status403Forbidden;
            return;
        }
    }

    await next();
});

// Map all HTTP routes to their handler methods (defined below).
app.UseRouting();

// Allow the frontend to make cross-origin requests to this API.
app.UseCors("WELVORO");

app.MapMcp();
app.MapOpenApi();
app.MapScalarApiReference();

// ── Block internal static assets ─────────────────────────────────────────
// The backend's wwwroot (outside Dispatch/) contains internal admin/debug
// pages that must never be cached or served by the browser.
// Also blocks any non-asset file directly at wwwroot root (e.g. admin.html).
// Allowed exceptions: CSS/JS/image/font assets in the 3 Dispatch asset folders.
// A request that routing matched to an endpoint is no static file and passes; the
// catch-all route below repeats this check for the paths it takes.
app.Use(async (ctx, next) =>
{
    static bool IsBlockedStaticRequest(PathString path)
    {
        var normalizedPath = path.HasValue ? path.Value : "/";

        if (normalizedPath.StartsWith("/scalar", StringComparison.OrdinalIgnoreCase)
            || normalizedPath.Equals("/dispatch", StringComparison.OrdinalIgnoreCase)
            || normalizedPath.StartsWith("/dispatch/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        normalizedPath = normalizedPath.TrimStart('/');
        var parentSegments = (Path.GetDirectoryName(normalizedPath) ?? "")
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        var topSegment = parentSegments.FirstOrDefault() ?? "";
        var ext        = Path.GetExtension(normalizedPath);
        var isAsset    = ext is ".css" or ".js" or ".map" or ".png" or ".jpg"
                              or ".jpeg" or ".svg" or ".woff" or ".woff2" or ".ttf" or ".ico";

        var inAssetFolder = topSegment is "assets" or "brand" or "poses";

        return string.IsNullOrEmpty(topSegment) || (!inAssetFolder || !isAsset);
    }

    if (ctx.Request.Method is "GET" or "HEAD" && ctx.GetEndpoint() is null && IsBlockedStaticRequest(ctx.Request.Path))
    {
        ctx.Response.StatusCode = 404;
        return;
    }
    await next();
});

// ── Static files: Dispatch website ────────────────────────────────────────
// Dispatch/ in wwwroot is served at http://127.0.0.1:5002/
// No directory browsing (listing), no static file listing at root.
var provider = new FileExtensionContentTypeProvider();
provider.Mappings[".heic"] = "image/heic";
provider.Mappings[".heif"] = "image/heif";
provider.Mappings[".webp"] = "image/webp";
provider.Mappings[".ico"] = "image/x-icon";

// ── Dispatch routes: only /dispatch/, /dispatch/home, /dispatch/prices etc. ──
// Only serve allowed subpaths under dispatch directory
var dispatchAllowedPaths = new HashSet<string> { "", "home", "prices" };
app.MapGet("/dispatch/{**path}", (HttpContext ctx) =>
{
    var segments = ((string) (ctx.Request.RouteValues["path"] ?? "")).Split('/', 
        StringSplitOptions.RemoveEmptyEntries);
    
    if (segments.Length == 0 || (segments.Length > 0 && dispatchAllowedPaths.Contains(segments[0])))
    {
        return Results.File(
            Path.Combine(AppContext.BaseDirectory, "wwwroot", "dispatch", "index.html"),
            contentType: "text/html; charset=UTF-8");
    }
    
    ctx.Response.StatusCode = 404;
    return Results.Empty;
}).AllowAnonymous();

// ── Root: block all requests for internal assets; file paths (admin.html, assets) are not
// taken here, so the check above and the static files below answer them ──
app.MapGet("/{**path:nonfile}", (HttpContext ctx) =>
{
    static bool IsBlockedStaticRequest(PathString path)
    {
        var normalizedPath = path.HasValue ? path.Value : "/";

        if (normalizedPath.StartsWith("/scalar", StringComparison.OrdinalIgnoreCase)
            || normalizedPath.Equals("/dispatch", StringComparison.OrdinalIgnoreCase)
            || normalizedPath.StartsWith("/dispatch/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        normalizedPath = normalizedPath.TrimStart('/');
        var parentSegments = (Path.GetDirectoryName(normalizedPath) ?? "")
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        var topSegment = parentSegments.FirstOrDefault() ?? "";
        var ext        = Path.GetExtension(normalizedPath);
        var isAsset    = ext is ".css" or ".js" or ".map" or ".png" or ".jpg"
                              or ".jpeg" or ".svg" or ".woff" or ".woff2" or ".ttf" or ".ico";

        var inAssetFolder = topSegment is "assets" or "brand" or "poses";

        return string.IsNullOrEmpty(topSegment) || (!inAssetFolder || !isAsset);
    }

    if (IsBlockedStaticRequest(ctx.Request.Path))
    {
        ctx.Response.StatusCode = 404;
        return Results.Empty;
    }
    return Results.File(
        Path.Combine(AppContext.BaseDirectory, "wwwroot", "dispatch", "index.html"),
        contentType: "text/html; charset=UTF-8");
}).AllowAnonymous();

app.UseStaticFiles(new StaticFileOptions
{
    ContentTypeProvider = provider,
    OnPrepareResponse = ctx =>
    {
        var p = ctx.Context.Request.Path.Value ?? "/";
        if (p == "/" || p.EndsWith("/index.html", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
            ctx.Context.Response.Headers.Pragma  = "no-cache";
            ctx.Context.Response.Headers.Expires = "0";
        }
    },
});

PopulateHistoricalReplayCache(app);

var liveSessionService = app.Services.GetRequiredService<LiveSessionService>();
await liveSessionService.AutoRestoreDefaultAccountAsync();

// ══════════════════════════════════════════════════════════════════════════
// ── API Endpoint Definitions ───────────────────────────────────────────────
// ══════════════════════════════════════════════════════════════════════════

// ── Walk-forward ───────────────────────────────────────────────────────────
// Status of a running job, falling back to the persisted result of a finished one.
app.MapGet("/api/walk-forward/{jobId}/status", async (WalkForwardService service, string jobId) =>
{
    var job = service.GetJob(jobId);
    if (job != null)
    {
        return Results.Ok(service.CreateStatusResponse(job));
    }

    var stored = await service.GetResultAsync(jobId);
    if (stored == null)
    {
        return Results.NotFound(new ErrorResponse
        {
            Error = Localization.Messages.eeU() + jobId + Localization.Messages.DuM()
        });
    }

    return Results.Ok(WalkForwardService.CreateStatusResponse(stored));
});

// Result of a finished job (completed, failed or cancelled), or the persisted result.
app.MapGet("/api/walk-forward/{jobId}/result", async (WalkForwardService service, string jobId) =>
{
    var job = service.GetJob(jobId);
    if (job != null)
    {
        if (job.Status != WalkForwardJobStatus.Completed
            && job.Status != WalkForwardJobStatus.Failed
            && job.Status != WalkForwardJobStatus.Cancelled)
        {
            return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.eeu() });
        }

        return Results.Ok(service.CreateResultResponse(job));
    }

    var result = await service.GetResultAsync(jobId);
    if (result == null)
    {
        return Results.NotFound(new ErrorResponse
        {
            Error = Localization.Messages.eeU() + jobId + Localization.Messages.DuM()
        });
    }

    return Results.Ok(result);
});

// ── Live broker accounts ──────────────────────────────────────────────────
app.MapGet("/api/live/broker-accounts/ctrader", async (LiveBrokerAccountCatalogService service, CancellationToken cancellationToken) =>
    Results.Ok(await service.GetCTraderAccountsAsync(cancellationToken)));

app.MapPut("/api/live/broker-accounts/ctrader/{accountId:long}/{value}", async (string value, LiveBrokerAccountCatalogService service, long accountId, CancellationToken cancellationToken, bool? enabled) =>
{
    if (!bool.TryParse(value, out var parsedValue))
    {
        return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.eew() });
    }

    var saveResult = await service.A(accountId, parsedValue, cancellationToken, enabled.GetValueOrDefault());
    return Backtesting.SaveSettingResultMapper.A(saveResult);
});

// ── Interactive Brokers gateway session ───────────────────────────────────
app.MapPost("/api/live/interactive-brokers/auth/status", async (InteractiveBrokersGatewayAuthService service, InteractiveBrokersAuthRequest request, CancellationToken cancellationToken) =>
{
    try
    {
        return Results.Ok(await service.GetStatusAsync(request, cancellationToken));
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new ErrorResponse { Error = ex.Message });
    }
});

app.MapPost("/api/live/interactive-brokers/auth/clear", async (InteractiveBrokersGatewayAuthService service, InteractiveBrokersAuthRequest request, CancellationToken cancellationToken) =>
{
    try
    {
        var cleared = await service.ClearPersistedSessionAsync(request, cancellationToken);
        return Results.Ok(new ClearedResponse { Cleared = cleared });
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new ErrorResponse { Error = ex.Message });
    }
});

app.Run();

// ── Helper: resolve Serilog levels + filters from loaded Logging config ──
static (LogEventLevel MinimumLevel, MarketScanLoggingOptions Filters) ResolveSerilogLevels(IConfiguration configuration)
{
    var minimumLevel = ParseLevel(configuration.GetValue<string>("Logging:MinimumLevel"), LogEventLevel.Information);

    var filters = new MarketScanLoggingOptions();
    configuration.GetSection(MarketScanLoggingOptions.SectionPath).Bind(filters);

    return (minimumLevel, filters);
}

static LogEventLevel ParseLevel(string? raw, LogEventLevel fallback)
    => string.IsNullOrWhiteSpace(raw) || !Enum.TryParse<LogEventLevel>(raw, ignoreCase: true, out var parsed)
        ? fallback
        : parsed;

static void PopulateHistoricalReplayCache(WebApplication app)
{
    var replayService = app.Services.GetRequiredService<HistoricalReplayService>();
    replayService.PopulateHistoricalCache(
        DataRegistry.GetDataPath(Timeframe.H1),
        DataRegistry.GetDataPath(Timeframe.M15),
        DataRegistry.GetExcludedDates());
}
