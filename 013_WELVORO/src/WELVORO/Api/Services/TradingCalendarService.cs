/*
 * Decides whether a market's automated calendar needs regenerating and maps a calendar mode and
 * its available inputs to a status constant. Staleness depends on the generated calendar file
 * covering the requested dates, holding sessions, and having been generated within the last 20
 * hours.
 */
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using System.Text.Json;

namespace WELVORO.Api.Services;

public sealed partial class TradingCalendarService
{
    public const string DefaultMarket = "XNYS";

    private static readonly JsonSerializerOptions AutomationStatusJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// Shares the same options instance, so calendar files and status files both use camelCase
    /// names and indented output.
    /// </summary>
    private static readonly JsonSerializerOptions CalendarFileOptions = AutomationStatusJsonOptions;

    private static readonly TimeSpan AutomationFreshness = TimeSpan.FromHours(20);

    private readonly ILogger<TradingCalendarService> _logger;
    private readonly UsEquityTradingCalendarGenerator _generator;

    private readonly TradingCalendarRuleSets _ruleSets;
    private readonly string _automationStatusPath;
    private readonly string _automatedCalendarDirectory;
    private readonly string _otherCalendarDirectory;
    private readonly string _externalCalendarDirectory;

    private bool IsAutomatedCalendarStale(string market, DateOnly startDate, DateOnly endDate)
    {
        var generated = ReadAutomatedCalendarFile(market);
        var status = ReadAutomationStatus(market);
        if (generated is null)
        {
            return true;
        }

        // The file must span the whole requested range and hold at least one session; a partial or
        // empty calendar counts as stale.
        if (generated.CoverageStart > startDate || generated.CoverageEnd < endDate || generated.Sessions.Count == 0)
        {
            return true;
        }

        // A file without its own timestamp falls back to the status record's generation time; if
        // neither exists the calendar is treated as stale.
        var freshnessAnchor = generated.GeneratedAtUtc == default
            ? status.AutomatedGeneratedAtUtc
            : generated.GeneratedAtUtc;

        if (!freshnessAnchor.HasValue)
        {
            return true;
        }

        return DateTime.UtcNow - freshnessAnchor.Value > AutomationFreshness;
    }

    private static string ResolveStatus(string mode, bool hasRuleSet, bool hasCalendarFile, bool isAutomatedStale)
    {
        // Arms are tried in order, so the most specific case for each mode must come first; any
        // mode other than RulesetRequired or External falls through to the automatic statuses.
        return mode switch
        {
            TradingCalendarModes.RulesetRequired when hasRuleSet && hasCalendarFile => TradingCalendarStatuses.RulesetActive,
            TradingCalendarModes.RulesetRequired when hasRuleSet => TradingCalendarStatuses.RulesetPending,
            TradingCalendarModes.RulesetRequired => TradingCalendarStatuses.RulesetMissing,
            TradingCalendarModes.External when hasCalendarFile => TradingCalendarStatuses.ExternalActive,
            TradingCalendarModes.External => TradingCalendarStatuses.ExternalMissing,
            _ when isAutomatedStale => TradingCalendarStatuses.AutomaticStale,
            _ => TradingCalendarStatuses.AutomaticCurrent
        };
    }
}
