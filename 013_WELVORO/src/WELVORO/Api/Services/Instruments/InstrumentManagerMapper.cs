/*
 * Builds API DTOs from symbol properties and checks the roll fields of an override request. It
 * also reports whether an override sets anything, and turns a trading-hours DTO into a definition.
 * Each method stands alone with no shared state. FromDto places every weekly window on a single
 * week-long timeline counted in seconds, using SecondsPerDay as the size of a day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services.Instruments;

/// <summary>
/// Maps <see cref="SymbolProperties"/> to the API wire DTO (<see cref="InstrumentPropertiesDto"/>),
/// validates roll fields of <see cref="InstrumentOverrideRequest"/> and converts trading-hours DTOs.
/// </summary>
public static partial class InstrumentManagerMapper
{
    /// <summary>
    /// Each weekday starts at a multiple of this value, so Monday (1) starts at 86400 and Saturday
    /// (6) starts at 518400.
    /// </summary>
    private const int SecondsPerDay = 86400;

    /// <summary>Builds the merged-view response DTO.</summary>
    public static InstrumentPropertiesDto ToDto(SymbolProperties props)
        => new()
        {
            Market = props.Market,
            Symbol = props.Symbol,
            SecurityType = SecurityTypeToWire(props.SecurityType),
            Description = props.Description,
            QuoteCurrency = props.QuoteCurrency,
            ContractMultiplier = props.ContractMultiplier,
            MinimumPriceVariation = props.MinimumPriceVariation,
            LotSize = props.LotSize,
            PipPosition = props.PipPosition,
            Digits = props.Digits,
            MinVolume = props.MinVolume,
            VolumeStepLots = props.VolumeStepLots,
            MaxVolume = props.MaxVolume,
            StepVolume = props.StepVolume,
            MarketOpenUtc = FormatTime(props.MarketOpenUtc),
            MarketCloseUtc = FormatTime(props.MarketCloseUtc),
            TradingDays = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(props.TradingDays, d => (int)d)),
            TypicalSpread = props.TypicalSpread,
            TradingHoursDefinitionId = props.TradingHoursDefinitionId,
            Exchange = props.Exchange,
            RootSymbol = props.RootSymbol,
            ContractMonth = props.ContractMonth,
            ExpirationDate = FormatDate(props.ExpirationDate),
            TickValue = props.TickValue,
            InitialMarginPerContract = props.InitialMarginPerContract,
            MaintenanceMarginPerContract = props.MaintenanceMarginPerContract,
            SettlementMethod = props.SettlementMethod,
        };

    /// <returns>
    /// An error message when the request contains an invalid roll-field value, or <c>null</c>
    /// when all roll fields are accepted (blank values are not checked).
    /// </returns>
    public static string? ValidateRollFields(InstrumentOverrideRequest req)
    {
        // Blank roll fields are skipped. The checks run in order and return the first failure
        // found, so a request with several bad fields reports only the RollRule error.
        if (!string.IsNullOrWhiteSpace(req.RollRule))
        {
            // A null result from NormalizeRollRule counts as an unrecognized rule, and the message
            // lists the accepted RollRules.
            if (NormalizeRollRule(req.RollRule) == null)
                return $"Invalid RollRule; expected one of: {string.Join(", ", RollRules)}.";
        }
        if (!string.IsNullOrWhiteSpace(req.ContinuousAdjustment))
        {
            if (NormalizeContinuousAdjustment(req.ContinuousAdjustment) == null)
                return $"Invalid ContinuousAdjustment; expected one of: {string.Join(", ", ContinuousAdjustments)}.";
        }
        // When set, the day count must lie between 1 and 60 inclusive, so 0 and 61 are both
        // rejected.
        if (req.RollDaysBeforeExpiry.HasValue && (req.RollDaysBeforeExpiry.Value < 1 || req.RollDaysBeforeExpiry.Value > 60))
            return "RollDaysBeforeExpiry must be >= 0.";
        // Null means every roll field that is present was accepted.
        return null;
    }

    /// <summary>
    /// Returns true only when every listed field is null, including the roll fields, so an empty
    /// string or a zero still counts as a value that is set.
    /// </summary>
    public static bool IsEmpty(SymbolPropertiesOverride ovr)
        => ovr.SecurityType == null
           && ovr.RootSymbol == null && ovr.ContractMonth == null
           && ovr.ExpirationDate == null && ovr.ContractMultiplier == null && ovr.TickValue == null
           && ovr.InitialMarginPerContract == null && ovr.MaintenanceMarginPerContract == null
           && ovr.SettlementMethod == null
           && ovr.Exchange == null && ovr.Description == null && ovr.QuoteCurrency == null
           && ovr.MinimumPriceVariation == null && ovr.LotSize == null && ovr.PipPosition == null
           && ovr.Digits == null && ovr.MinVolume == null && ovr.VolumeStepLots == null
           && ovr.MaxVolume == null && ovr.StepVolume == null && ovr.TypicalSpread == null
           && ovr.MarketOpenUtc == null && ovr.MarketCloseUtc == null && ovr.TradingDays == null
           && ovr.TradingHoursDefinitionId == null
           // Roll fields count as part of the override presence.
           && ovr.RollRule == null && ovr.RollDaysBeforeExpiry == null
           && ovr.RollTradingDate == null && ovr.RollOffset == null
           && ovr.ContinuousAdjustment == null;

    public static TradingHoursDefinition FromDto(TradingHoursDefinitionDto dto)
    {
        var intervals = new List<TradingHoursInterval>();
        foreach (var w in dto.WeeklySchedule)
        {
            // Out-of-range days are clamped rather than rejected, so 9 becomes 6 and -1 becomes 0.
            var dow = Math.Clamp(w.DayOfWeek, 0, 6);
            // For DayOfWeek 2 the base is 2 × 86400 = 172800.
            var dayBase = dow * SecondsPerDay;
            var start = dayBase + Hhmm(w.OpenHHmm);
            // "24:00" is mapped to the end of the day, so Monday's window ends at 172800. That is
            // the same second at which Tuesday begins.
            var end = dayBase + (w.CloseHHmm == "24:00" ? SecondsPerDay : Hhmm(w.CloseHHmm));
            intervals.Add(new TradingHoursInterval { StartSecond = start, EndSecond = end });
        }

        var holidays = new List<TradingHoursHoliday>();
        foreach (var h in dto.Holidays)
        {
            // An unparseable date is not rejected and falls back to default(DateTime). Any time of
            // day on a parsed value is dropped.
            var date = DateTime.TryParse(h.Date, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsed)
                ? parsed.Date // date-only; ignore time-of-day semantics for holidays
                : default;
            // Special hours are kept only for a holiday that is not marked closed and has both
            // times given. Otherwise both seconds stay null.
            var hasHours = !h.Closed
                           && !string.IsNullOrWhiteSpace(h.OpenHHmm)
                           && !string.IsNullOrWhiteSpace(h.CloseHHmm);
            holidays.Add(new TradingHoursHoliday
            {
                Date = date,
                StartSecond = hasHours ? Hhmm(h.OpenHHmm) : null,
                EndSecond = hasHours ? Hhmm(h.CloseHHmm) : null,
                Note = h.Note,
            });
        }

        // A blank timezone defaults to "UTC".
        return new TradingHoursDefinition
        {
            Id = dto.Id,
            Name = dto.Name,
            TimeZone = string.IsNullOrWhiteSpace(dto.Timezone) ? "UTC" : dto.Timezone,
            Intervals = intervals,
            Holidays = holidays,
        };
    }
}
