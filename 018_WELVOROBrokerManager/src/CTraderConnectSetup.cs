using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Api.Connect;

/// <summary>
/// The cTrader desktop session that this process serves: the desktop's token file (access and
/// refresh token, account), its instance, and an optional settings file with the application
/// values (client id, connect client id and connect service address). Both files hold the fields of
/// <see cref="CTraderApiConfiguration"/>; the token file is read over the settings file.
/// </summary>
public sealed class CTraderConnectSetup
{
    private CTraderConnectSetup(CTraderApiConfiguration application, string desktopInstance)
    {
        Application = application;
        DesktopInstance = desktopInstance;
    }

    public CTraderApiConfiguration Application { get; }
    public string DesktopInstance { get; }

    /// <summary>
    /// Null when no token file is named, so nothing is overlaid or registered.
    /// </summary>
    public static CTraderConnectSetup? Resolve(string? tokenPath, string? instanceName, string? configPath)
    {
        if (string.IsNullOrWhiteSpace(tokenPath))
            return null;
        var files = new ConfigurationBuilder();
        if (!string.IsNullOrWhiteSpace(configPath))
            files.AddJsonFile(Path.GetFullPath(configPath), optional: false);
        files.AddJsonFile(Path.GetFullPath(tokenPath), optional: false);
        return new CTraderConnectSetup(
            files.Build().Get<CTraderApiConfiguration>() ?? new CTraderApiConfiguration(),
            string.IsNullOrWhiteSpace(instanceName) ? "default" : instanceName.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// The CTrader settings the desktop session supplies. The client secret is the connect
    /// placeholder, so the cTrader clients open their sessions through the connect service.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string?>> DesktopConfigurationValues(CTraderConnectSetup setup)
    {
        var application = setup.Application;
        return new Dictionary<string, string?>
        {
            ["CTrader:ClientId"] = string.IsNullOrWhiteSpace(application.ConnectClientId) ? application.ClientId : application.ConnectClientId,
            ["CTrader:ClientSecret"] = CTraderConnect.SecretPlaceholder,
            ["CTrader:ConnectClientId"] = application.ConnectClientId,
            ["CTrader:ConnectServiceUrl"] = application.ConnectServiceUrl,
            ["CTrader:AccessToken"] = application.AccessToken,
            ["CTrader:RefreshToken"] = application.RefreshToken,
            ["CTrader:AccountId"] = application.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["CTrader:IsDemo"] = application.IsDemo.ToString(),
        };
    }

    /// <summary>
    /// Makes the connect service the process-wide cTrader authority. Its credential is the
    /// device credential of the licence: without a licence the connect service is refused.
    /// </summary>
    public void Register(
        string instanceName,
        Func<CancellationToken, Task<(string Key, string Token)?>> deviceCredential,
        ILogger logger)
    {
        var clientId = string.IsNullOrWhiteSpace(Application.ConnectClientId) ? Application.ClientId : Application.ConnectClientId;
        if (string.IsNullOrWhiteSpace(Application.ConnectServiceUrl) || string.IsNullOrWhiteSpace(clientId))
        {
            logger.LogWarning("cTrader desktop session for instance {InstanceName} names no connect service; none is registered.", instanceName);
            return;
        }

        CTraderConnect.Authority = new CTraderConnectClient(
            new Uri(Application.ConnectServiceUrl),
            async cancellationToken => await deviceCredential(cancellationToken) is { } credential
                ? new CTraderConnectCredential(credential.Key, credential.Token)
                : throw new CTraderConnectException("LICENSE_REQUIRED", "cTrader Connect needs an activated licence on this device."),
            clientId,
            logger);
        logger.LogInformation("cTrader Connect registered for instance {InstanceName} (desktop {DesktopInstance}).", instanceName, DesktopInstance);
    }
}
