using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>The CQG connection settings in effect: the gateway address and its environment.</summary>
public interface ICqgSettingsProvider
{
    Task<CqgResolvedSettings> GetResolvedAsync(CancellationToken cancellationToken);
}

/// <summary>The gateway address and environment of the resolved CQG login; no REST address is named.</summary>
public sealed record CqgResolvedSettings(string? RestBaseUrl, string GatewayWssUrl, string Environment);

public sealed class CqgSettingsProvider(CqgCredentialStore store) : ICqgSettingsProvider
{
    public Task<CqgResolvedSettings> GetResolvedAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var uri = store.Resolve().Uri;
        var environment = string.Equals(uri, CqgApiConfiguration.DemoUri, StringComparison.OrdinalIgnoreCase) ? "demo"
            : string.Equals(uri, CqgApiConfiguration.ProductionUri, StringComparison.OrdinalIgnoreCase) ? "production"
            : "custom";
        return Task.FromResult(new CqgResolvedSettings(null, uri, environment));
    }
}
