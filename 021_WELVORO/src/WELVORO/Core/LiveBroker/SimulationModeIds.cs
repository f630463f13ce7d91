/*
 * Turns a simulation execution mode string into one of three lowercase ids, so " Replay " yields
 * "replay", and throws for anything else.
 */
namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Simulation execution mode identifiers.
/// </summary>
public static class SimulationModeIds
{
    public const string Deterministic = "deterministic";
    public const string Random = "random";
    public const string Replay = "replay";

    public static string Normalize(string? mode)
    {
        // The constants are already lowercase, so lowercasing first lets any casing match them;
        // null stays null and falls to the throw.
        var normalized = mode?.Trim().ToLowerInvariant();
        return normalized switch
        {
            Deterministic => Deterministic,
            Random => Random,
            Replay => Replay,
            _ => throw new ArgumentException(
                $"Unsupported simulation mode '{mode}'. Valid modes are '{Deterministic}', '{Random}', and '{Replay}'.",
                nameof(mode))
        };
    }
}
