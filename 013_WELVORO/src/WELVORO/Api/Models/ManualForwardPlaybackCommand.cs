namespace WELVORO.Api.Models;

/// <summary>A playback change: Command is play, pause, step or speed; Speed goes with speed, Steps with step.</summary>
public sealed record ManualForwardPlaybackCommand
{
    public string Command { get; init; } = string.Empty;
    public double? Speed { get; init; }
    public int? Steps { get; init; }
}
