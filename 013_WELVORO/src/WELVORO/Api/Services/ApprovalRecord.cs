namespace Backtesting;

/// <summary>
/// A refused order that the user may send anyway (LiveTradingService's ApprovalsByRequestId):
/// its id, and the message it was withdrawn with once withdrawn, both read under its gate.
/// </summary>
public sealed class ApprovalRecord(string id)
{
    public string Id { get; } = id;

    public object Gate { get; } = new();

    public string? WithdrawnMessage { get; set; }
}
