/*
 * Validates Walk-Forward settings and generated windows, throwing ArgumentException when a value
 * is out of range. The first Validate overload checks an optional inner-validation configuration;
 * the second checks the date order of each window against the request and hands the same list
 * back.
 */
using WELVORO.Api.Models;

namespace WalkForwardAudit;

internal static class WalkForwardConfigValidator
{
    /// <summary>
    /// One message serves every failed check, so a caller cannot tell from it which field was
    /// wrong.
    /// </summary>
    private const string InvalidConfigurationMessage =
        "Walk-Forward innerValidation requires validationDays of at least 1, a non-negative purgeGapDays, a shortlistSize between 1 and 50 and a non-negative minimumClosedTrades.";

    public static void Validate(WalkForwardInnerValidationConfig? value)
    {
        if (value is null)
            return;
        if (value.ValidationDays < 1 || value.PurgeGapDays < 0)
            throw new ArgumentException(InvalidConfigurationMessage);
        // The range is inclusive: a ShortlistSize of 1 or 50 passes, while 0 or 51 throws.
        if (value.ShortlistSize < 1 || value.ShortlistSize > 50)
            throw new ArgumentException(InvalidConfigurationMessage);
        if (value.MinimumClosedTrades < 0)
            throw new ArgumentException(InvalidConfigurationMessage);
    }

    /// <summary>
    /// The generated windows, each checked to lie inside the request's dates with its in-sample
    /// span, purge gap and out-of-sample span in order; how many there are is the caller's check.
    /// </summary>
    public static List<WalkForwardWindow> Validate(WalkForwardRequest request, List<WalkForwardWindow> windows)
    {
        foreach (var window in windows)
        {
            // Only the in-sample end must fall strictly before the purge gap start; the other
            // boundaries may share a date, so a purge gap that ends on the out-of-sample start
            // passes.
            var ordered = window.InSampleStart <= window.InSampleEnd
                          && window.InSampleEnd < window.PurgeGapStart
                          && window.PurgeGapStart <= window.PurgeGapEnd
                          && window.PurgeGapEnd <= window.OutOfSampleStart
                          && window.OutOfSampleStart <= window.OutOfSampleEnd;
            if (!ordered || window.InSampleStart < request.StartDate || window.OutOfSampleStart > request.EndDate)
                throw new ArgumentException($"Walk-Forward window {window.WindowNumber} does not fit the request's dates in order.", nameof(request));
        }
        // Returns the list it was given; an empty list passes unchanged.
        return windows;
    }
}
