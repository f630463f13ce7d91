using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// The CQG login as the API sees it: resolved from the owner-protected store in the data folder,
/// the secret files and the settings, in that order.
/// </summary>
public sealed class CqgCredentialStore(WelvoroConfiguration configuration)
{
    public CqgApiConfiguration Configuration { get; } = configuration.Cqg ?? new CqgApiConfiguration();

    public string StorePath => Configuration.ResolveCredentialStorePath(configuration.DataFolder ?? AppContext.BaseDirectory);

    public CqgResolvedCredentials Resolve() => CqgCredentialResolver.Resolve(Configuration, configuration.DataFolder ?? AppContext.BaseDirectory);

    public void Save(CqgStoredCredentials credentials) => Core.Configuration.CqgCredentialStore.Save(StorePath, credentials);

    /// <summary>
    /// Where the login comes from and whether it is complete. The login is owned when it is the
    /// API's own saved one. It is never validated here: validation signs in at CQG through the
    /// broker manager.
    /// </summary>
    public Task<CqgCredentialStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var resolved = Resolve();
        return Task.FromResult(new CqgCredentialStatus(
            resolved.UserSource.ToString(),
            resolved.HasUser && resolved.HasPassword,
            resolved.UserSource == CqgCredentialSource.Store,
            "not_validated",
            null));
    }
}

public sealed record CqgCredentialStatus(string Source, bool Configured, bool CredentialOwned, string ValidationState, string? LastError);
