using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.InteractiveBrokers;

namespace WELVORO.Api.Services;

/// <summary>
/// The gateway session checks: the status of one account's session, clearing its saved session,
/// and a background pass that keeps saved sessions alive while the API runs.
/// </summary>
public sealed partial class InteractiveBrokersGatewayAuthService
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
    private readonly CancellationTokenSource _disposeCts = new();

    public InteractiveBrokersGatewayAuthService(
        WelvoroConfiguration config,
        InteractiveBrokersAuthStateStore authStateStore,
        ILogger<InteractiveBrokersGatewayAuthService> logger)
    {
        _config = config;
        _authStateStore = authStateStore;
        _logger = logger;
        _backgroundRefreshTask = Task.Run(() => RefreshSavedSessionsAsync(_disposeCts.Token));
    }

    /// <summary>
    /// Without a base URL and account code the answer says so and no gateway is asked; otherwise
    /// the gateway reports the session, which is saved once it is authenticated.
    /// </summary>
    public async Task<InteractiveBrokersAuthStatusResponse> GetStatusAsync(
        InteractiveBrokersAuthRequest? request,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var context = Normalize(request);
        var loginUrl = (_config.InteractiveBrokers ?? new InteractiveBrokersApiConfiguration()).ResolveGatewayLoginUrl(context.IsDemo);
        if (!context.HasCredentials)
        {
            return new InteractiveBrokersAuthStatusResponse
            {
                BaseUrl = context.SourceBaseUrl,
                LoginUrl = loginUrl,
                AccountCode = context.AccountCode,
                IsDemo = context.IsDemo,
                Message = "Interactive Brokers needs a gateway base URL and an account code."
            };
        }

        var snapshot = await ProbeAsync(context, cancellationToken).ConfigureAwait(false);
        return new InteractiveBrokersAuthStatusResponse
        {
            IsConfigured = true,
            IsAuthenticated = snapshot.IsAuthenticated,
            IsConnected = snapshot.IsConnected,
            IsCompeting = snapshot.IsCompeting,
            IsEstablished = snapshot.IsEstablished,
            IsRestored = snapshot.IsRestored,
            BaseUrl = context.SourceBaseUrl,
            LoginUrl = loginUrl,
            AccountCode = context.AccountCode,
            IsDemo = context.IsDemo,
            Message = snapshot.Message
        };
    }

    /// <summary>Forgets the account's saved gateway session; false when none was saved.</summary>
    public Task<bool> ClearPersistedSessionAsync(InteractiveBrokersAuthRequest? request, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var context = Normalize(request);
        return Task.FromResult(context.HasCredentials
            && _authStateStore.Remove(context.SourceBaseUrl, context.AccountCode, context.IsDemo));
    }

    /// <summary>
    /// Asks the gateway for the session's state with the request's cookie or, failing that, the
    /// saved one; an authenticated session is saved for later starts.
    /// </summary>
    private async Task<PersistedAuthSnapshot> ProbeAsync(ResolvedAuthContext context, CancellationToken cancellationToken)
    {
        var saved = _authStateStore.Get(context.SourceBaseUrl, context.AccountCode, context.IsDemo);
        var restored = string.IsNullOrWhiteSpace(context.SessionCookie) && saved?.SessionCookie != null;
        var state = new InteractiveBrokersPersistedAuthState
        {
            BaseUrl = context.SourceBaseUrl,
            AccountCode = context.AccountCode,
            IsDemo = context.IsDemo,
            SessionCookie = restored ? saved!.SessionCookie : context.SessionCookie,
            CsrfToken = context.CsrfToken ?? saved?.CsrfToken,
            SavedAtUtc = DateTime.UtcNow
        };

        using var client = new InteractiveBrokersClient(new InteractiveBrokersConfiguration
        {
            BaseUrl = context.BaseUrl,
            AccountCode = context.AccountCode,
            IsDemo = context.IsDemo,
            AccessToken = context.AccessToken,
            SessionCookie = state.SessionCookie,
            CsrfToken = state.CsrfToken,
            AllowInsecureTls = context.AllowInsecureTls
        }, null, _config.DataFolder);
        var status = await client.GetAuthenticationStatusAsync(cancellationToken).ConfigureAwait(false);
        if (status.Authenticated && !string.IsNullOrWhiteSpace(state.SessionCookie))
            _authStateStore.Save(state);

        var established = status.Authenticated && status.Connected && !status.Competing;
        return new PersistedAuthSnapshot(status.Authenticated, status.Connected, status.Competing, established, state,
            established ? null : status.Competing ? "Another session is competing for this account." : "The gateway session is not authenticated.",
            restored);
    }

    /// <summary>The gateway base URL: the request's own, else the one configured for the mode.</summary>
    private static string ResolveGatewayBaseUrl(InteractiveBrokersApiConfiguration options, string? requestBaseUrl, string? resolvedBaseUrl, bool isDemo)
        => (string.IsNullOrWhiteSpace(requestBaseUrl) ? resolvedBaseUrl ?? options.ResolveBaseUrl(isDemo) : requestBaseUrl).Trim().TrimEnd('/');

    /// <summary>Re-asks the gateway about every saved session, so that they stay alive; one that failed is logged and kept.</summary>
    private async Task RefreshSavedSessionsAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(RefreshInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            foreach (var saved in _authStateStore.GetAll())
            {
                try
                {
                    await ProbeAsync(Normalize(new InteractiveBrokersAuthRequest
                    {
                        BaseUrl = saved.BaseUrl,
                        AccountCode = saved.AccountCode,
                        IsDemo = saved.IsDemo
                    }), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Interactive Brokers session refresh failed for {AccountCode}", saved.AccountCode);
                }
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _disposeCts.Cancel();
        _disposeCts.Dispose();
    }
}
