using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// Opens the cTrader client of a venue's connection options, at the host and port its base URL
/// names.
/// </summary>
public sealed partial class CTraderLiveBrokerClientFactory
{
    public CTraderLiveBrokerClientFactory(
        ILoggerFactory loggerFactory,
        CTraderConnectionRegistry? connectionRegistry = null,
        Func<CTraderConfiguration, ILogger<CTraderClient>, CTraderClient>? clientFactory = null)
    {
        _loggerFactory = loggerFactory;
        _connectionRegistry = connectionRegistry!;
        _clientFactory = clientFactory ?? ((configuration, logger) => new CTraderClient(configuration, logger));
    }

    public ILiveBrokerClient Create(LiveVenueConnectionOptions options) =>
        _clientFactory(BuildConfiguration(options), _loggerFactory.CreateLogger<CTraderClient>());

    /// <summary>The host of a base URL ("host", "host:port" or a full URL); blank leaves the client's default.</summary>
    private static string ResolveHost(string? baseUrl) =>
        TryParse(baseUrl, out var uri) ? uri.Host : string.Empty;

    /// <summary>The port of a base URL, or none when it names none.</summary>
    private static int? ResolvePort(string? baseUrl) =>
        TryParse(baseUrl, out var uri) && !uri.IsDefaultPort && uri.Port > 0 ? uri.Port : null;

    private static bool TryParse(string? baseUrl, out Uri uri)
    {
        uri = null!;
        if (string.IsNullOrWhiteSpace(baseUrl))
            return false;
        var text = baseUrl.Trim();
        return Uri.TryCreate(text.Contains("://", StringComparison.Ordinal) ? text : "tcp://" + text, UriKind.Absolute, out uri!);
    }
}
