/*
 * Event marking an end, stamped with a time and an optional reason that stays null when omitted.
 */
namespace WELVORO.Core.Events;

public sealed record EndEvent : EngineEvent
{
    public EndEvent(DateTime Timestamp, string? Reason = null)
        : base(Timestamp)
    {
        this.Reason = Reason;
    }

    public string? Reason { get; init; }

    public void Deconstruct(out DateTime Timestamp, out string? Reason)
    {
        Timestamp = this.Timestamp;
        Reason = this.Reason;
    }
}
