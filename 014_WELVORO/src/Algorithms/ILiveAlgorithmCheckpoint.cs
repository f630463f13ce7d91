namespace WELVORO.Algorithms;

/// <summary>
/// Optional versioned operational checkpoint for an algorithm. A non-empty result
/// is persisted by the host supervisor and offered back through
/// <see cref="RestoreCheckpoint"/> after recovery and after
/// reported data-boundary recovery. Return <see langword="null"/> for no checkpoint.
/// Checkpoints must not contain passwords, tokens, account identifiers, or raw market ticks.
/// </summary>
public interface ILiveAlgorithmCheckpoint
{
    /// <summary>Stable owner-specific schema identifier; it must not contain credentials.</summary>
    string CheckpointSchema { get; }

    /// <summary>
    /// The host persists a non-null result, so it must exclude credentials, account identifiers and
    /// raw ticks.
    /// </summary>
    string? CaptureCheckpoint();

    /// <summary>
    /// Called after recovery and again after data-boundary recovery, so restoring may happen more
    /// than once.
    /// </summary>
    void RestoreCheckpoint(string stateJson);
}
