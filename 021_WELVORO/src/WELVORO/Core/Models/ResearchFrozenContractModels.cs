/*
 * Two JSON-bound records describe how a frozen research contract values percentage swaps and
 * settles positions still open when the source evidence ends. Deserialization requires every
 * property and rejects unknown members; Validate then demands schema version 1 and known string
 * values, throwing ArgumentException otherwise. Each record offers a Legacy instance and a
 * computed flag left out of JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace WELVORO.Core.Models;

/// <summary>
/// Runtime interpretation of historical percentage-swap valuation.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PercentageSwapValuation
{
    public const string LegacyTiming =
        "LastObservedAtScheduledRollover";
    public const string ObservationTiming =
        "FirstSubsequentValidRecordedQuote";

    /// <summary>
    /// Validate checks timing and basis independently, so it also accepts mixes such as legacy
    /// timing with RecordedQuoteMid.
    /// </summary>
    public static PercentageSwapValuation Legacy { get; } = new()
    {
        SchemaVersion = 1,
        PriceTiming = LegacyTiming,
        PriceBasis = "LastSelectedTimeframeOpenMid"
    };

    [JsonRequired]
    public int SchemaVersion { get; init; }

    [JsonRequired]
    public string PriceTiming { get; init; } = string.Empty;

    [JsonRequired]
    public string PriceBasis { get; init; } = string.Empty;

    /// <summary>
    /// This is an exact, case-sensitive comparison, so a differently cased value gives false here
    /// and also fails Validate.
    /// </summary>
    [JsonIgnore]
    public bool IsObservationPriced =>
        PriceTiming == ObservationTiming;

    public void Validate()
    {
        if (SchemaVersion != 1
            || (PriceTiming != LegacyTiming
                && PriceTiming != ObservationTiming)
            || (PriceBasis != "LastSelectedTimeframeOpenMid"
                && PriceBasis != "RecordedQuoteMid"))
            throw new ArgumentException(
                "Frozen percentage swap valuation is invalid.");
    }
}

/// <summary>
/// Runtime interpretation of terminal positions at the end of the source
/// evidence.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record TerminalPositionHandling
{
    public const string LegacyMode =
        "LegacyCloseAtRequestedEnd";
    public const string MarkOpenMode =
        "MarkOpenAtLastRecordedQuote";

    public static TerminalPositionHandling Legacy { get; } = new()
    {
        SchemaVersion = 1,
        Mode = LegacyMode
    };

    [JsonRequired]
    public int SchemaVersion { get; init; }

    [JsonRequired]
    public string Mode { get; init; } = string.Empty;

    [JsonIgnore]
    public bool MarksOpen => Mode == MarkOpenMode;

    public void Validate()
    {
        // Any other mode, including the empty default, leaves this false, so Validate throws.
        bool recognized = false;
        switch (Mode)
        {
            case LegacyMode:
            case MarkOpenMode:
                recognized = true;
                break;
        }

        if (SchemaVersion != 1 || !recognized)
            throw new ArgumentException(
                "Frozen terminal position handling is invalid.");
    }
}
