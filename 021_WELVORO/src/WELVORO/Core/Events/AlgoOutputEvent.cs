/*
 * Immutable event carrying one output message, its level and an optional source, timestamped
 * through the base record.
 */
namespace WELVORO.Core.Events;

public sealed record AlgoOutputEvent : EngineEvent
{
    public AlgoOutputEvent(DateTime Timestamp, string Message, AlgoOutputLevel Level, string? Source = null)
        : base(Timestamp)
    {
        this.Message = Message;
        this.Level = Level;
        this.Source = Source;
    }

    public string Message { get; init; }

    public AlgoOutputLevel Level { get; init; }

    public string? Source { get; init; }

    /// <summary>
    /// Enables positional unpacking of all four values, with Timestamp read from the base record.
    /// </summary>
    public void Deconstruct(out DateTime Timestamp, out string Message, out AlgoOutputLevel Level, out string? Source)
    {
        Timestamp = this.Timestamp;
        Message = this.Message;
        Level = this.Level;
        Source = this.Source;
    }
}
