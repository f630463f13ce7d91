using System.Text.Json;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// Trading calendars of the markets that <see cref="TradingCalendarRuleSets"/> knows, kept under
/// <c>&lt;data folder&gt;/trading-calendars</c>: generated calendars in <c>automated/</c>, the
/// automation status in <c>automation-status.json</c>, other and external calendars beside them.
/// </summary>
public sealed partial class TradingCalendarService
{
    public TradingCalendarService(WelvoroConfiguration configuration, ILogger<TradingCalendarService> logger)
    {
        _logger = logger;
        _generator = new UsEquityTradingCalendarGenerator();
        _ruleSets = new TradingCalendarRuleSets(configuration.DataFolder, _generator);
        var root = Path.Combine(configuration.DataFolder, "trading-calendars");
        _automationStatusPath = Path.Combine(root, "automation-status.json");
        _automatedCalendarDirectory = Path.Combine(root, "automated");
        _otherCalendarDirectory = Path.Combine(root, "other");
        _externalCalendarDirectory = Path.Combine(root, "external");
    }

    /// <summary>
    /// The days of a market from <paramref name="startDate"/> to <paramref name="endDate"/>, both
    /// included; weekends only when asked. A day with a session is a business day with the sessions
    /// of its rule set; any other day is closed.
    /// </summary>
    public TradingCalendarRangeResponse GetRange(DateOnly startDate, DateOnly endDate, string market, bool includeWeekends)
    {
        if (endDate < startDate)
            throw new ArgumentException("The end date is before the start date.");
        var normalized = (market ?? string.Empty).Trim().ToUpperInvariant();
        var ruleSet = _ruleSets.Find(normalized)
            ?? throw new ArgumentException($"No trading calendar is known for market '{market}'.");
        var sessions = ruleSet.Generate(startDate, endDate).Sessions.ToDictionary(session => session.Date);
        var days = new List<TradingCalendarDayDto>();
        for (var date = startDate; date <= endDate; date = date.AddDays(1))
        {
            if (sessions.TryGetValue(date, out var session))
            {
                days.Add(new TradingCalendarDayDto(date, true, session.IsEarlyClose,
                    TradingCalendarAcceptabilityStatuses.GloballyAcceptable,
                    ruleSet.BuildSessions(date, session.OpenTime, session.CloseTime, session.IsEarlyClose)));
            }
            else if (includeWeekends || date.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
            {
                days.Add(new TradingCalendarDayDto(date, false, false, TradingCalendarAcceptabilityStatuses.Closed, []));
            }
        }

        return new TradingCalendarRangeResponse(normalized, startDate, endDate, days);
    }

    /// <summary>
    /// Whether a generated calendar of the market is stored, and the dates it covers; a market
    /// without one, or whose file holds no sessions, is not ready.
    /// </summary>
    public TradingCalendarStatusResponse GetStatus(string market)
    {
        var normalized = (market ?? string.Empty).Trim().ToUpperInvariant();
        var generated = ReadAutomatedCalendarFile(normalized);
        return generated is null || generated.Sessions.Count == 0
            ? new TradingCalendarStatusResponse(normalized, false, null, null)
            : new TradingCalendarStatusResponse(normalized, true, generated.CoverageStart, generated.CoverageEnd);
    }

    private TradingCalendarAutomatedCalendarFile? ReadAutomatedCalendarFile(string market)
    {
        var path = Path.Combine(_automatedCalendarDirectory, market + ".json");
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<TradingCalendarAutomatedCalendarFile>(File.ReadAllText(path), CalendarFileOptions)
                : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            _logger.LogWarning("Generated trading calendar {Path} could not be read: {Message}", path, exception.Message);
            return null;
        }
    }

    /// <summary>The automation status of a market; an empty record when none is stored.</summary>
    private TradingCalendarAutomationStatusRecord ReadAutomationStatus(string market)
    {
        try
        {
            if (!File.Exists(_automationStatusPath))
                return new TradingCalendarAutomationStatusRecord();
            var statuses = JsonSerializer.Deserialize<Dictionary<string, TradingCalendarAutomationStatusRecord>>(
                File.ReadAllText(_automationStatusPath), AutomationStatusJsonOptions);
            return statuses is not null && statuses.TryGetValue(market, out var status) ? status : new TradingCalendarAutomationStatusRecord();
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            _logger.LogWarning("Trading calendar automation status could not be read: {Message}", exception.Message);
            return new TradingCalendarAutomationStatusRecord();
        }
    }
}
