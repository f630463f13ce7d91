using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

/// <summary>How positions still open at the end of a run are handled, as a request carries it.</summary>
public sealed record BacktestTerminalPositionHandlingRequest
{
    public int SchemaVersion { get; init; } = 1;
    public string Mode { get; init; } = TerminalPositionHandling.LegacyMode;

    public TerminalPositionHandling ToCore()
    {
        var handling = new TerminalPositionHandling { SchemaVersion = SchemaVersion, Mode = Mode };
        handling.Validate();
        return handling;
    }
}
