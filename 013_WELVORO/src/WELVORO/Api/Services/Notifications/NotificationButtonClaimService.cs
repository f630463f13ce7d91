using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// The result of attempting to claim a one-use button.
/// </summary>
public sealed record ClaimedNotificationAction(
    NotificationClaimKind Kind,
    string Message,
    string ActionToken,
    string? ActionLabel,
    string ActionKind,
    string? ProviderType,
    string? Payload,
    IReadOnlyDictionary<string, object?>? Params,
    bool HasParams,
    string? ClaimedWord,
    string? ResultMessage,
    bool Presses)
{
    /// <summary>The alert the claimed button was sent with.</summary>
    public string? AlertId { get; init; }
    /// <summary>The configurator reply the button runs, and the word it was pressed with.</summary>
    public string? ActionId { get; init; }
    public string? ActionWord { get; init; }
    /// <summary>Where the action runs: the live session, its instance and its account.</summary>
    public string? TargetSessionId { get; init; }
    public string? TargetInstanceKey { get; init; }
    public string? TargetAccountKey { get; init; }

    /// <summary>
    /// Result when no live button matches: the token is empty, the kind falls back to
    /// "notificationAcknowledged", no params are carried and Presses is false, so only Kind and the
    /// two messages tell this apart from Expired.
    /// </summary>
    public static ClaimedNotificationAction Missing() =>
        new(NotificationClaimKind.Missing, "No active member notification button matched this action.",
            string.Empty, null, "notificationAcknowledged", null, null, null, false, null, "This action was no longer active.", false);

    /// <summary>
    /// Same empty shape as Missing. ResultMessage stays non-null here too, so callers still have
    /// text to show after a failed claim.
    /// </summary>
    public static ClaimedNotificationAction Expired() =>
        new(NotificationClaimKind.Expired, "This notification action has expired.",
            string.Empty, null, "notificationAcknowledged", null, null, null, false, null, "This action had expired.", false);
}

/// <summary>
/// One press by one member: who pressed what and when.
/// </summary>
public sealed record NotificationPressRecord(
    DateTime PressedAtUtc,
    string MemberUserId,
    string MemberDisplayName,
    string ActionKind,
    string? ClaimedWord,
    string? ResultMessage)
{
    /// <summary>What the press came to.</summary>
    public string? Outcome { get; init; }
}

/// <summary>
/// The in-memory state of a one-use button.
/// </summary>
public sealed record NotificationButtonState(
    string ActionToken,
    string ActionKind,
    string? StateJson,
    DateTime IssuedAtUtc,
    DateTime? ExpiresAtUtc,
    string? ProviderType,
    string? BackendAccountId,
    List<NotificationPressRecord> Presses)
{
    /// <summary>The button's status, the word it was claimed with and the message its action left.</summary>
    public string? Status { get; init; }
    public string? ClaimedWord { get; init; }
    public string? ResultMessage { get; init; }
}

/// <summary>
/// The claim that scopes an action on a cross-account alert.
/// </summary>
public sealed record CrossAccountAlertClaim(
    CrossAccountClaimKind Kind,
    string Message,
    string ActionToken,
    string? ActionLabel,
    string ActionKind,
    string? ProviderType,
    string? Payload,
    IReadOnlyDictionary<string, object?>? Params,
    bool HasParams);
