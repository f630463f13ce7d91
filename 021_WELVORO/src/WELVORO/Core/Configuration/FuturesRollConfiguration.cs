/*
 * Holds futures auto-roll settings: a default mode plus per-root execution-time entries, seeded
 * for six roots.
 */
namespace WELVORO.Core.Configuration;

public sealed class FuturesRollConfiguration
{
    public string AutoRollDefault { get; set; } = "auto_off";

    public Dictionary<string, string> AutoRollExecutionTimes { get; set; } = CreateDefaultExecutionTimes();

    public static Dictionary<string, string> CreateDefaultExecutionTimes()
    {
        // Keys ignore case, so "es" finds "ES", and each call builds a new dictionary, so
        // instances never share one.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ES"] = "USE_CONTRACT_WINDOW",
            ["NQ"] = "USE_CONTRACT_WINDOW",
            ["CL"] = "USE_CONTRACT_WINDOW",
            ["MCL"] = "USE_CONTRACT_WINDOW",
            ["GC"] = "USE_CONTRACT_WINDOW",
            ["MGC"] = "USE_CONTRACT_WINDOW"
        };
    }
}
