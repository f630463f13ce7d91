using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services.Instruments;

public static partial class InstrumentManagerMapper
{
    /// <summary>The roll rules an override may name: the library's futures roll modes.</summary>
    public static readonly string[] RollRules = Enum.GetNames<FuturesRollMode>();

    /// <summary>The continuous-contract adjustments an override may name.</summary>
    public static readonly string[] ContinuousAdjustments = Enum.GetNames<ContinuousContractAdjustment>();

    /// <summary>The canonical name of a roll rule, matched ignoring case, or null when none matches.</summary>
    public static string? NormalizeRollRule(string value)
        => RollRules.FirstOrDefault(name => string.Equals(name, value.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The canonical name of a continuous adjustment, matched ignoring case, or null when none matches.</summary>
    public static string? NormalizeContinuousAdjustment(string value)
        => ContinuousAdjustments.FirstOrDefault(name => string.Equals(name, value.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The wire name of a security type: its enum name in lower case, e.g. "future".</summary>
    public static string SecurityTypeToWire(SecurityType type) => type.ToString().ToLowerInvariant();

    private static string? FormatTime(TimeSpan? time)
        => time?.ToString(@"hh\:mm", CultureInfo.InvariantCulture);

    private static string? FormatDate(DateOnly? date)
        => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Seconds since midnight of an "HH:mm" time; blank or unreadable text counts as midnight.</summary>
    private static int Hhmm(string? value)
        => TimeOnly.TryParseExact(value, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
            ? (int)time.ToTimeSpan().TotalSeconds
            : 0;

    /// <summary>The override row a request asks for: its roll fields, under their canonical names.</summary>
    public static SymbolPropertiesOverride ToOverride(InstrumentOverrideRequest request, string market, string symbol)
        => new()
        {
            Market = market,
            Symbol = symbol,
            RollRule = string.IsNullOrWhiteSpace(request.RollRule) ? null : NormalizeRollRule(request.RollRule),
            RollDaysBeforeExpiry = request.RollDaysBeforeExpiry,
            ContinuousAdjustment = string.IsNullOrWhiteSpace(request.ContinuousAdjustment)
                ? null
                : NormalizeContinuousAdjustment(request.ContinuousAdjustment)
        };

    /// <summary>
    /// An error when a contract value the row sets is not positive, or when the maintenance margin
    /// would exceed the initial margin (a value the row leaves unset is taken from the resolved
    /// properties, then from the base); null when the values hold.
    /// </summary>
    public static string? ValidateContractValues(SymbolPropertiesOverride row, SymbolProperties resolved, SymbolProperties overrideBase)
    {
        foreach (var (name, value) in new[]
                 {
                     ("ContractMultiplier", row.ContractMultiplier), ("MinimumPriceVariation", row.MinimumPriceVariation),
                     ("LotSize", row.LotSize), ("TickValue", row.TickValue)
                 })
        {
            if (value is <= 0m)
                return $"{name} must be greater than 0.";
        }

        var initial = row.InitialMarginPerContract ?? resolved.InitialMarginPerContract ?? overrideBase.InitialMarginPerContract;
        var maintenance = row.MaintenanceMarginPerContract ?? resolved.MaintenanceMarginPerContract ?? overrideBase.MaintenanceMarginPerContract;
        return initial is < 0m || maintenance is < 0m
            ? "Margins per contract must not be negative."
            : initial.HasValue && maintenance > initial
                ? "MaintenanceMarginPerContract must not exceed InitialMarginPerContract."
                : null;
    }

    /// <summary>The properties a wire DTO describes, for the given market and symbol; unreadable text keeps the model's default.</summary>
    public static SymbolProperties FromDto(InstrumentPropertiesDto props, string market, string symbol)
    {
        var defaults = new SymbolProperties();
        return new SymbolProperties
        {
            Market = market,
            Symbol = symbol,
            SecurityType = Enum.TryParse<SecurityType>(props.SecurityType, ignoreCase: true, out var type) ? type : defaults.SecurityType,
            Description = props.Description,
            QuoteCurrency = string.IsNullOrWhiteSpace(props.QuoteCurrency) ? defaults.QuoteCurrency : props.QuoteCurrency,
            ContractMultiplier = props.ContractMultiplier,
            MinimumPriceVariation = props.MinimumPriceVariation,
            LotSize = props.LotSize,
            PipPosition = props.PipPosition,
            Digits = props.Digits,
            MinVolume = props.MinVolume,
            VolumeStepLots = props.VolumeStepLots,
            MaxVolume = props.MaxVolume,
            StepVolume = props.StepVolume,
            TypicalSpread = props.TypicalSpread,
            MarketOpenUtc = string.IsNullOrWhiteSpace(props.MarketOpenUtc) ? null : TimeSpan.FromSeconds(Hhmm(props.MarketOpenUtc)),
            MarketCloseUtc = string.IsNullOrWhiteSpace(props.MarketCloseUtc) ? null : TimeSpan.FromSeconds(Hhmm(props.MarketCloseUtc)),
            TradingDays = props.TradingDays.Length == 0 ? defaults.TradingDays : props.TradingDays.Select(day => (DayOfWeek)day).ToArray(),
            TradingHoursDefinitionId = props.TradingHoursDefinitionId,
            Exchange = props.Exchange,
            RootSymbol = props.RootSymbol,
            ContractMonth = props.ContractMonth,
            ExpirationDate = DateOnly.TryParseExact(props.ExpirationDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry)
                ? expiry
                : null,
            TickValue = props.TickValue,
            InitialMarginPerContract = props.InitialMarginPerContract,
            MaintenanceMarginPerContract = props.MaintenanceMarginPerContract,
            SettlementMethod = props.SettlementMethod
        };
    }

    /// <summary>
    /// A stored definition on the wire: each weekly interval cut at midnight into one entry a day
    /// (a close at the day's end reads "24:00"), holidays by date, closed when they have no hours.
    /// </summary>
    public static TradingHoursDefinitionDto ToDto(TradingHoursDefinition definition)
    {
        static string Clock(int seconds) => seconds >= SecondsPerDay ? "24:00" : $"{seconds / 3600:00}:{seconds / 60 % 60:00}";
        var weekly = new List<WeeklyIntervalDto>();
        foreach (var interval in definition.Intervals)
        {
            for (var start = interval.StartSecond; start < interval.EndSecond;)
            {
                var day = start / SecondsPerDay;
                var end = Math.Min(interval.EndSecond, (day + 1) * SecondsPerDay);
                weekly.Add(new WeeklyIntervalDto
                {
                    DayOfWeek = day % 7,
                    OpenHHmm = Clock(start - day * SecondsPerDay),
                    CloseHHmm = Clock(end - day * SecondsPerDay)
                });
                start = end;
            }
        }

        return new TradingHoursDefinitionDto
        {
            Id = definition.Id,
            Name = definition.Name,
            Timezone = definition.TimeZone,
            WeeklySchedule = weekly,
            Holidays = definition.Holidays.Select(holiday => new HolidayEntryDto
            {
                Date = holiday.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Closed = holiday.StartSecond is null || holiday.EndSecond is null,
                OpenHHmm = holiday.StartSecond is int open ? Clock(open) : null,
                CloseHHmm = holiday.EndSecond is int close ? Clock(close) : null,
                Note = holiday.Note
            }).ToList()
        };
    }
}
