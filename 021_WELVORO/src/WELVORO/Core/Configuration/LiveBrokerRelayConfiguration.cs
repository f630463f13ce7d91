/*
 * Settings for a live broker relay: off by default, with a 30-second request timeout and all
 * address and credential fields null.
 */
namespace WELVORO.Core.Configuration;

public sealed class LiveBrokerRelayConfiguration
{
    public bool Enabled { get; set; }

    public string? WebSocketUrl { get; set; }

    public int RequestTimeoutSeconds { get; set; } = 30;

    public string? SharedSecret { get; set; }

    public string? AccessTokenFilePath { get; set; }

    public string? CaCertificatePath { get; set; }

    public string? CertificateThumbprint { get; set; }
}
