/*
 * Keeps pending sign-ins in memory under a random state key. StartAsync resolves the redirect
 * address and stores the target account, that address and the start time under a new state. It
 * then returns the authorization address with the state appended. CompleteAsync removes the entry,
 * checks its age and the code, and exchanges the code with the stored redirect address. It then
 * seeds credentials through CTraderAccessCoordinator. The pending map lives only as long as this
 * instance, so a start and its completion must reach the same instance.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Localization;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// Runs a cTrader browser sign-in: a start hands out a state key and the authorization address, and
/// the completion with that key exchanges the code and seeds the client's credentials. A state key
/// is good for one completion within ten minutes.
/// </summary>
public sealed class CTraderSignInService(WelvoroConfiguration configuration, TimeProvider? clock = null)
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    /// <summary>
    /// The redirect address is kept from start because an OAuth code exchange must send the same
    /// one the authorization request used.
    /// </summary>
    private readonly ConcurrentDictionary<string, (CTraderSignInTargetResponse Target, string RedirectUri, DateTimeOffset StartedAt)> _pending = new(StringComparer.Ordinal);

    /// <summary>
    /// Without a configured cTrader section, each read builds a fresh default configuration, so
    /// both methods read it once into a local.
    /// </summary>
    private CTraderApiConfiguration Settings => configuration.CTrader ?? new CTraderApiConfiguration();

    public Task<CTraderSignInStartResponse> StartAsync(CTraderSignInStartRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var settings = Settings;
        var redirectUri = CTraderOAuth.ResolveRedirectUri(settings.ClientId, settings.OAuthRedirectUri ?? string.Empty);
        var target = new CTraderSignInTargetResponse
        {
            Kind = request.Kind ?? string.Empty,
            Label = request.Label,
            CredentialCacheAccountId = request.CredentialCacheAccountId ?? settings.AccountId,
            IsDemo = request.IsDemo ?? settings.IsDemo
        };
        // 16 random bytes give a 32-character uppercase hex state that is unpredictable and needs
        // no escaping in the query string.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _pending[state] = (target, redirectUri, _clock.GetUtcNow());
        var url = CTraderOAuth.BuildAuthorizationUrl(settings.ClientId, redirectUri) + "&state=" + state;
        return Task.FromResult(new CTraderSignInStartResponse(state, url, target));
    }

    /// <summary>
    /// An unknown or used state throws KeyNotFoundException. A lapsed one, a missing code and a
    /// failed exchange answer as the callback page reads them.
    /// </summary>
    public async Task<CTraderSignInProgressResponse> CompleteAsync(string state, string? code, string? environment, CancellationToken cancellationToken)
    {
        // The entry is removed before any check, so each state completes at most once: a lapsed or
        // failed completion also uses it up, and of two concurrent completions only one finds it.
        if (!_pending.TryRemove(state, out var pending))
            throw new KeyNotFoundException("No cTrader sign-in is waiting under this state.");

        // A null environment keeps the target chosen at start; any other value means demo unless
        // it is "live" in any casing, so an unrecognised value counts as demo.
        var target = environment is null ? pending.Target : new CTraderSignInTargetResponse
        {
            Kind = pending.Target.Kind,
            Label = pending.Target.Label,
            CredentialCacheAccountId = pending.Target.CredentialCacheAccountId,
            IsDemo = !string.Equals(environment, "live", StringComparison.OrdinalIgnoreCase)
        };
        // The age must exceed ten minutes to lapse, so a completion at exactly ten minutes still
        // goes ahead.
        if (_clock.GetUtcNow() - pending.StartedAt > Lifetime)
            return new CTraderSignInProgressResponse { Status = Messages.py(), Target = target };
        if (string.IsNullOrWhiteSpace(code))
            return new CTraderSignInProgressResponse { Status = Messages.Qb(), Error = "No authorization code was returned.", Target = target };

        var settings = Settings;
        try
        {
            var tokens = await CTraderOAuth.ExchangeCodeAsync(settings, pending.RedirectUri, code, cancellationToken).ConfigureAwait(false);
            // The account id and demo flag fall back to the configured ones when the target has
            // none.
            await CTraderAccessCoordinator.SeedFromReconnectAsync(new CTraderConfiguration
            {
                CredentialCacheAccountId = target.CredentialCacheAccountId,
                CredentialProfileId = settings.CredentialProfileId,
                AccountId = target.CredentialCacheAccountId ?? settings.AccountId,
                IsDemo = target.IsDemo ?? settings.IsDemo,
                ClientId = settings.ClientId,
                ClientSecret = settings.ClientSecret,
                Host = settings.Host,
                Port = settings.Port
            }, tokens.AccessToken, tokens.RefreshToken, null, cancellationToken).ConfigureAwait(false);
            return new CTraderSignInProgressResponse { Status = Messages.QC(), Target = target };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CTraderSignInProgressResponse { Status = Messages.Qb(), Error = ex.Message, Target = target };
        }
    }
}
