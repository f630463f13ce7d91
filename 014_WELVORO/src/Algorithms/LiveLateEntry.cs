/*
 * Defines the advisory late-entry quote an algorithm returns and helpers that read late-entry
 * values from a manual-action request's parameters. Every value is converted to text with the
 * invariant culture and parsed back, so results do not depend on machine locale.
 */
using System.Globalization;

namespace WELVORO.Algorithms;

/// <summary>Advisory late-entry quote supplied by an algorithm. One-shot, not persisted VTZ context.</summary>
public sealed record LiveLateEntryQuote
{
    public bool Available { get; init; }
    public string? Reason { get; init; }
    public string Direction { get; init; } = string.Empty;
    public decimal EntryPrice { get; init; }
    public decimal StopLoss { get; init; }
    public decimal TakeProfit { get; init; }
    public string? StopBasis { get; init; }
    public string? TargetBasis { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Only Reason is set; Direction stays empty and prices stay zero.
    /// </summary>
    public static LiveLateEntryQuote Unavailable(string reason) => new() { Available = false, Reason = reason };
}

/// <summary>Optional late-entry extension. The host never dispatches unless all gates accept a valid quote.</summary>
public interface ILiveLateEntryAlgorithm : ILiveManualActionAlgorithm
{
    LiveLateEntryQuote QuoteLateEntry(LiveManualActionRequest request);
}

/// <summary>Wire parameters passed to late-entry dry-run and dispatch.</summary>
public static class LiveLateEntryParameters
{
    public const string LateEntry = "lateEntry";
    public const string Bid = "currentBid";
    public const string Ask = "currentAsk";
    public const string AlertDirection = "alertDirection";

    /// <summary>
    /// A boxed true and the string "True" both count; a missing key or unparseable text gives
    /// false.
    /// </summary>
    public static bool IsLateEntry(LiveManualActionRequest request) =>
        request.Parameters.TryGetValue(LateEntry, out var value) && bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var parsed) && parsed;

    /// <summary>
    /// Missing, unparseable, zero or negative values all give null. NumberStyles.Float accepts
    /// "1.2e3" but rejects thousands separators.
    /// </summary>
    public static decimal? Price(LiveManualActionRequest request, string name) =>
        request.Parameters.TryGetValue(name, out var value) && decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed > 0m ? parsed : null;

    public static string? Direction(LiveManualActionRequest request)
    {
        // "direction" is tried first; if its value is not a recognised alias, alertDirection is
        // still checked.
        foreach (var key in new[] { "direction", AlertDirection })
            if (request.Parameters.TryGetValue(key, out var value))
            {
                var text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim().ToUpperInvariant();
                if (text is "BUY" or "LONG") return "BUY";
                if (text is "SELL" or "SHORT") return "SELL";
            }
        return null;
    }

    /// <summary>Current executable side price for the requested direction; decision.Entry is chart truth, not dispatch price.</summary>
    public static decimal EntryPrice(LiveManualActionRequest request, string direction, decimal fallback)
    {
        // BUY reads the ask and any other direction reads the bid; a missing or non-positive side
        // price falls back to the caller's value.
        var side = direction == "BUY" ? Price(request, Ask) : Price(request, Bid);
        return side ?? fallback;
    }
}
