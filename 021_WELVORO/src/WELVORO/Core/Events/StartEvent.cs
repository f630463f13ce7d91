/*
 * Event record carrying only the timestamp it passes to EngineEvent.
 */
namespace WELVORO.Core.Events;

public sealed record StartEvent(DateTime Timestamp) : EngineEvent(Timestamp);
