namespace WELVORO.Api.Services.Notifications;

/// <summary>What claiming a one-use notification button found.</summary>
public enum NotificationClaimKind
{
    Action,
    Missing,
    Expired,
    AlreadyUsed,
    StillActive
}

/// <summary>What claiming an action on a cross-account alert found.</summary>
public enum CrossAccountClaimKind
{
    Action,
    Missing,
    Expired
}
