namespace WELVORO.Core.Events;

/// <summary>
/// Base type for engine events.
/// </summary>
/// <remarks>
/// Records give value equality and immutability.
/// </remarks>
public abstract record EngineEvent(DateTime Timestamp);
