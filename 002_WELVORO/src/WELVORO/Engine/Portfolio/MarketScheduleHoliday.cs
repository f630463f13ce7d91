using System;
using System.Text.Json.Serialization;

namespace WELVORO.Engine.Portfolio;

/// <summary>
/// Immutable holiday entry of a market schedule.
/// </summary>
public sealed record MarketScheduleHoliday(
    DateOnly Date,
    bool FullDay,
    int? ClosedFromSecond,
    int? ClosedToSecond,
    string TimeZoneId,
    string Name
);
