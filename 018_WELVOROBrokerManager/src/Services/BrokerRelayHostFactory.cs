using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Core.Configuration;
using WELVORO.Simulation;
using WELVORO.BrokerManager.Models;
using WELVORO.BrokerManager.Serialization;
using WELVORO.BrokerManager.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// Builds a relay host bound to the loopback address.
/// </summary>
public static class BrokerRelayHostFactory
{
    public static WebApplication CreateLoopbackHost(WelvoroConfiguration baseConfig, int port)
    {
        ArgumentNullException.ThrowIfNull(baseConfig);
        // Port 0 and 65536 are both rejected here, before any builder or security object exists.
        if (port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535.");

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = Array.Empty<string>()
        });
        // Only Warning and above is logged, so the framework's per-request information messages
        // are suppressed.
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        // A fresh configuration is built rather than mutating the caller's: the bind address, port
        // and security mode are fixed, while blank paths and mode fall back to defaults, for
        // example a null WebSocketPath becomes "/ws/relay".
        var config = new WelvoroConfiguration
        {
            DataFolder = string.IsNullOrWhiteSpace(baseConfig.DataFolder) ? "data" : baseConfig.DataFolder,
            CTrader = baseConfig.CTrader,
            Alpaca = baseConfig.Alpaca,
            Binance = baseConfig.Binance,
            InteractiveBrokers = baseConfig.InteractiveBrokers,
            Rithmic = baseConfig.Rithmic,
            Cqg = baseConfig.Cqg,
            BrokerManager = new BrokerManagerConfiguration
            {
                BindAddress = "127.0.0.1",
                HttpPort = port,
                WebSocketPath = string.IsNullOrWhiteSpace(baseConfig.BrokerManager?.WebSocketPath)
                    ? "/ws/relay"
                    : baseConfig.BrokerManager.WebSocketPath,
                MonitorWebSocketPath = string.IsNullOrWhiteSpace(baseConfig.BrokerManager?.MonitorWebSocketPath)
                    ? "/ws/relay-monitor"
                    : baseConfig.BrokerManager.MonitorWebSocketPath,
                UpstreamMode = string.IsNullOrWhiteSpace(baseConfig.BrokerManager?.UpstreamMode)
                    ? "embedded"
                    : baseConfig.BrokerManager.UpstreamMode,
                SimulatedModeRealProviders = baseConfig.BrokerManager?.SimulatedModeRealProviders,
                SharedSecret = baseConfig.BrokerManager?.SharedSecret,
                Security = new BrokerManagerSecurityConfiguration
                {
                    Mode = "local_single_user",
                    AccessTokenFilePath = baseConfig.BrokerManager?.Security?.AccessTokenFilePath,
                    AllowedOrigins = baseConfig.BrokerManager?.Security?.AllowedOrigins
                        ?.Where(origin => !string.IsNullOrWhiteSpace(origin) &&
                            BrokerManagerSecurityBoundary.IsCanonicalLoopbackOrigin(origin.Trim()))
                        .ToList() ?? new List<string>()
                }
            }
        };

        // The boundary is created outside the try so the catch can dispose it if any registration
        // or the build step throws.
        var securityBoundary = BrokerManagerSecurityBoundary.Create(config.BrokerManager);
        WebApplication app;
        try
        {
            builder.Services.ConfigureHttpJsonOptions(options =>
            {
                // Inserting at index 0 makes the source-generated context the first resolver
                // consulted for minimal-API JSON.
                options.SerializerOptions.TypeInfoResolverChain.Insert(
                    0,
                    BrokerManagerJsonSerializerContext.Default);
            });
            builder.WebHost.ConfigureKestrel(options => securityBoundary.ConfigureKestrel(options));
            builder.Services.AddSingleton(_ => securityBoundary);
            builder.Services.AddSingleton(config);
            builder.Services.AddSingleton(_ =>
            {
                // Venue state is persisted as venue-state.json inside the data folder, which is
                // "data" when the caller left it blank.
                var storePath = Path.Combine(config.DataFolder, "venue-state.json");
                var logger = _.GetRequiredService<ILogger<SimulationVenueStateStore>>();
                return new SimulationVenueStateStore(storePath, logger);
            });
            // Trimming and lowercasing means " Simulated " selects simulated mode; any other
            // value, including the default "embedded", passes false.
            var upstreamMode = config.BrokerManager.UpstreamMode?.Trim().ToLowerInvariant();
            builder.Services.AddSingleton<IRelayUpstreamClientFactory>(sp => new RelayVenueAwareUpstreamClientFactory(
                string.Equals(upstreamMode, "simulated", StringComparison.OrdinalIgnoreCase),
                sp.GetRequiredService<ILoggerFactory>(),
                sp.GetRequiredService<SimulationVenueStateStore>(),
                config.DataFolder,
                config.Rithmic,
                config.BrokerManager.SimulatedModeRealProviders,
                config.Cqg,
                config.InteractiveBrokers,
                config.CTrader));
            builder.Services.AddSingleton<BrokerRelayService>();
            builder.Services.AddSingleton<RelayMonitorService>();
            // Browser cross-origin calls use the same Origin predicate as the WebSocket gate and
            // are limited to GET.
            builder.Services.AddCors(options => options.AddDefaultPolicy(policy =>
                policy.SetIsOriginAllowed(securityBoundary.IsOriginAllowed)
                    .WithMethods("GET")
                    .AllowAnyHeader()));
            app = builder.Build();
            // Resolving the boundary here, still inside the try, makes the provider run its
            // factory registration before the catch stops covering failures.
            _ = app.Services.GetRequiredService<BrokerManagerSecurityBoundary>();
        }
        catch
        {
            securityBoundary.Dispose();
            throw;
        }

        // Registered before WebSockets and the endpoints, so this middleware sees every request
        // first.
        app.UseBrokerManagerSecurity(securityBoundary);

        // These fallbacks use the same defaults as the configuration copy above, so both endpoints
        // end up with a non-blank path.
        var websocketPath = string.IsNullOrWhiteSpace(config.BrokerManager.WebSocketPath)
            ? "/ws/relay"
            : config.BrokerManager.WebSocketPath;

        var monitorWebsocketPath = string.IsNullOrWhiteSpace(config.BrokerManager.MonitorWebSocketPath)
            ? "/ws/relay-monitor"
            : config.BrokerManager.MonitorWebSocketPath;

        // The server sends a keep-alive every 20 seconds and allows 20 seconds for the peer to
        // respond.
        app.UseWebSockets(new WebSocketOptions
        {
            KeepAliveInterval = TimeSpan.FromSeconds(20),
            KeepAliveTimeout = TimeSpan.FromSeconds(20)
        });

        app.MapGet("/", () => Results.Json(new BrokerManagerRootResponse
        {
            Service = "WELVORO.BrokerManager",
            Status = "running",
            Timestamp = DateTime.UtcNow
        }, BrokerManagerJsonSerializerContext.Default.BrokerManagerRootResponse));

        app.MapGet("/health", () => Results.Json(new BrokerManagerHealthResponse
        {
            Status = "ok",
            Timestamp = DateTime.UtcNow
        }, BrokerManagerJsonSerializerContext.Default.BrokerManagerHealthResponse));

        // Both services are taken from the container, so the metrics reflect the same singletons
        // the WebSocket sessions use.
        app.MapGet("/api/broker-manager/metrics", (
            BrokerRelayService relayService,
            RelayMonitorService relayMonitorService) => Results.Json(
                BrokerRelayMetricsResponse.Create(relayService, relayMonitorService),
                BrokerManagerJsonSerializerContext.Default.BrokerRelayMetricsResponse));

        // The shared secret is handed to the endpoints only when TLS is not required.
        var rithmicSharedSecret = securityBoundary.RequiresTls
            ? null
            : config.BrokerManager.SharedSecret?.Trim();
        // The REST monitor, Rithmic and CQG endpoints get the same value as the WebSocket gates,
        // so they receive null whenever TLS is required.
        RelayMonitorRestEndpoints.MapRelayMonitorRestEndpoints(app, rithmicSharedSecret);

        RithmicManagerEndpoints.MapRithmicManagerEndpoints(app, config.Rithmic, config.DataFolder, rithmicSharedSecret);
        CqgManagerEndpoints.MapCqgManagerEndpoints(app, config.Cqg, config.DataFolder, rithmicSharedSecret);

        app.Map(websocketPath, async (HttpContext context, BrokerRelayService relayService) =>
        {
            // Gates, in order: WebSocket upgrade, Origin allowlist (an absent Origin
            // is admitted), shared secret.
            if (!context.WebSockets.IsWebSocketRequest)
            {
                // Plain HTTP requests to the relay path are answered with 400 and never reach the
                // Origin or secret checks.
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync(
                    "Expected a WebSocket upgrade request.");
                return;
            }

            if (!HasAllowedWebSocketOrigin(context.Request, securityBoundary))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsync("Connection origin not allowed.");
                return;
            }

            if (!HasValidSharedSecret(context.Request, rithmicSharedSecret))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsync("Connection not authorized.");
                return;
            }

            // Disposal runs in reverse order when the session ends: the session first, then the
            // socket; RequestAborted cancels the session when the client disconnects.
            using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
            using var session = relayService.CreateSession(webSocket);

            await relayService.RunSessionAsync(session, context.RequestAborted);
        });

        app.Map(monitorWebsocketPath, async (
            HttpContext context,
            RelayMonitorService relayMonitorService,
            BrokerRelayService relayService) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync(
                    "Expected a WebSocket upgrade request.");
                return;
            }

            // Same gates as the relay endpoint: Origin allowlist, then shared secret.
            if (!HasAllowedWebSocketOrigin(context.Request, securityBoundary))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsync("Connection origin not allowed.");
                return;
            }

            if (!HasValidSharedSecret(context.Request, rithmicSharedSecret))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsync("Connection not authorized.");
                return;
            }

            using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
            using var session = relayMonitorService.CreateSession(webSocket);

            // The relay service's snapshot methods are passed as delegates, so the monitor reads
            // current relay state each time it calls them instead of a copy taken at connect time.
            await relayMonitorService.RunSessionAsync(
                session,
                relayService.GetMonitorMetricsSnapshot,
                relayService.GetMonitorClientsSnapshot,
                context.RequestAborted);
        });

        return app;
    }

    private static bool HasAllowedWebSocketOrigin(HttpRequest request, BrokerManagerSecurityBoundary securityBoundary)
    {
        // A missing header yields an empty string, and surrounding whitespace is removed before
        // the allowlist check.
        var origin = request.Headers.Origin.ToString().Trim();

        // An absent Origin is admitted; a present one must be on the allowlist.
        return origin.Length == 0 || securityBoundary.IsOriginAllowed(origin);
    }

    /// <summary>
    /// The configured secret arrives already trimmed, so a configured "abc " must be sent as
    /// exactly "abc"; the header value is compared untrimmed.
    /// </summary>
    private static bool HasValidSharedSecret(HttpRequest request, string? brokerSharedSecret)
    {
        // Without a configured secret every connection is admitted.
        if (string.IsNullOrEmpty(brokerSharedSecret))
            return true;

        // The value is read from the protocol's shared-secret request header; when the header is
        // absent the empty string is compared and fails against any non-empty secret.
        var queryToken = request.Headers[WELVORO.Core.LiveBroker.LiveBrokerProtocol.SharedSecretHeader].ToString();
        // Both sides are compared as UTF-8 bytes with a fixed-time comparison, which returns false
        // when the byte lengths differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(queryToken), Encoding.UTF8.GetBytes(brokerSharedSecret));
    }
}
