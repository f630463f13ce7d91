using WELVORO.Api.Models;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>Takes the CQG login of the connect form into the credential store and reports its status.</summary>
public sealed class CqgCredentialService(CqgCredentialStore store)
{
    /// <summary>
    /// Saves a complete login; a missing user or password and a server address the settings refuse
    /// are answered 400 before anything is written.
    /// </summary>
    public Task<CqgCredentialAcceptResult> AcceptAsync(CqgCredentialsRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(request.User) || string.IsNullOrEmpty(request.Password))
            throw new CqgApiException(400, "cqg_invalid_request", "CQG user and password are required.");
        var uri = string.IsNullOrWhiteSpace(request.Uri) ? null : request.Uri.Trim();
        if (uri != null)
        {
            try { store.Configuration.ValidateServerUri(uri); }
            catch (InvalidOperationException ex) { throw new CqgApiException(400, "cqg_invalid_uri", ex.Message); }
        }

        store.Save(new CqgStoredCredentials
        {
            Uri = uri,
            User = request.User.Trim(),
            Password = request.Password,
            ClientAppId = string.IsNullOrWhiteSpace(request.ClientAppId) ? null : request.ClientAppId.Trim(),
            PrivateLabel = string.IsNullOrWhiteSpace(request.PrivateLabel) ? null : request.PrivateLabel.Trim()
        });
        return Task.FromResult(new CqgCredentialAcceptResult("saved", CredentialOwned: true, Validated: false));
    }

    public async Task<object> StatusAsync(CancellationToken cancellationToken)
    {
        var status = await store.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        return new { enabled = store.Configuration.Enabled, status.Configured, status.Source, status.CredentialOwned, status.ValidationState };
    }
}

public sealed record CqgCredentialAcceptResult(string Operation, bool CredentialOwned, bool Validated);
