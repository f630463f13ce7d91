namespace WELVORO.Api.Models;

/// <summary>The platform's futures auto-roll settings: the default, and an execution time by symbol.</summary>
public sealed record FuturesRollSettingsDto
{
    public string AutoRollDefault { get; init; } = "auto_off";

    public Dictionary<string, string> AutoRollExecutionTimes { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
