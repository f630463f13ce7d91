namespace WELVORO.Api.Services.DevicePush;

/// Push readiness as reported to the native client, so it can tell the user that
/// push is unavailable instead of failing silently.
public sealed record DevicePushStatusResponse(
    bool ReadyToPush,
    bool ApnsBypass,
    DevicePushFirebaseOptions? Firebase,
    bool FcmReady,
    string FcmReason,
    IReadOnlyList<string> Gaps);
