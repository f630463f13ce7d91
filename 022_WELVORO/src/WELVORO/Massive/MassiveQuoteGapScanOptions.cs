namespace WELVORO.Massive;

/// <summary>
/// Configures a complete quote-observation monitoring scan.
/// </summary>
/// <param name="StartUtc">Optional start of the monitored interval.</param>
/// <param name="EndUtc">Optional end of the monitored interval.</param>
/// <param name="ThresholdSeconds">Minimum retained-observation silence to report.</param>
public sealed record MassiveQuoteGapScanOptions(
    DateTime? StartUtc = null,
    DateTime? EndUtc = null,
    decimal ThresholdSeconds = 60m);
