using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Protocol;
using WELVORO.Api.Endpoints;
using WELVORO.Api.Mcp;
using WELVORO.Api.Services;
using WELVORO.Api.Services.RestApiCatalogue;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using WELVORO.Execution;
using WELVORO.Licensing.Client;
using Validation;

/// <summary>
/// The API server's start: the settings (appsettings.json, then the command line, bound to
/// <see cref="WelvoroConfiguration"/>), the services, the endpoint groups and handlers, and the MCP
/// server at <c>Mcp:HttpPath</c>, on the loopback listener <c>Api:BindAddress</c>:<c>Api:HttpPort</c>.
/// </summary>
public partial class Program
{
    public static Task Main(string[] args) => CreateApp(args).RunAsync();

    internal static WebApplication CreateApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var configuration = builder.Configuration.Get<WelvoroConfiguration>() ?? new WelvoroConfiguration();
        var api = configuration.Api ?? new ApiConfiguration();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Parse(api.BindAddress), api.HttpPort));
        var companionFolder = Path.GetDirectoryName(LocalApiConnectionFile.DefaultCustomerPath())!;

        var services = builder.Services;
        services.Configure<WelvoroConfiguration>(builder.Configuration);
        services.AddSingleton(sp => sp.GetRequiredService<IOptions<WelvoroConfiguration>>().Value);
        services.AddHttpContextAccessor();
        services.AddEndpointsApiExplorer();

        // Services of the endpoint groups and handlers
        services.AddSingleton<WebSocketHandler>();
        services.AddSingleton<NativeLicenseService>();
        AddPluginServices(services, configuration);
        AddBacktestServices(services);
        AddWorkerServices(services);
        AddScreenerServices(services, configuration);
        AddInstrumentServices(services, configuration);
        AddLiveServices(services);
        AddLiveAccountServices(services);
        AddUiControlServices(services);
        AddManualForwardServices(services);
        AddDataOpsServices(services);
        AddDataCapacityServices(services);
        AddRiskServices(services);
        AddFactorRiskServices(services);
        AddMarketCommentaryServices(services);
        AddMassiveArchiveServices(services);
        AddMarketDepthRecordingServices(services);
        AddAlertServices(services);
        AddOptimizationServices(services, configuration);
        AddNotificationServices(services);
        AddDownloadServices(services);

        // MCP server
        services.AddHttpClient(RestMcpToolAdapter.HttpClientName).ConfigurePrimaryHttpMessageHandler(RestMcpToolAdapter.CreateHttpHandler);
        services.AddSingleton<RestApiCatalogueService>();
        services.AddSingleton<RestMcpToolAdapter>();
        services.AddSingleton<McpServerSettingsStore>();
        services.AddSingleton<McpConnectionTracker>();
        services.AddSingleton<McpToolCatalog>();
        services.AddSingleton<McpClientSnippetBuilder>();
        services.AddSingleton<McpServerControlService>();
        // The MCP tools hand their calls to the in-process facade.
        services.AddSingleton<IWelvoroMcpFacade, InProcessWelvoroMcpFacade>();
        services.AddSingleton(sp => new McpCompanionAccessService(companionFolder, api.HttpPort, api.BindAddress,
            sp.GetRequiredService<ILogger<McpCompanionAccessService>>()));
        services.AddMcpServer(options => options.ServerInfo = new Implementation
            {
                Name = configuration.Mcp?.ServerName ?? new McpConfiguration().ServerName,
                Version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1.0.0"
            })
            .WithHttpTransport()
            .WithTools<WelvoroLiveTradingMcpTools>()
            .WithListToolsHandler((request, _) =>
                ValueTask.FromResult(new ListToolsResult { Tools = request.Services!.GetRequiredService<RestMcpToolAdapter>().GetTools().ToList() }))
            .WithCallToolHandler((request, cancellationToken) =>
                request.Services!.GetRequiredService<RestMcpToolAdapter>().CallToolAsync(request.Params!, cancellationToken));

        var app = builder.Build();

        app.MapGet("/api/mcp/status", (McpServerControlService control, HttpRequest request) =>
            Results.Ok(control.GetStatus($"{request.Scheme}://{request.Host}")));
        app.MapMcp(app.Services.GetRequiredService<McpClientSnippetBuilder>().HttpPath);

        // Licence routes are mapped unconditionally so an unlicensed install can reach them.
        app.MapGet("/api/native/license/status", async (NativeLicenseService licenseService, CancellationToken cancellationToken) =>
            Results.Ok(await licenseService.GetStatusAsync(cancellationToken)));
        app.MapPost("/api/native/license/activate", async (NativeLicenseService licenseService, ActivateLicenseRequest request, CancellationToken cancellationToken) =>
            Results.Ok(await licenseService.ActivateAsync(request, cancellationToken)));
        app.MapPost("/api/native/license/refresh", async (NativeLicenseService licenseService, CancellationToken cancellationToken) =>
            Results.Ok(await licenseService.RefreshAsync(cancellationToken)));
        app.MapPost("/api/native/license/deactivate", async (NativeLicenseService licenseService, DeactivateLicenseRequest request, CancellationToken cancellationToken) =>
            Results.Ok(await licenseService.DeactivateAsync(request, cancellationToken)));

        // Endpoint groups and handlers
        app.MapAlgorithmOutputEndpoints();
        app.MapWalkForwardEndpoints();
        MapAlgorithmHandlers(app);
        MapPluginHandlers(app);
        MapBacktestHandlers(app);
        MapScreenerHandlers(app);
        MapLiveHandlers(app);
        MapLiveAccountHandlers(app);
        MapSystemHandlers(app);
        MapUiControlHandlers(app);
        MapManualForwardHandlers(app);
        MapDataOpsHandlers(app);
        MapBinanceHandlers(app);
        MapAlpacaDataHandlers(app);
        MapDataCapacityHandlers(app);
        MapRiskHandlers(app);
        MapFactorRiskHandlers(app);
        MapMarketCommentaryHandlers(app);
        MapMassiveArchiveHandlers(app);
        MapMarketDepthRecordingHandlers(app);
        MapAlertHandlers(app);
        MapNotificationHandlers(app);
        MapWorkerHandlers(app);
        MapOptimizationHandlers(app);

        // Companion access, once granted, is published at every start and withdrawn at shutdown.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            if (StartupCoordinator.IsCompanionAccessGranted(companionFolder))
                app.Services.GetRequiredService<McpCompanionAccessService>().SetEnabled(true);
        });
        app.Lifetime.ApplicationStopping.Register(() => StartupCoordinator.RevokeCompanionAccess(companionFolder));
        return app;
    }

    // Services whose classes compile only with other parts; each is written in Program.Services.*.cs.
    static partial void AddPluginServices(IServiceCollection services, WelvoroConfiguration configuration);

    static partial void AddBacktestServices(IServiceCollection services);

    static partial void AddWorkerServices(IServiceCollection services);

    static partial void AddScreenerServices(IServiceCollection services, WelvoroConfiguration configuration);
    static partial void AddInstrumentServices(IServiceCollection services, WelvoroConfiguration configuration);
    static partial void AddLiveServices(IServiceCollection services);
    static partial void AddLiveAccountServices(IServiceCollection services);
    static partial void AddUiControlServices(IServiceCollection services);

    static partial void AddManualForwardServices(IServiceCollection services);

    static partial void AddDataOpsServices(IServiceCollection services);

    static partial void AddDataCapacityServices(IServiceCollection services);

    static partial void AddRiskServices(IServiceCollection services);

    static partial void AddFactorRiskServices(IServiceCollection services);

    static partial void AddMarketCommentaryServices(IServiceCollection services);

    static partial void AddMassiveArchiveServices(IServiceCollection services);
    static partial void AddMarketDepthRecordingServices(IServiceCollection services);

    static partial void AddAlertServices(IServiceCollection services);

    static partial void AddOptimizationServices(IServiceCollection services, WelvoroConfiguration configuration);
    static partial void AddNotificationServices(IServiceCollection services);
    static partial void AddDownloadServices(IServiceCollection services);

    // The handlers of partial class Program, mapped in Program.Routes.*.cs; a group with no routes
    // file in the build maps nothing.
    static partial void MapAlgorithmHandlers(WebApplication app);

    static partial void MapPluginHandlers(WebApplication app);

    static partial void MapBacktestHandlers(WebApplication app);

    static partial void MapScreenerHandlers(WebApplication app);
    static partial void MapLiveHandlers(WebApplication app);
    static partial void MapLiveAccountHandlers(WebApplication app);
    static partial void MapSystemHandlers(WebApplication app);

    static partial void MapUiControlHandlers(WebApplication app);

    static partial void MapManualForwardHandlers(WebApplication app);

    static partial void MapDataOpsHandlers(WebApplication app);

    static partial void MapBinanceHandlers(WebApplication app);

    static partial void MapAlpacaDataHandlers(WebApplication app);

    static partial void MapDataCapacityHandlers(WebApplication app);

    static partial void MapRiskHandlers(WebApplication app);

    static partial void MapFactorRiskHandlers(WebApplication app);

    static partial void MapMarketCommentaryHandlers(WebApplication app);

    static partial void MapMassiveArchiveHandlers(WebApplication app);
    static partial void MapMarketDepthRecordingHandlers(WebApplication app);

    static partial void MapAlertHandlers(WebApplication app);

    static partial void MapNotificationHandlers(WebApplication app);
    static partial void MapWorkerHandlers(WebApplication app);
    static partial void MapOptimizationHandlers(WebApplication app);
}
