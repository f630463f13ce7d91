namespace WELVORO.Api.Models;

/// <summary>How a live session restarts from its saved request: resuming its state, or not at all (None).</summary>
public enum LiveRecoveryMode
{
    Resume,
    None,
}
