namespace WELVORO.Api.Models;

/// <summary>A playback command for a manual-forward session (the body of its playback route).</summary>
public sealed record ManualForwardPlaybackCommand;
