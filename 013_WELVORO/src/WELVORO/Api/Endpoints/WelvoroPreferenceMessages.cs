/*
 * Holds the reply texts of the stored screener configuration routes, as fixed strings and
 * id-formatting helpers.
 */
namespace WELVORO.Api.Endpoints;

/// <summary>Reply messages of the stored screener configuration routes.</summary>
public static class WelvoroPreferenceMessages
{
    public const string ApiRequestBodyInvalid = "The request body is not a valid screener configuration.";
    public const string WorkspaceScreenerInvalid = "The workspace screener is not valid.";

    /// <summary>
    /// The id is inserted as given: ApiScreenerSaved("daily") gives Screener 'daily' saved.
    /// </summary>
    public static string ApiScreenerSaved(string id) => $"Screener '{id}' saved.";
    public static string ApiScreenerNotFound(string id) => $"Screener '{id}' not found.";
    public static string WorkspaceScreenerSaved(string id) => $"Workspace screener saved as '{id}'.";
}
