/*
 * Timestamped progress snapshot holding a percentage next to raw bar counts.
 */
namespace WELVORO.Core.Events;

public sealed record ProgressEvent : EngineEvent
{
    /// <summary>
    /// Values are stored as passed; nothing derives ProgressPercent from the bar counts or checks
    /// they agree, so a zero TotalBars is accepted.
    /// </summary>
    public ProgressEvent(DateTime Timestamp, double ProgressPercent, int BarsProcessed, int TotalBars)
        : base(Timestamp)
    {
        this.ProgressPercent = ProgressPercent;
        this.BarsProcessed = BarsProcessed;
        this.TotalBars = TotalBars;
    }

    public double ProgressPercent { get; init; }

    public int BarsProcessed { get; init; }

    public int TotalBars { get; init; }

    public void Deconstruct(out DateTime Timestamp, out double ProgressPercent, out int BarsProcessed, out int TotalBars)
    {
        Timestamp = this.Timestamp;
        ProgressPercent = this.ProgressPercent;
        BarsProcessed = this.BarsProcessed;
        TotalBars = this.TotalBars;
    }
}
