/*
 * Updates a saved live-trading setting by id, either one session or a portfolio of sessions. Each
 * handler checks the request body first and then checks its sessions with
 * InvalidSavedConfigurationReference. It then lets the live trading service carry over secrets
 * from active sessions before the store writes the update. A stored result comes back with secrets
 * redacted, a null result becomes NotFound, and the listed exceptions become 400 or 500 responses.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Text.Json;

namespace WELVORO.Api.Endpoints;

public static partial class LiveSavedSettingsEndpoints
{
    public static async Task<IResult> UpdateSessionAsync(
        LiveSaveSessionSettingRequest request, LiveTradingService liveService,
        LiveSettingsStore store, string id, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return Results.BadRequest(new ErrorResponse { Error = PlatformCoreMessages.SavedSettingNameMissing });
        }

        // A session must be rule-based or manual and must name a symbol, and only rule-based
        // sessions also need an algorithm. For example, a manual session with a blank algorithm
        // passes, but a rule-based one is rejected.
        if (string.IsNullOrWhiteSpace(request.Session.SessionKind)
            || (request.Session.SessionKind != LiveSessionKinds.RuleBased && !LiveSessionKinds.IsManual(request.Session.SessionKind))
            || string.IsNullOrWhiteSpace(request.Session.Symbol)
            || (request.Session.SessionKind == LiveSessionKinds.RuleBased && string.IsNullOrWhiteSpace(request.Session.Algorithm)))
        {
            return Results.BadRequest(new ErrorResponse
            {
                Error = PlatformCoreMessages.InvalidSavedSessionSetting
            });
        }

        // The single session is wrapped in a collection so it goes through the same reference
        // check as portfolio sessions; a non-null result is the error text itself.
        var reference = InvalidSavedConfigurationReference([request.Session]);
        
        if (reference != null)
        {
            return Results.BadRequest(new ErrorResponse
            {
                Error = reference });
        }

        try
        {
            // The store is given the session returned here rather than the raw request, so secrets
            // carried over from an active session are what gets saved.
            var session = liveService.PreserveActiveSessionSecretsForSave(request.Session);
            var saved = await store.UpdateSessionAsync(id, request.Name, session, cancellationToken);
            // A null result from the store means no setting with this id exists.
            return saved == null
                ? NotFound()
                : Results.Ok(LiveSettingsStore.RedactSecrets(saved));
        }
        catch (LiveSavedSettingTypeMismatchException ex)
        {
            // Raised when the id belongs to a different setting type, such as a portfolio id sent
            // to this session route.
            return Results.BadRequest(new ErrorResponse { Error = ex.Message, ErrorCode = ApiMessages.ErrorCodeWrongRouteForType });
        }
        catch (Core.Security.BrokerCredentialConflictException ex)
        {
            return CredentialConflict(ex);
        }
        catch (ArgumentException)
        {
            // The exception message is dropped and replaced with fixed text.
            return Results.BadRequest(new ErrorResponse { Error = PlatformCoreMessages.InvalidIdentifierOrRequest, ErrorCode = ApiMessages.ErrorCodeBadRequest });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Storage and permission failures become a 500, and any other exception type
            // propagates out of the handler.
            return Results.Json(new ErrorResponse { Error = PlatformCoreMessages.SettingsStoreAccessFailed, ErrorCode = ApiMessages.ErrorCodeLocalDataAccessFailed }, statusCode: 500);
        }
    }
    public static async Task<IResult> UpdatePortfolioAsync(
        LiveSavePortfolioSettingRequest request, LiveTradingService liveService, LiveSettingsStore store, string id, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return Results.BadRequest(new ErrorResponse { Error = PlatformCoreMessages.SavedSettingNameMissing });
        }

        // An empty portfolio is rejected before the reference check. Unlike the session route, the
        // portfolio's sessions get no kind or symbol check here.
        if (request.Portfolio.Sessions.Count == 0)
        {
            return Results.BadRequest(new ErrorResponse { Error = PlatformCoreValidation.PortfolioRequiresSavedConfigurations });
        }

        var reference = InvalidSavedConfigurationReference(request.Portfolio.Sessions);
        if (reference != null)
        {
            return Results.BadRequest(new ErrorResponse
            {
                Error = reference
            });
        }

        try
        {
            var portfolio = liveService.PreserveActiveSessionSecretsForSave(request.Portfolio);
            var saved = await store.UpdatePortfolioAsync(id, request.Name, portfolio, cancellationToken);
            return saved == null
                ? NotFound()
                : Results.Ok(LiveSettingsStore.RedactSecrets(saved));
        }
        catch (LiveSavedSettingTypeMismatchException ex)
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message, ErrorCode = ApiMessages.ErrorCodeWrongRouteForType });
        }
        catch (Core.Security.BrokerCredentialConflictException ex)
        {
            return CredentialConflict(ex);
        }
        catch (ArgumentException)
        {
            return Results.BadRequest(new ErrorResponse { Error = PlatformCoreMessages.InvalidPortfolioIdentifierOrRequest, ErrorCode = ApiMessages.ErrorCodeBadRequest });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Same mapping as the session route, but with portfolio-specific text.
            return Results.Json(new ErrorResponse { Error = PlatformCoreMessages.PortfolioSettingsStoreAccessFailed, ErrorCode = ApiMessages.ErrorCodeLocalDataAccessFailed }, statusCode: 500);
        }
    }
}
