using WELVORO.Data.Consolidation;

namespace WELVORO.Core.Models;

/// <summary>The UTC period of this timeframe that holds a time: where it starts and where it ends.</summary>
public readonly partial struct Timeframe
{
    /// <summary>The start of the UTC period that holds the time.</summary>
    public DateTime FromString(DateTime timestampUtc) => BarPeriodAlignment.Utc.GetPeriodStart(this, timestampUtc);

    /// <summary>The end (exclusive) of the UTC period that holds the time.</summary>
    public DateTime UpToString(DateTime timestampUtc) => BarPeriodAlignment.Utc.GetPeriodEnd(this, FromString(timestampUtc));
}
