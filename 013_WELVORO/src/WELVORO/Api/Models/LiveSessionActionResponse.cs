/*
 * Reply to a live session action: the session and action it concerned, separate accepted and
 * success flags, and a message.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// Reply to a live session action.
/// </summary>
public sealed class LiveSessionActionResponse
{
    public string? SessionId { get; init; }
    public string? ActionId { get; init; }
    public string? Action { get; init; }
    public bool Accepted { get; init; }
    public bool IsSuccess { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Nullable, so a reply can leave this unset, which stays distinct from an explicit false.
    /// </summary>
    public bool? FleetEntryGuardApplied { get; init; }
}
