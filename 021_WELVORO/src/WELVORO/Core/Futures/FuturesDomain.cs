/*
 * Defines the vocabulary for futures handling: string kinds for upcoming contract events, and
 * enums for CME product groups, holiday closure kinds, continuous-contract price and adjustment
 * modes, product families, auto-roll settings and where they came from, roll triggers, roll
 * anchors, day counting and roll-offset sources. Every enum here gives each member an explicit
 * value, so stored or serialized numbers stay tied to their names even if members are reordered.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace WELVORO.Core.Futures;

/// <summary>
/// Upcoming event kinds are camelCase strings rather than an enum, so compare against these
/// constants; a differently cased string is a different value.
/// </summary>
public static class FuturesUpcomingEventKinds
{
    public const string Roll = "roll";
    public const string LastTrade = "lastTrade";
    public const string FirstNotice = "firstNotice";
    public const string LastSafeDay = "lastSafeDay";
}

/// <summary>Broad CME product group.</summary>
public enum CmeProductGroup
{
    Globex = 0,
    EquityIndex = 1,
    InterestRate = 2,
    ForeignExchange = 3,
    EnergyMetals = 4,
    Grains = 5,
}

/// <summary>Full-closure versus early-close distinction.</summary>
public enum CmeHolidayKind
{
    Closed = 0,
    EarlyClose = 1,
}

/// <summary>Base versus back-adjusted derived-price mode for continuous contracts.</summary>
public enum ContinuousPriceMode
{
    PointInTime = 0,
    AdjustedSeries = 1,
}

/// <summary>The back-adjustment method used by a back-adjusted continuous contract.</summary>
public enum ContinuousContractAdjustment
{
    None = 0,
    BackAdjustedDifference = 1,
    BackAdjustedRatio = 2,
}

public enum FuturesProductFamily
{
    EquityIndex = 0,
    Energy = 1,
    Metals = 2,
    InterestRate = 3,
    Grains = 4,
    Currency = 5
}

public enum FuturesAutoRoll
{
    /// <summary>
    /// Platform is zero, so an unset FuturesAutoRoll reads as Platform.
    /// </summary>
    Platform = 0,
    On = 1,
    Off = 2
}

public enum FuturesAutoRollSource
{
    Platform = 0,
    Request = 1,
    Algorithm = 2
}

public enum FuturesRollMode
{
    OpenInterest = 0,
    Volume = 1,
    DaysBeforeExpiry = 2,
    ProviderFrontMonth = 3
}

public enum FuturesRollAnchor
{
    LastTradingDay = 0,
    FirstNoticeDay = 1
}

public enum FuturesRollDayCount
{
    CalendarDays = 0,
    BusinessDays = 1
}

public enum FuturesRollOffsetSource
{
    DailyClose = 0,
    IntradayClose = 1,
    FirstCommonBarAfterRoll = 2,
    LastBarsBeforeRoll = 3,
    Override = 4
}
