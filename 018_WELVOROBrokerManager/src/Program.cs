/*
 * Starts the broker manager web host, which accepts relay and monitor WebSocket sessions and
 * serves status, metrics and per-venue REST endpoints. Startup moves to the binary's folder when
 * needed, resolves a config file and a lower-cased instance name, and builds a bootstrap
 * configuration that is used only to set up Serilog before the host exists. The host then layers
 * the same sources again, adds any desktop values resolved from them, and builds one security
 * boundary object. That boundary object drives Kestrel, CORS, the security middleware and the
 * origin checks. Shared singletons hold the relay, monitor and upstream-client services, and both
 * WebSocket routes check origin, then shared secret, then upgrade.
 */
using System.Security.Cryptography;
using System.Text;
using Serilog;
using WELVORO.BrokerManager.Models;
using WELVORO.BrokerManager.Security;
using WELVORO.BrokerManager.Serialization;
using WELVORO.BrokerManager.Services;
using WELVORO.CTrader.Api.Connect;
using WELVORO.Core.Configuration;
using WELVORO.Licensing.Client;
using WELVORO.Simulation;

namespace WELVORO.BrokerManager;

/// <summary>
/// The single public WELVORO network ingress.
/// </summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        // When started as the native manager binary, run from the binary's own folder.
        var processPath = Environment.ProcessPath;
        var isManagerExecutable = string.Equals(
            Path.GetFileNameWithoutExtension(processPath),
            "WELVORO.Manager",
            StringComparison.OrdinalIgnoreCase);
        // On Windows the folder is only switched when the path ends in .exe; on other systems the
        // file-name match alone is enough. This must run before any config lookup, because the
        // relative "appsettings.json" sources and default log paths resolve against the current
        // directory.
        if (processPath is not null &&
            isManagerExecutable &&
            (!OperatingSystem.IsWindows() || processPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
        {
            var processDirectory = Path.GetDirectoryName(processPath);
            if (!string.IsNullOrWhiteSpace(processDirectory))
                Directory.SetCurrentDirectory(processDirectory);
        }

        // Config lookup order: explicit --config, then appsettings.json next to the running binary.
        var configPath = ResolveConfigPath(args);
        // Lower-cased. --instance wins over WELVORO_INSTANCE, and "default" is used when both are
        // blank.
        var instanceName = ResolveInstanceName(args);
        // Yields null for the "default" instance or when no overlay file sits beside the config
        // file. For example, instance "eu" only gets an overlay if the matching file exists in
        // that folder.
        var ctraderConfigurationPath = FindCTraderConfigPath(configPath, instanceName);
        // Logging is configured from a throwaway bootstrap configuration so that the startup
        // messages below reach the configured sinks before the host, and its own configuration,
        // exist.
        ConfigureLogging(
            (BuildConfiguration(args, configPath, ctraderConfigurationPath).Get<WelvoroConfiguration>() ?? new WelvoroConfiguration()).Logging,
            "WELVORO.BrokerManager.log");
        var builder = WebApplication.CreateBuilder(args);

        Log.Information("Working directory: {WorkingDirectory}", Directory.GetCurrentDirectory());
        Log.Information("Process path: {ProcessPath}", Environment.ProcessPath);
        if (configPath is not null)
            Log.Information("Configuration file: {ConfigPath}", configPath);
        Log.Information("Instance: {InstanceName}", instanceName);
        if (ctraderConfigurationPath is not null)
            Log.Information("Instance {InstanceName} overlay: {OverlayPath}", instanceName, ctraderConfigurationPath);

        // Configuration priority inside the manager:
        //   1. appsettings.json
        //   2. the resolved configuration file
        //   3. the instance overlay file
        //   4. Environment variables
        //   5. Command-line args
        builder.Configuration.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
        // ResolveConfigPath never returns null, so this file is always added. It is required, so a
        // missing file fails startup here.
        if (configPath is not null)
            builder.Configuration.AddJsonFile(configPath, optional: false, reloadOnChange: true);
        if (ctraderConfigurationPath is not null)
            builder.Configuration.AddJsonFile(ctraderConfigurationPath, optional: true, reloadOnChange: true);
        builder.Configuration.AddEnvironmentVariables();
        if (args.Length > 0)
            builder.Configuration.AddCommandLine(args);

        // If the resolved desktop configuration is not null, its values are added as the last
        // source, so they override every file, environment variable and command-line value added
        // above.
        var ctraderConfiguration = CTraderConnectSetup.Resolve(
            builder.Configuration["CTrader:TokenPath"],
            builder.Configuration["CTrader:InstanceName"],
            builder.Configuration["CTrader:ConfigPath"]);
        if (ctraderConfiguration is not null)
            builder.Configuration.AddInMemoryCollection(CTraderConnectSetup.DesktopConfigurationValues(ctraderConfiguration));

        // Runs only after all sources, including the in-memory values, are in place, so it sees
        // the same merged configuration that is bound below.
        BrokerManagerSecurityBoundary.RejectAlternateListenerConfiguration(builder.Configuration, args);

        var configuredManager = builder.Configuration.Get<WelvoroConfiguration>() ?? new WelvoroConfiguration();
        // Null when unset. Only the exact value "mock" selects mock upstreams, and any other value
        // is logged as-is; a blank value is reported as "live".
        var upstreamMode = configuredManager.BrokerManager.UpstreamMode?.Trim().ToLowerInvariant();
        Log.Information("Log folder: {LogFolder}", ResolveLogFolder(configuredManager.Logging.LogFolder));
        builder.Host.UseSerilog();

        // Creates the one boundary instance shared by Kestrel, CORS, DI, the middleware and both
        // WebSocket handlers. It is disposed when the application stops.
        var securityBoundary = BrokerManagerSecurityBoundary.Create(configuredManager.BrokerManager);
        builder.WebHost.ConfigureKestrel(options => securityBoundary.ConfigureKestrel(options));

        // Operator shared secret for the WebSocket endpoints; not used when the boundary requires TLS.
        var sharedSecret = securityBoundary.RequiresTls ? null : configuredManager.BrokerManager.SharedSecret?.Trim();

        Log.Information("HTTP port: {HttpPort}", configuredManager.BrokerManager.HttpPort);
        Log.Information(
            "Security mode {Mode}, bind address {BindAddress}, TLS required {RequiresTls}, bearer required {RequiresBearer}",
            securityBoundary.Mode,
            securityBoundary.BindAddress,
            securityBoundary.RequiresTls,
            securityBoundary.RequiresBearer);

        builder.Services.AddCors(options => options.AddDefaultPolicy(policy => policy
            .SetIsOriginAllowed(securityBoundary.IsOriginAllowed)
            .WithMethods("GET", "POST", "PUT", "DELETE", "OPTIONS")
            .AllowAnyHeader()));
        // Inserted at index 0 so the source-generated context is asked first for every minimal-API
        // JSON type.
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.TypeInfoResolverChain.Insert(
            0,
            BrokerManagerJsonSerializerContext.Default));

        builder.Services.AddSingleton(configuredManager);
        // The venue state file lives in the data folder. The store is created lazily on first
        // resolve, which happens when the factory below is built.
        builder.Services.AddSingleton(sp => new SimulationVenueStateStore(
            Path.Combine(configuredManager.DataFolder, "simulation-venue-state.json"),
            sp.GetRequiredService<ILogger<SimulationVenueStateStore>>()));
        builder.Services.AddSingleton(securityBoundary);
        // The mock flag and all venue settings are captured from the configuration bound at
        // startup, so later file reloads do not change them.
        builder.Services.AddSingleton<IRelayUpstreamClientFactory>(sp => new RelayVenueAwareUpstreamClientFactory(
            string.Equals(upstreamMode, "mock", StringComparison.OrdinalIgnoreCase),
            sp.GetRequiredService<ILoggerFactory>(),
            sp.GetRequiredService<SimulationVenueStateStore>(),
            configuredManager.DataFolder,
            configuredManager.Rithmic,
            configuredManager.BrokerManager.SimulatedModeRealProviders,
            configuredManager.Cqg,
            configuredManager.InteractiveBrokers,
            configuredManager.CTrader));
        builder.Services.AddSingleton<BrokerRelayService>();
        builder.Services.AddSingleton<RelayMonitorService>();
        builder.Services.Configure<WelvoroConfiguration>(builder.Configuration);

        var app = builder.Build();
        var lifetimeToken = app.Lifetime.ApplicationStopped;
        // The boundary is disposed only after the host has fully stopped, so Kestrel no longer
        // uses it.
        lifetimeToken.Register(securityBoundary.Dispose);

        var licenseService = new NativeLicenseService(
            Microsoft.Extensions.Options.Options.Create(configuredManager),
            app.Services.GetRequiredService<ILogger<NativeLicenseService>>(),
            instanceName);

        ctraderConfiguration?.Register(
            instanceName,
            licenseService.GetDeviceCredentialAsync,
            app.Logger);

        // Resolving the singleton here builds the factory and its state store at startup, so
        // construction errors surface before the first session instead of during it.
        app.Services.GetRequiredService<IRelayUpstreamClientFactory>();

        app.Logger.LogInformation(
            "Upstream mode: {UpstreamMode}",
            string.IsNullOrWhiteSpace(upstreamMode) ? "live" : upstreamMode);
        if (string.Equals(upstreamMode, "mock", StringComparison.OrdinalIgnoreCase))
            Log.Warning("Mock upstream mode is active; no broker connections will be made.");
        if (!string.IsNullOrWhiteSpace(configuredManager.BrokerManager.SimulatedModeRealProviders))
        {
            app.Logger.LogInformation(
                "Simulated mode real providers: {Providers}",
                string.Join(", ", RelayVenueAwareUpstreamClientFactory.ParseSimulatedModeRealProviders(
                    configuredManager.BrokerManager.SimulatedModeRealProviders)));
        }

        // Registered before WebSockets and all endpoint mappings, so its middleware runs ahead of
        // every request handled below.
        BrokerManagerSecurityExtensions.UseBrokerManagerSecurity(app, securityBoundary);
        // The server pings every 20 seconds and aborts a connection whose pong has not arrived 20
        // seconds later.
        app.UseWebSockets(new WebSocketOptions
        {
            KeepAliveInterval = TimeSpan.FromSeconds(20),
            KeepAliveTimeout = TimeSpan.FromSeconds(20)
        });

        app.MapGet("/", () => Results.Json(
            new BrokerManagerRootResponse
            {
                Service = "WELVORO.BrokerManager",
                Status = "running",
                Timestamp = DateTime.UtcNow
            },
            BrokerManagerJsonSerializerContext.Default.BrokerManagerRootResponse));
        app.MapGet("/health", () => Results.Json(
            new BrokerManagerHealthResponse
            {
                Status = "healthy",
                Timestamp = DateTime.UtcNow
            },
            BrokerManagerJsonSerializerContext.Default.BrokerManagerHealthResponse));
        // The relay and monitor singletons are injected per request, so the metrics reflect the
        // live session state at the time of the call.
        app.MapGet("/metrics", (BrokerRelayService relayService, RelayMonitorService relayMonitorService) => Results.Json(
            BrokerRelayMetricsResponse.Create(relayService, relayMonitorService),
            BrokerManagerJsonSerializerContext.Default.BrokerRelayMetricsResponse));

        RelayMonitorRestEndpoints.MapRelayMonitorRestEndpoints(app, sharedSecret);
        RithmicManagerEndpoints.MapRithmicManagerEndpoints(app, configuredManager.Rithmic, configuredManager.DataFolder, sharedSecret);
        CqgManagerEndpoints.MapCqgManagerEndpoints(app, configuredManager.Cqg, configuredManager.DataFolder, sharedSecret);

        var relayWebSocketPath = !string.IsNullOrWhiteSpace(configuredManager.BrokerManager.WebSocketPath)
            ? configuredManager.BrokerManager.WebSocketPath
            : "/ws";
        app.Map(relayWebSocketPath, async (HttpContext context, BrokerRelayService relayService) =>
        {
            // Checks run in a fixed order: origin (403), then shared secret (401), then upgrade
            // check (400). A rejected caller therefore never learns whether its request was a
            // valid upgrade.
            if (!IsOriginAllowed(context.Request, securityBoundary))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsync("Origin not allowed.");
                return;
            }

            if (!string.IsNullOrEmpty(sharedSecret))
            {
                var supplied = context.Request.Headers[WELVORO.Core.LiveBroker.LiveBrokerProtocol.SharedSecretHeader].ToString();
                // Compares UTF-8 bytes in time that does not depend on where they differ. A
                // missing header becomes an empty string, so byte arrays of different length never
                // match.
                if (!CryptographicOperations.FixedTimeEquals(
                        Encoding.UTF8.GetBytes(supplied),
                        Encoding.UTF8.GetBytes(sharedSecret)))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsync("Unauthorized.");
                    return;
                }
            }

            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync("WebSocket request expected.");
                return;
            }

            // The session is disposed before the socket, because using declarations release in
            // reverse order when the relay loop ends or the request is aborted.
            using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
            using var session = relayService.CreateSession(webSocket);
            await relayService.RunSessionAsync(session, context.RequestAborted);
        });

        var monitorWebSocketPath = !string.IsNullOrWhiteSpace(configuredManager.BrokerManager.MonitorWebSocketPath)
            ? configuredManager.BrokerManager.MonitorWebSocketPath
            : "/ws/monitor";
        // Same gatekeeping as the relay route. The monitor session pulls its data through the
        // relay service's snapshot delegates instead of holding a relay reference.
        app.Map(monitorWebSocketPath, async (HttpContext context, RelayMonitorService relayMonitorService, BrokerRelayService relayService) =>
        {
            if (!IsOriginAllowed(context.Request, securityBoundary))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsync("Origin not allowed for monitor.");
                return;
            }

            if (!string.IsNullOrEmpty(sharedSecret))
            {
                var supplied = context.Request.Headers[WELVORO.Core.LiveBroker.LiveBrokerProtocol.SharedSecretHeader].ToString();
                if (!CryptographicOperations.FixedTimeEquals(
                        Encoding.UTF8.GetBytes(supplied),
                        Encoding.UTF8.GetBytes(sharedSecret)))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsync("Unauthorized.");
                    return;
                }
            }

            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync("WebSocket request expected.");
                return;
            }

            using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
            using var session = relayMonitorService.CreateSession(webSocket);
            await relayMonitorService.RunSessionAsync(
                session,
                relayService.GetMonitorMetricsSnapshot,
                relayService.GetMonitorClientsSnapshot,
                context.RequestAborted);
        });

        app.Run();
    }

    /// <summary>
    /// A request with no Origin header is let through, so non-browser clients pass. A present
    /// header is trimmed and then judged by the boundary.
    /// </summary>
    private static bool IsOriginAllowed(HttpRequest request, WELVORO.BrokerManager.Security.BrokerManagerSecurityBoundary boundary)
    {
        var originHeader = request.Headers.Origin.ToString().Trim();
        return originHeader.Length == 0 || boundary.IsOriginAllowed(originHeader);
    }

    /// <summary>
    /// With no usable --config argument this falls back to appsettings.json in the application base
    /// directory, not the working directory.
    /// </summary>
    private static string ResolveConfigPath(string[] args)
    {
        var explicitPath = FindExplicitConfigPath(args);
        return string.IsNullOrWhiteSpace(explicitPath)
            ? Path.Combine(AppContext.BaseDirectory, "appsettings.json")
            : explicitPath;
    }

    /// <summary>
    /// The first usable match wins. Both "--config=x" and "--config x" forms are accepted, and a
    /// blank value is skipped so a later argument can still match. A trailing "--config" with
    /// nothing after it is ignored. Relative paths resolve against the current directory; for
    /// example, "--config cfg/a.json" run from /opt/m gives /opt/m/cfg/a.json.
    /// </summary>
    private static string? FindExplicitConfigPath(string[] args)
    {
        for (var index = 0; index < args.Length; index++)
        {
            var argument = args[index];
            if (argument.StartsWith("--config=", StringComparison.OrdinalIgnoreCase))
            {
                var inlineValue = argument.Substring("--config=".Length).Trim();
                if (!string.IsNullOrWhiteSpace(inlineValue))
                    return Path.GetFullPath(inlineValue);
            }
            else if (argument.Equals("--config", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
            {
                var nextValue = args[index + 1].Trim();
                if (!string.IsNullOrWhiteSpace(nextValue))
                    return Path.GetFullPath(nextValue);
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the same argument scan as the config path. For example, "--instance EU" and
    /// "--instance=EU" both return "eu".
    /// </summary>
    private static string ResolveInstanceName(string[] args)
    {
        for (var index = 0; index < args.Length; index++)
        {
            var argument = args[index];
            if (argument.StartsWith("--instance=", StringComparison.OrdinalIgnoreCase))
            {
                var inlineValue = argument.Substring("--instance=".Length).Trim();
                if (!string.IsNullOrWhiteSpace(inlineValue))
                    return inlineValue.ToLowerInvariant();
            }
            else if (argument.Equals("--instance", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
            {
                var nextValue = args[index + 1].Trim();
                if (!string.IsNullOrWhiteSpace(nextValue))
                    return nextValue.ToLowerInvariant();
            }
        }

        // The environment value is used only when no argument supplied a non-blank name, and it is
        // lower-cased the same way.
        var environmentValue = Environment.GetEnvironmentVariable("WELVORO_INSTANCE");
        if (!string.IsNullOrWhiteSpace(environmentValue))
            return environmentValue.Trim().ToLowerInvariant();

        return "default";
    }

    /// <summary>
    /// Only a named, non-default instance can have an overlay, and only a file that already exists
    /// is returned. The host adds it as optional, but it is known to exist at this point.
    /// </summary>
    private static string? FindCTraderConfigPath(string? configPath, string instanceName)
    {
        if (string.IsNullOrWhiteSpace(instanceName))
            return null;
        if (instanceName.Equals("default", StringComparison.OrdinalIgnoreCase))
            return null;

        // The overlay is looked up beside the config file, so it follows --config into another
        // folder.
        var directory = configPath is null
            ? Directory.GetCurrentDirectory()
            : Path.GetDirectoryName(configPath);
        if (string.IsNullOrWhiteSpace(directory))
            return null;

        var overlayPath = Path.Combine(directory, "ctrader." + instanceName + ".json");
        return File.Exists(overlayPath) ? overlayPath : null;
    }

    /// <summary>
    /// The layering mirrors the host configuration in Main, except that the desktop in-memory
    /// values are absent. Later sources override earlier ones, so command-line arguments win over
    /// environment variables, which win over the files.
    /// </summary>
    private static IConfigurationRoot BuildConfiguration(string[] args, string? foundConfigPath, string? overlayConfigPath)
    {
        // Bootstrap configuration, used only to set up logging before the host is built.
        var builder = new ConfigurationBuilder();
        builder.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
        if (foundConfigPath is not null)
            builder.AddJsonFile(foundConfigPath, optional: false, reloadOnChange: true);
        if (overlayConfigPath is not null)
            builder.AddJsonFile(overlayConfigPath, optional: true, reloadOnChange: true);
        builder.AddEnvironmentVariables();
        if (args.Length > 0)
            builder.AddCommandLine(args);
        return builder.Build();
    }

    /// <summary>
    /// Replaces the global Serilog logger. The host later picks it up through UseSerilog, so the
    /// host logs through the same sinks.
    /// </summary>
    private static void ConfigureLogging(LoggingConfiguration logging, string fileName)
    {
        var logFolder = ResolveLogFolder(logging.LogFolder);
        // Creates the folder even when file logging is disabled, so an unwritable folder fails
        // startup here.
        Directory.CreateDirectory(logFolder);

        // ASP.NET Core framework logs are capped at Warning regardless of the configured level,
        // which keeps request-level chatter out.
        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Is(ParseLevel(logging.Level))
            .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Warning);

        if (logging.EnableConsole)
            loggerConfiguration = loggerConfiguration.WriteTo.Console(
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
        // Writes one file per day and keeps the newest 31 files. Each file is capped at 1 GiB
        // (1024 × 1024 × 1024 = 1,073,741,824 bytes); without size-based rolling, Serilog drops
        // further events for that day once the cap is reached.
        if (logging.EnableFile)
            loggerConfiguration = loggerConfiguration.WriteTo.File(
                Path.Combine(logFolder, fileName),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024L * 1024L * 1024L,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31);

        Log.Logger = loggerConfiguration.CreateLogger();
    }

    /// <summary>
    /// Matching ignores case, so "debug" gives Debug. A numeric string such as "3" also parses as
    /// an enum value, and anything unparseable falls back to Information.
    /// </summary>
    private static Serilog.Events.LogEventLevel ParseLevel(string value) => Enum.TryParse<Serilog.Events.LogEventLevel>(value, true, out var level)
        ? level
        : Serilog.Events.LogEventLevel.Information;

    /// <summary>
    /// A blank setting falls back to a fixed absolute folder. A relative setting resolves against
    /// the current directory, which depends on the folder switch at the start of Main.
    /// </summary>
    private static string ResolveLogFolder(string configuredLogFolder)
    {
        return Path.GetFullPath(string.IsNullOrWhiteSpace(configuredLogFolder)
            ? @"G:\Apps\AutomatedMarketMaker\WELVORO.Core\Logs"
            : configuredLogFolder);
    }
}
