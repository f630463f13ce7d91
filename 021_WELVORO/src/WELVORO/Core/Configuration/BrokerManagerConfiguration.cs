/*
 * Mutable settings for a broker manager endpoint: HTTP port, bind address, secret, WebSocket paths
 * and upstream mode, with a nested security object created eagerly, so it is not null unless a
 * caller sets it so.
 */
namespace WELVORO.Core.Configuration;

public sealed class BrokerManagerConfiguration
{
    public int HttpPort { get; set; } = 5110;

    public string BindAddress { get; set; } = "*";

    /// <summary>
    /// A fresh instance per configuration, so Mode reads "shared_secret" until replaced.
    /// </summary>
    public BrokerManagerSecurityConfiguration Security { get; set; } = new();

    public string? SharedSecret { get; set; }

    public string WebSocketPath { get; set; } = "/ws";

    public string MonitorWebSocketPath { get; set; } = "/monitor/ws";

    public string UpstreamMode { get; set; } = "live";

    public string? SimulatedModeRealProviders { get; set; }
}

public sealed class BrokerManagerSecurityConfiguration
{
    public string Mode { get; set; } = "shared_secret";

    public string? CertificatePath { get; set; }

    public string? CertificatePasswordFilePath { get; set; }

    public string? AccessTokenFilePath { get; set; }

    /// <summary>
    /// Both host and origin lists start empty rather than null.
    /// </summary>
    public List<string> AllowedHosts { get; set; } = [];

    public List<string> AllowedOrigins { get; set; } = [];
}
