/*
 * Status strings for a market's calendar. Each one pairs a mode (automatic, ruleset or external)
 * with that mode's state: current or stale, active, pending or missing.
 */
namespace WELVORO.Api.Models;

/// <summary>Where a market's calendar stands, by mode.</summary>
public static class TradingCalendarStatuses
{
    public const string AutomaticCurrent = "automatic_current";
    public const string AutomaticStale = "automatic_stale";
    public const string RulesetActive = "ruleset_active";
    public const string RulesetPending = "ruleset_pending";
    public const string RulesetMissing = "ruleset_missing";
    public const string ExternalActive = "external_active";
    public const string ExternalMissing = "external_missing";
}
