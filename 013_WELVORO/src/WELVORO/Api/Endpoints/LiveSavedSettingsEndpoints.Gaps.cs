using WELVORO.Api.Models;
using WELVORO.Core.Security;

namespace WELVORO.Api.Endpoints;

/// <summary>The saved-settings group's routes and the helpers its handlers share.</summary>
public static partial class LiveSavedSettingsEndpoints
{
    /// <summary>Maps the updates of a saved session or portfolio by id.</summary>
    public static void MapWelvoroLiveSavedSettingsEndpoints(this WebApplication app)
    {
        app.MapPut("/api/live/settings/sessions/{id}", UpdateSessionAsync);
        app.MapPut("/api/live/settings/portfolios/{id}", UpdatePortfolioAsync);
    }

    /// <summary>
    /// The reason the sessions cannot be saved, or null: each execution account and data feed of a
    /// session is found again by its id when saved secrets are restored, so every id must be
    /// non-blank and stand once in its list.
    /// </summary>
    public static string? InvalidSavedConfigurationReference(IReadOnlyList<LiveSessionStartRequest> sessions)
    {
        foreach (var session in sessions)
        {
            if (!Unique(session.ExecutionAccounts.Select(account => account.Id)) || !Unique(session.DataFeeds.Select(feed => feed.Id)))
                return PlatformCoreMessages.InvalidSavedConfigurationReference;
        }

        return null;
    }

    private static bool Unique(IEnumerable<string?> ids)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return ids.All(id => !string.IsNullOrWhiteSpace(id) && seen.Add(id));
    }

    private static IResult NotFound() =>
        Results.NotFound(new ErrorResponse { Error = PlatformCoreMessages.SavedSettingNotFound, ErrorCode = ApiMessages.ErrorCodeNotFound });

    private static IResult CredentialConflict(BrokerCredentialConflictException ex) =>
        Results.Json(new BrokerCredentialErrorResponse
        {
            Error = ex.Message,
            ErrorCode = ApiMessages.ErrorCodeBrokerCredentialConflict,
            CurrentRevision = ex.CurrentRevision
        }, statusCode: StatusCodes.Status409Conflict);
}
