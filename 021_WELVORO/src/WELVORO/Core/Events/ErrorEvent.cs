/*
 * Wraps an exception as a timestamped event, with optional text telling where it arose.
 */
namespace WELVORO.Core.Events;

public sealed record ErrorEvent : EngineEvent
{
    /// <summary>
    /// Exception is stored as passed; only Context defaults to null.
    /// </summary>
    public ErrorEvent(DateTime Timestamp, Exception Exception, string? Context = null)
        : base(Timestamp)
    {
        this.Exception = Exception;
        this.Context = Context;
    }

    public Exception Exception { get; init; }

    public string? Context { get; init; }

    public void Deconstruct(out DateTime Timestamp, out Exception Exception, out string? Context)
    {
        Timestamp = this.Timestamp;
        Exception = this.Exception;
        Context = this.Context;
    }
}
