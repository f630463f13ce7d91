/*
 * Exposes a POST endpoint that reconnects the running cTrader agent to a newly authorized OAuth
 * identity. Each request passes a feature gate, then configuration and identity checks, extraction
 * of the authorization code from the pasted redirect URL, a token exchange, and a probe of the
 * trading-scope account list before the tokens are seeded. The external calls go through a
 * CTraderOperations object, taken from dependency injection when one is registered and otherwise
 * built around the static cTrader helpers. Failures become 404, 400 or 409 responses, while
 * cancellation by the caller propagates.
 */
using WELVORO.Core.Configuration;
using Validation;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// cTrader OAuth-identity reconnect.
/// </summary>
public static partial class CTraderIdentityEndpoints
{
    /// <summary>
    /// apiEnabled is called on each request, not once at mapping time, so the endpoint answers 404
    /// whenever it returns false.
    /// </summary>
    public static void MapCTraderIdentityEndpoints(this WebApplication app, Func<bool> apiEnabled)
    {
        // Runs once per request against the request's services, so a registered CTraderOperations
        // replaces the static helpers entirely.
        Func<IServiceProvider, CTraderOperations> resolveStore = services =>
        {
            if (services.GetService(typeof(CTraderOperations)) is CTraderOperations registered)
                return registered;

            var options = services.GetService(typeof(Microsoft.Extensions.Options.IOptions<WelvoroConfiguration>)) as Microsoft.Extensions.Options.IOptions<WelvoroConfiguration>;
            // Without a RestBaseUrl, the trading-scope probe in the fallback targets the demo REST
            // endpoint, even for live accounts.
            var config = options?.Value.CTrader ?? new CTraderApiConfiguration();
            return new CTraderOperations
            {
                Exchange = (cfg, uri, code, token) => WELVORO.CTrader.Api.CTraderOAuth.ExchangeCodeAsync(cfg, uri, code, token),
                ProbeWithTradingScope = (token, token2) => WELVORO.CTrader.Api.CTraderDiscovery.ExportTradingScopeAccountsAsync(
                    token,
                    config.RestBaseUrl ?? WELVORO.CTrader.Api.CTraderOpenApiEndpoints.Demo.Rest,
                    token2),
                InvalidateDiscovery = () => WELVORO.CTrader.Api.CTraderDiscovery.InvalidateDiscoveryCache(),
                Seed = (cfg, at, rt, token) => WELVORO.CTrader.Configuration.CTraderAccessCoordinator.SeedFromReconnectAsync(cfg, at, rt, null, token)
            };
        };

        app.MapPost("/api/v1/ctrader/identity/reconnect",
            async (WELVORO.Api.Models.CTraderReconnectRequest request,
                   Microsoft.Extensions.Options.IOptions<WelvoroConfiguration> options,
                   HttpContext ctx,
                   Microsoft.Extensions.Logging.ILogger<WELVORO.CTrader.Configuration.CTraderLinkedIdentityStore> logger,
                   CancellationToken ct) =>
                !apiEnabled()
                    ? Results.NotFound()
                    : await ReconnectAsync(request,
                    options.Value.CTrader ?? new CTraderApiConfiguration(),
                    resolveStore(ctx.RequestServices),
                    logger,
                    ct));
    }

    private static async Task<IResult> ReconnectAsync(
        WELVORO.Api.Models.CTraderReconnectRequest request,
        CTraderApiConfiguration config,
        CTraderOperations operations,
        Microsoft.Extensions.Logging.ILogger logger,
        CancellationToken ct)
    {
        // These preconditions are checked before anything else, so a missing clientId, missing
        // clientSecret or an accountId of zero or less yields 400 without any network call.
        if (string.IsNullOrWhiteSpace(config.ClientId)
            || string.IsNullOrWhiteSpace(config.ClientSecret)
            || config.AccountId <= 0)
            return Results.BadRequest(new WELVORO.Api.Models.ErrorResponse { Error = "cTrader clientId, clientSecret and accountId must be configured." });

        // The request must name the same account and profile the agent runs with, and both
        // profiles are passed through NormalizeProfile before the ordinal comparison. For example,
        // configured account 123 with request account 124 gives 409.
        if (request.ConfiguredAccountId != config.AccountId
            || !string.Equals(NormalizeProfile(request.CredentialProfileId), NormalizeProfile(config.CredentialProfileId), StringComparison.Ordinal))
            return Results.Conflict(new WELVORO.Api.Models.ErrorResponse { Error = "Request account or credentialProfileId does not match the running cTrader agent." });

        string redirectUri;
        string authorizationCode;
        try
        {
            redirectUri = WELVORO.CTrader.Api.CTraderOAuth.ResolveRedirectUri(config.ClientId, config.OAuthRedirectUri);
            // A null redirectUrl is passed on as an empty string. Only ArgumentException and
            // InvalidOperationException from these two calls become 400; other exceptions
            // propagate.
            authorizationCode = WELVORO.CTrader.Api.CTraderOAuth.ExtractAuthorizationCode(request.RedirectUrl ?? string.Empty);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return Results.BadRequest(new WELVORO.Api.Models.ErrorResponse { Error = "redirectUrl must contain a valid cTrader authorization code." });
        }

        // The first catch rethrows cancellation only when ct requested it. Any other exception,
        // including cancellation from another source, is logged and returned as a generic 400.
        try
        {
            var tokens = await operations.Exchange(config, redirectUri, authorizationCode, ct);

            var probeAccounts = await operations.ProbeWithTradingScope(tokens.AccessToken, ct);
            // CtidTraderAccountId is cast to long so it can be compared with the configured
            // AccountId.
            var match = probeAccounts.Where(a => (long)a.CtidTraderAccountId == config.AccountId)
                .ToList();
            // The account must also be in the configured environment. With IsDemo true, a matching
            // entry needs IsLive false; an entry with the right id but the wrong environment is
            // rejected.
            if (match.Count == 0 || !match.Any(a => a.IsLive != config.IsDemo))
                return Results.BadRequest(new WELVORO.Api.Models.ErrorResponse { Error = "configuredAccountId was not found in the approved trading-scope account list." });

            // The discovery cache is cleared before seeding, so later discovery does not reuse
            // results obtained before the reconnect.
            operations.InvalidateDiscovery();
            await operations.Seed(new WELVORO.CTrader.Configuration.CTraderConfiguration
            {
                CredentialCacheAccountId = config.AccountId,
                CredentialProfileId = NormalizeProfile(config.CredentialProfileId),
                AccountId = config.AccountId,
                IsDemo = config.IsDemo,
                ClientId = config.ClientId,
                ClientSecret = config.ClientSecret,
                Host = config.Host,
                Port = config.Port
            }, tokens.AccessToken, tokens.RefreshToken, ct);

            logger.LogInformation("cTrader identity reconnect completed {AccountId} ({Env})", config.AccountId, config.IsDemo ? "DEMO" : "LIVE");
            return Results.Ok(new WELVORO.Api.Models.CTraderReconnectResponse
            {
                ConfiguredAccountId = config.AccountId,
                CredentialProfileId = NormalizeProfile(config.CredentialProfileId),
                IsDemo = config.IsDemo,
                ReconnectedAtUtc = DateTime.UtcNow
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Only the exception type name is logged, never its message.
            logger.LogWarning("cTrader identity reconnect failed ({Type})", ex.GetType().Name);
            return Results.BadRequest(new WELVORO.Api.Models.ErrorResponse { Error = "cTrader identity reconnect failed. Check redirect URL, approvals, and live/demo selection." });
        }
    }
}
