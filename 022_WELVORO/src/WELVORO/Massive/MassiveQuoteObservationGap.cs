namespace WELVORO.Massive;

/// <summary>
/// Represents one silent quote observation interval for an instrument.
/// </summary>
/// <param name="Kind">The silent-interval classification.</param>
/// <param name="StartNanoseconds">The retained observation starting the gap, or a scan-boundary sentinel.</param>
/// <param name="EndNanoseconds">The retained observation ending the gap, or a scan-boundary sentinel.</param>
/// <param name="DurationNanoseconds">The exact interval length.</param>
public sealed record MassiveQuoteObservationGap(
    string Kind,
    string StartNanoseconds,
    string EndNanoseconds,
    long DurationNanoseconds);
