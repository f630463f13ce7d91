/*
 * Immutable record describing one simulated order and its queue position.
 */
namespace WELVORO.Simulation;


/// <summary>
/// Record equality compares all six fields by value.
/// </summary>
public sealed record SimulationOrderQueuePosition(
    long OrderId,
    long SymbolId,
    bool IsBuy,
    decimal Price,
    long Size,
    long QueueAhead);
