/*
 * Measures gaps between quote timestamps (Unix nanoseconds) inside a UTC window of one day,
 * including the lead-in from the window start and the tail to the window end. Callers pass each
 * timestamp to RecordObservation in ascending order, then call BuildReport once. Running counts,
 * the largest gap and the longest gaps above the threshold are kept as shared state.
 */
namespace Archive {

  internal sealed class MassiveQuoteGapScanner {
    private const int MaxExamples = 16;
    private readonly DateTime startUtc;
    private readonly DateTime endUtc;
    private readonly long startNanoseconds;
    private readonly long endNanoseconds;
    private readonly decimal thresholdSeconds;
    private readonly decimal thresholdNanoseconds;
    private readonly List<WELVORO.Massive.MassiveQuoteObservationGap> examples = new();
    private long? lastObservation;
    private long observations;
    private long intervalsExceedingThreshold;
    private long largestInterval;

    internal MassiveQuoteGapScanner(DateTime day, WELVORO.Massive.MassiveQuoteGapScanOptions options) {
      // Without options, the window is the whole day [day, day+1) and the threshold is 60 seconds.
      options ??= new WELVORO.Massive.MassiveQuoteGapScanOptions(null, null, 60m);
      startUtc=options.StartUtc??day;
      endUtc=options.EndUtc??day.AddDays(1);
      if(startUtc.Kind!=DateTimeKind.Utc||endUtc.Kind!=DateTimeKind.Utc||startUtc<day||endUtc>day.AddDays(1)||endUtc<=startUtc||options.ThresholdSeconds<=0m||options.ThresholdSeconds>86400m)
        throw new ArgumentException("The UTC quote-gap scan window must be inside its UTC day and the threshold must be within one day.");
      startNanoseconds=WELVORO.Massive.MassiveQuoteArchive.ToUnixNanoseconds(startUtc);
      endNanoseconds=WELVORO.Massive.MassiveQuoteArchive.ToUnixNanoseconds(endUtc);
      thresholdSeconds=options.ThresholdSeconds;
      thresholdNanoseconds=thresholdSeconds*1000000000m;
    }
    internal void RecordObservation(long timestamp) {
      // Timestamps outside the half-open window [start, end) are ignored and leave lastObservation
      // unchanged.
      if(timestamp>=startNanoseconds) {
        if(timestamp<endNanoseconds) {
          string what=lastObservation is null?"(first observation)":"(final observation)";
          RecordGap(what,lastObservation??startNanoseconds,timestamp);
          lastObservation=timestamp;
          observations++;
        }
      }
    }
    internal WELVORO.Massive.MassiveQuoteContinuityReport BuildReport() {
      // Closes the trailing interval up to the window end, or the whole window if nothing was
      // seen; a second call would count that interval again.
      RecordGap(lastObservation is null?"(full window without quote observations)":"(final no-observation interval)",lastObservation??startNanoseconds,endNanoseconds);
      return new(startUtc,endUtc,thresholdSeconds,observations,intervalsExceedingThreshold,largestInterval,intervalsExceedingThreshold>examples.Count,examples.ToArray());
    }
    private void RecordGap(string label,long from,long to) {
      long duration=to-from;
      if(duration<0)
        throw new System.IO.InvalidDataException("Quote observations are not time-ordered.");
      // The largest interval is updated for every gap, even those at or below the threshold.
      largestInterval=Math.Max(largestInterval,duration);
      // Only gaps strictly longer than the threshold count: at 60 s, a gap of exactly
      // 60,000,000,000 ns is skipped.
      if(duration<=thresholdNanoseconds)
        return;
      intervalsExceedingThreshold++;
      var gap=new WELVORO.Massive.MassiveQuoteObservationGap(label,from.ToString(System.Globalization.CultureInfo.InvariantCulture),to.ToString(System.Globalization.CultureInfo.InvariantCulture),duration);
      // Examples stay sorted longest first, and a new gap goes before the first shorter one, so
      // ties keep arrival order; beyond 16 entries the shortest is dropped.
      int index=examples.FindIndex(existing=>existing.DurationNanoseconds<duration);
      if(index<0) {
        index=examples.Count;
        if(index>=MaxExamples)
          return;
      }
      examples.Insert(index,gap);
      if(examples.Count>MaxExamples)
        examples.RemoveAt(MaxExamples);
    }
  }
}
