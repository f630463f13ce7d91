/*
 * Starts the web host for the worker cabinet. It binds option sections and registers services,
 * builds the host, maps four professional-tier worker endpoints, installs CORS and a chain of
 * security middleware, and then runs. Registration must finish before Build, and the routes,
 * middleware and startup tasks all act on the built host, so the steps run in this order. Browser
 * access is limited to loopback origins, optionally pinned to one port. An exception thrown inside
 * the try, including one from app.Run, is logged as fatal and rethrown, and the log is flushed on
 * every exit.
 */
using Serilog;
using WELVORO.Simulation;
using WELVORO.Data;
using WELVORO.Data.MassiveIngestion;
using WELVORO.Core.Algorithms.MACD;
using WELVORO.Core.Algorithms.Terrain;
using WELVORO.Optimization;
using WELVORO.Optimization.Models;
using WELVORO.Strategy;
using WELVORO.Massive;
using WELVORO.Binance;
using WELVORO.Alpaca;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.CTrader;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using System.Collections.Immutable;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

// Created outside the try, so a failure here or in the registrations before the try reaches
// neither the fatal log nor the flush.
var __welvoro_builder = WebApplication.CreateBuilder(args);

UiConfigBootstrapper.TryBootstrap();

// Configure binds each section when the options are first resolved, so a missing section gives
// default-valued options rather than a startup error.
__welvoro_builder.Services.Configure<WorkerEnvelopeOptions>(__welvoro_builder.Configuration.GetSection("WorkerEnvelope"));
__welvoro_builder.Services.Configure<WorkerOrchestrationOptions>(__welvoro_builder.Configuration.GetSection("WorkerOrchestration"));
__welvoro_builder.Services.Configure<RemoteWorkerClientOptions>(__welvoro_builder.Configuration.GetSection("RemoteWorker"));
__welvoro_builder.Services.Configure<WELVORO.Api.Security.CustomerApiAuthOptions>(__welvoro_builder.Configuration.GetSection("CustomerApi"));
// Singletons give one shared instance for the whole app lifetime, which concurrent requests all
// reach.
__welvoro_builder.Services.AddSingleton<WorkerEnvelopeCalculator>();
__welvoro_builder.Services.AddSingleton<WorkerOrchestrationPlanner>();
__welvoro_builder.Services.AddSingleton<AssistantExplanationBuilder>();
__welvoro_builder.Services.AddSingleton<HistoricalBacktestService>();
__welvoro_builder.Services.AddSingleton<WorkerManagementService>();
__welvoro_builder.Services.AddSingleton<RemoteWorkerClientFactory>();
__welvoro_builder.Services.AddSingleton<ICustomerApiKeyProvider, RuntimeGeneratedCustomerApiKeyProvider>();

WebApplication? __welvoro_host = null;

try
{
var builder = __welvoro_builder;

builder.Services.AddCors(options =>
{
    options.AddPolicy("BrowserWorkerCabinet", policy => policy
        .SetIsOriginAllowed(origin =>
        {
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) ||
                !(uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ||
                !(string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                  IPAddress.TryParse(uri.Host, out var browserIp) && IPAddress.IsLoopback(browserIp)))
            {
                return false;
            }

            var configuredPort = builder.Configuration.GetValue<int?>("WorkerCabinet:Port") ??
                                 builder.Configuration.GetValue<int?>("RemoteWorker:Port");
            return configuredPort.GetValueOrDefault() <= 0 || uri.Port == configuredPort.GetValueOrDefault();
        })
        .AllowAnyHeader()
        .AllowAnyMethod()
        .WithExposedHeaders("X-WELVORO-Observed-UnixMilliseconds"));
});

builder.Services.AddHttpClient();
builder.Services.AddMemoryCache();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<RemoteWorkerLogService>();
builder.Services.AddSingleton<ITickCacheService, TickCacheService>();
builder.Services.AddSingleton<IBrowserScreenerAutomationService, BrowserScreenerAutomationService>();
builder.Services.AddSingleton<WELVORO.Api.Services.ICTraderPayloadTransport, WELVORO.Api.Services.CTraderPayloadTransport>();
builder.Services.AddSingleton<ICTraderAccountSyncService, CTraderAccountSyncService>();
builder.Services.AddSingleton<ICTraderSessionService, CTraderSessionService>();
builder.Services.AddSingleton<IInteractiveBrokersSessionService, InteractiveBrokersSessionService>();
builder.Services.AddSingleton<IMetaTraderSessionService, MetaTraderSessionService>();
builder.Services.AddSingleton<WELVORO.Massive.IMassiveOrderDispatcher, WELVORO.Api.Services.HostMassiveOrderDispatcher>();
builder.Services.AddSingleton<WELVORO.Massive.IOrderTransmissionGate, WELVORO.Api.Services.HostOrderTransmissionGate>();
builder.Services.AddSingleton<IOrderExecutionService, HostOrderExecutionService>();
builder.Services.AddSingleton<IMarketTradingRuleService, MarketTradingRuleService>();
builder.Services.AddSingleton<ISupervisorOrderTransmissionService, SupervisorOrderTransmissionService>();

// Also registered above as IBrowserScreenerAutomationService. The container makes one instance per
// registration, so the two interfaces do not share that instance's state.
builder.Services.AddSingleton<IScreenerClient, BrowserScreenerAutomationService>();

builder.Services.AddSingleton<WELVORO.Api.Services.ICTraderAccountService, WELVORO.Api.Services.CTraderAccountService>();

builder.Services.AddSingleton<ITradingOperationsService, TradingOperationsService>();
// The factory runs once, on first resolution. A ClientId above zero is used as is, and a missing,
// zero or negative value falls back to 9001, so 17 stays 17 and -3 becomes 9001.
builder.Services.AddSingleton<IInteractiveBrokersNativeBridgeService>(_ =>
{
    var configuredClientId = builder.Configuration.GetValue<int?>("InteractiveBrokers:ClientId");
    var clientId = configuredClientId.GetValueOrDefault() > 0
        ? configuredClientId.GetValueOrDefault()
        : 9001;
    return new InteractiveBrokersNativeBridgeService(clientId);
});
builder.Services.AddSingleton<IInteractiveBrokersMarketService, InteractiveBrokersMarketService>();
builder.Services.AddSingleton<IInteractiveBrokersTradingService, InteractiveBrokersTradingService>();
builder.Services.AddSingleton<IInteractiveBrokersPositionCloseService, InteractiveBrokersPositionCloseService>();
builder.Services.AddSingleton<IInteractiveBrokersAccountService, InteractiveBrokersAccountService>();
// Build fixes the service collection, so no registration can be added after this line.
__welvoro_host = builder.Build();
// Runs on the built host before any route or middleware is added, so an exception from it ends
// startup through the catch below.
__welvoro_host.ValidateWorkerOrchestration(builder.Configuration);

var app = __welvoro_host;

app.RegisterBrowserAutomationStopHandler();

// Each worker route checks the professional gate first and returns the tier-required result when
// it fails, without touching the worker service. Start puts the service result in the body in both
// cases, with 200 on success and 400 otherwise.
app.MapGet("/api/panels/workers/start/professional/{workerId}", async Task<Microsoft.AspNetCore.Http.IResult>(IProfessionalTierGate professionalGate, WorkerManagementService service, string workerId, CancellationToken cancellationToken) =>
{
    if (!await professionalGate.IsProfessionalAllowedAsync(cancellationToken))
        return WELVORO.Api.Security.CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.hY());

    var result = await service.StartWorkerAsync(workerId);
    return result.IsSuccess ? Results.Ok(result) : Results.BadRequest(result);
});
app.MapGet("/api/panels/workers/stop/professional/{workerId}", async Task<Microsoft.AspNetCore.Http.IResult>(IProfessionalTierGate professionalGate, WorkerManagementService service, string workerId, CancellationToken cancellationToken) =>
{
    if (!await professionalGate.IsProfessionalAllowedAsync(cancellationToken))
        return WELVORO.Api.Security.CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.hY());

    var result = await service.StopWorkerAsync(workerId);
    return result.IsSuccess ? Results.Ok(result) : Results.BadRequest(result);
});
// Unlike start and stop, status always answers 200 once the gate passes, whatever the service
// reports.
app.MapGet("/api/panels/workers/status/professional/{workerId}", async Task<Microsoft.AspNetCore.Http.IResult>(IProfessionalTierGate professionalGate, WorkerManagementService service, string workerId, CancellationToken cancellationToken) =>
{
    if (!await professionalGate.IsProfessionalAllowedAsync(cancellationToken))
        return WELVORO.Api.Security.CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.hY());

    return Results.Ok(await service.GetWorkerStatusAsync(workerId));
});
app.MapGet("/api/panels/workers/telemetry/professional/{workerId}", async Task<Microsoft.AspNetCore.Http.IResult>(IProfessionalTierGate professionalGate, RemoteWorkerClientFactory factory, string workerId, CancellationToken cancellationToken) =>
{
    if (!await professionalGate.IsProfessionalAllowedAsync(cancellationToken))
        return WELVORO.Api.Security.CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.hY());

    // The client is disposed when the handler returns. A null from the factory is answered with
    // 404.
    using var client = factory.CreateClient(workerId, true);
    if (client is null)
    {
        return Results.NotFound(new ErrorResponse
        {
            Error = Localization.Messages.Yf() + workerId + Localization.Messages.edL()
        });
    }

    // A null telemetry reply is also a 404. The two messages share the prefix and the id and
    // differ only in their closing part.
    var response = await client.GetWorkerTelemetryAsync(cancellationToken);
    if (response is null)
    {
        return Results.NotFound(new ErrorResponse
        {
            Error = Localization.Messages.Yf() + workerId + Localization.Messages.edl()
        });
    }

    return Results.Ok(response);
});

// WebApplication runs these in the order listed, ahead of the mapped endpoints, even though they
// are added after the MapGet calls. CORS comes first, so a rejection from the security layers
// below still carries the CORS headers and a preflight is answered before them.
app.UseCors("BrowserWorkerCabinet");
// The security middleware runs after CORS in the listed order, so moving one changes which checks
// have already run when the next one sees the request.
app.UseMiddleware<WELVORO.Api.Security.CustomerApiKeyMiddleware>();
app.UseMiddleware<WELVORO.Api.Security.TierCacheResetAfterIdentityMiddleware>();
app.UseMiddleware<WELVORO.Api.Security.WorkerSessionLeaseMiddleware>();
app.UseMiddleware<WELVORO.Api.Security.CustomerCapMiddleware>();
app.UseMiddleware<WELVORO.Api.Security.TierCheckPatchGuardMiddleware>();

// Awaited before the host starts, so startup waits for the workspace summary. Blank symbol names
// become "dataset" and blank timeframes become "1m", while other values pass through unchanged.
var initialSummary = await WELVORO.Api.Services.HistoricalDatasetService.BuildWorkspaceSummaryAsync(
    sanitizeSymbol: name => string.IsNullOrWhiteSpace(name) ? "dataset" : name,
    sanitizeTimeframe: timeframe => string.IsNullOrWhiteSpace(timeframe) ? "1m" : timeframe);

// Both auto-connect attempts run after the pipeline is set up and before app.Run starts serving.
app.TryAutoConnectInteractiveBrokersOnStartup();

app.TryAutoConnectMetaTraderOnStartup();

// Blocks until the host shuts down, and only then do the catch and finally below run.
app.Run();
}
catch (Exception ex)
{
    // Rethrowing after the fatal entry lets the failure still end the process instead of being
    // swallowed.
    Log.Fatal(ex, "WELVORO.Api.Dotnet terminated unexpectedly during app configuration");
    throw;
}
finally
{
    // Runs on both normal and failed exit, so buffered Serilog events are written before the
    // process ends.
    Log.CloseAndFlush();
}
