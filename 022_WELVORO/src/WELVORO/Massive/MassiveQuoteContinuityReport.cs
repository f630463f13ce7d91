namespace WELVORO.Massive;

/// <summary>
/// Reports the longest no-observation intervals in an existing quote archive,
/// including intervals before the first and after the last observation.
/// </summary>
public sealed record MassiveQuoteContinuityReport(
  DateTime StartUtc,
  DateTime EndUtc,
  decimal ThresholdSeconds,
  long Observations,
  long IntervalsExceedingThreshold,
  long LargestNoObservationIntervalNanoseconds,
  bool ExamplesTruncated,
  IReadOnlyList<MassiveQuoteObservationGap> Examples
) {
  /// <summary>
  /// Both texts come from shared resource messages called without arguments, so they never reflect
  /// this report's own values.
  /// </summary>
  public string MarketContinuity => Resources.Messages.Hv();

  public string Interpretation => Resources.Messages.HW();
}
