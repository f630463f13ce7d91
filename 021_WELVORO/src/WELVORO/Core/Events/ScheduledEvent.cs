/*
 * Event record holding a name and Action callback, timestamped through EngineEvent.
 */
namespace WELVORO.Core.Events;

public sealed record ScheduledEvent(
    string Name,
    DateTime Timestamp,
    Action Callback
) : EngineEvent(Timestamp);
