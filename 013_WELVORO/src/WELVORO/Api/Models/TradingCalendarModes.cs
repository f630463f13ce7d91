namespace WELVORO.Api.Models;

/// <summary>How a market's calendar is kept: generated automatically, from a required rule set, or from an external file.</summary>
public static class TradingCalendarModes
{
    public const string Automatic = "automatic";
    public const string RulesetRequired = "ruleset_required";
    public const string External = "external";
}
