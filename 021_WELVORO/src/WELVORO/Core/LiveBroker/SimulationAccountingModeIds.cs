/*
 * Maps a caller-supplied accounting mode to one of two canonical spellings, accepting any letter
 * case and surrounding whitespace, and throws for anything else, including null.
 */
namespace WELVORO.Core.LiveBroker;

public static class SimulationAccountingModeIds
{
    public const string Netting = "Netting";
    public const string Hedging = "Hedging";

    public static string Normalize(string? mode)
    {
        var normalized = mode?.Trim();
        if (string.Equals(normalized, Hedging, StringComparison.OrdinalIgnoreCase))
            return Hedging;

        if (string.Equals(normalized, Netting, StringComparison.OrdinalIgnoreCase))
            return Netting;

        // Null, blank and unknown input all end here, and the message shows the raw argument.
        throw new ArgumentException(
            $"Unsupported simulation accounting mode '{mode}'. Valid modes are '{Netting}' and '{Hedging}'.",
            nameof(mode));
    }
}
