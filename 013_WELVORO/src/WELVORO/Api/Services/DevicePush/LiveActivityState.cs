namespace WELVORO.Api.Services.DevicePush;

/// <summary>
/// The content state of a symbol's Live Activity: the open profit text and whether it is a loss,
/// the positions line, the last price and the status; Ended closes the activity, which the device
/// dismisses at DismissalEpochSeconds.
/// </summary>
public sealed record LiveActivityState(
    string Pnl, bool Losing, string Positions, string Price, string Status)
{
    public bool Ended { get; init; }
    public long? DismissalEpochSeconds { get; init; }
}
