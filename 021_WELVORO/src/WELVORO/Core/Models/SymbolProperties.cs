/*
 * An immutable record that holds one instrument's contract specification, its trading calendar and
 * a few values derived from them. CreateDefault builds presets for each security type and uses the
 * two private helpers to read forex and crypto symbols. IsMarketOpen combines TradingDays with an
 * optional daily UTC window, which may cross midnight. RoundPrice and NormalizeVolume snap prices
 * to the tick grid and volumes to the lot grid.
 */
using System;
using System.Runtime.CompilerServices;

namespace WELVORO.Core.Models;

public sealed record SymbolProperties
{
    public string Market { get; init; } = Language.MF();

    public string Symbol { get; init; } = string.Empty;

    public SecurityType SecurityType { get; init; } = SecurityType.Cfd;
    public string Description { get; init; } = string.Empty;

    public string QuoteCurrency { get; init; } = "USD";

    public decimal ContractMultiplier { get; init; } = 1m;
    public decimal MinimumPriceVariation { get; init; } = 0.01m;

    public decimal LotSize { get; init; } = 1m;

    public int PipPosition { get; init; } = 4;
    public int Digits { get; init; } = 5;

    public decimal MinVolume { get; init; } = 1m;
    public decimal VolumeStepLots { get; init; }
    public decimal MaxVolume { get; init; } = 1_000_000m;
    public decimal StepVolume { get; init; } = 1m;

    /// <summary>
    /// When either bound is null, IsMarketOpen treats every listed trading day as open all day.
    /// </summary>
    public TimeSpan? MarketOpenUtc { get; init; } = null;
    public TimeSpan? MarketCloseUtc { get; init; } = null;

    /// <summary>
    /// The default is weekdays only; the crypto preset replaces it with all seven days.
    /// </summary>
    public DayOfWeek[] TradingDays { get; init; } =
    [
        DayOfWeek.Monday,
        DayOfWeek.Tuesday,
        DayOfWeek.Wednesday,
        DayOfWeek.Thursday,
        DayOfWeek.Friday
    ];

    public decimal TypicalSpread { get; init; } = 0m;

    public string? TradingHoursDefinitionId { get; init; }

    public string? Exchange { get; init; }

    public string? RootSymbol { get; init; }

    public int? ContractMonth { get; init; }

    public DateOnly? ExpirationDate { get; init; }

    public decimal? TickValue { get; init; }

    public decimal? InitialMarginPerContract { get; init; }

    public decimal? MaintenanceMarginPerContract { get; init; }

    public string? SettlementMethod { get; init; }

    /// <summary>
    /// The power is computed as a double and then cast, so PipPosition 4 gives 0.0001. A very large
    /// position, such as 30, gives a double below decimal's smallest step and the cast yields 0.
    /// </summary>
    public decimal PipSize => (decimal)Math.Pow(10, -PipPosition);

    /// <summary>
    /// Equity and Forex each get their own unit, and every other security type shares a third one.
    /// </summary>
    public string ProtectionDistanceUnit =>
        SecurityType == SecurityType.Equity
            ? Language.lP()
            : SecurityType == SecurityType.Forex ? Language.lo() : Language.lp();

    /// <summary>
    /// Forex steps by pip size. If that cast to 0, the position is clamped to 0..8 first, so
    /// position 30 gives 0.00000001. Other types step by the tick size and fall back to pip size
    /// when the tick size is not positive.
    /// </summary>
    public decimal ProtectionDistanceStep =>
        SecurityType == SecurityType.Forex
            ? PipSize > 0m
                ? PipSize
                : (decimal)Math.Pow(10, -Math.Clamp(PipPosition, 0, 8))
            : MinimumPriceVariation > 0m
                ? MinimumPriceVariation
                : PipSize;

    /// <summary>
    /// The Cfd, Equity, Future and fallback arms build identical presets, and Option differs from
    /// them only in its multiplier of 100. Properties a preset leaves unset keep their
    /// initializers, such as MaxVolume 1,000,000 and weekday-only trading.
    /// </summary>
    public static SymbolProperties CreateDefault(string symbol, SecurityType securityType) =>
        securityType switch
        {
            SecurityType.Forex => new SymbolProperties
            {
                Symbol = symbol,
                SecurityType = securityType,
                ContractMultiplier = 10000m,
                MinimumPriceVariation = 0.00001m,
                LotSize = 1000m,
                PipPosition = IsJpyPair(symbol) ? 2 : 4,
                Digits = IsJpyPair(symbol) ? 3 : 5,
                QuoteCurrency = GetQuoteCurrency(symbol)
            },
            SecurityType.Crypto => new SymbolProperties
            {
                Symbol = symbol,
                SecurityType = SecurityType.Crypto,
                TradingDays = Enum.GetValues<DayOfWeek>(),
                ContractMultiplier = 1m,
                MinimumPriceVariation = 0.00000001m,
                LotSize = 0.0001m,
                MinVolume = 0.0001m,
                PipPosition = 8,
                Digits = 8,
                QuoteCurrency = GetQuoteCurrency(symbol)
            },
            SecurityType.Option => new SymbolProperties
            {
                Symbol = symbol,
                SecurityType = SecurityType.Option,
                ContractMultiplier = 100m,
                MinimumPriceVariation = 0.01m,
                LotSize = 1m,
                PipPosition = 2,
                Digits = 2,
                QuoteCurrency = Language.cf()
            },
            SecurityType.Cfd => new SymbolProperties
            {
                Symbol = symbol,
                SecurityType = securityType,
                ContractMultiplier = 1m,
                MinimumPriceVariation = 0.01m,
                LotSize = 1m,
                PipPosition = 2,
                Digits = 2,
                QuoteCurrency = Language.cf()
            },
            SecurityType.Equity => new SymbolProperties
            {
                Symbol = symbol,
                SecurityType = securityType,
                ContractMultiplier = 1m,
                MinimumPriceVariation = 0.01m,
                LotSize = 1m,
                PipPosition = 2,
                Digits = 2,
                QuoteCurrency = Language.cf()
            },
            SecurityType.Future => new SymbolProperties
            {
                Symbol = symbol,
                SecurityType = securityType,
                ContractMultiplier = 1m,
                MinimumPriceVariation = 0.01m,
                LotSize = 1m,
                PipPosition = 2,
                Digits = 2,
                QuoteCurrency = Language.cf()
            },
            _ => new SymbolProperties
            {
                Symbol = symbol,
                SecurityType = securityType,
                ContractMultiplier = 1m,
                MinimumPriceVariation = 0.01m,
                LotSize = 1m,
                PipPosition = 2,
                Digits = 2,
                QuoteCurrency = Language.cf()
            }
        };

    /// <summary>
    /// Removes every case-insensitive match of Language.Cw() and then needs at least six
    /// characters. It reports true when either the first three characters or characters 3 to 5
    /// equal Language.cH().
    /// </summary>
    private static bool IsJpyPair(string symbol)
    {
        string cleanSymbol = symbol.Replace(Language.Cw(), Language.Cl(), StringComparison.OrdinalIgnoreCase);
        if (cleanSymbol.Length < 6)
            return false;

        if (cleanSymbol[..3].Equals(Language.cH(), StringComparison.OrdinalIgnoreCase))
            return true;

        return cleanSymbol[3..6].Equals(Language.cH(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same cleaning as IsJpyPair and returns characters 3 to 5 in upper case. Anything
    /// shorter than six characters falls back to Language.cf().
    /// </summary>
    private static string GetQuoteCurrency(string symbol)
    {
        string cleanSymbol = symbol.Replace(Language.Cw(), Language.Cl(), StringComparison.OrdinalIgnoreCase);
        if (cleanSymbol.Length < 6)
            return Language.cf();

        return cleanSymbol[3..6].ToUpperInvariant();
    }

    /// <summary>
    /// A close at or before the open marks an overnight session. For example, with open 22:00 and
    /// close 05:00, Tuesday 03:00 counts as Monday's session, Tuesday 23:00 is open if Tuesday
    /// trades, and Tuesday 12:00 is closed.
    /// </summary>
    public bool IsMarketOpen(DateTime utcTime)
    {
        DayOfWeek day = utcTime.DayOfWeek;

        if (MarketOpenUtc is null || MarketCloseUtc is null)
            return TradingDays.Contains(day);

        TimeSpan open = MarketOpenUtc.Value;
        TimeSpan close = MarketCloseUtc.Value;
        TimeSpan timeOfDay = utcTime.TimeOfDay;
        bool overnight = close <= open;

        if (overnight && timeOfDay < close)
        {
            // Sunday is the enum's first value, so it is wrapped to Saturday explicitly instead of
            // subtracting one.
            DayOfWeek previousDay = day == DayOfWeek.Sunday ? DayOfWeek.Saturday : day - 1;
            return TradingDays.Contains(previousDay);
        }

        if (!TradingDays.Contains(day))
            return false;

        // In an overnight session the part after the open runs to midnight, so only the open bound
        // applies there.
        return timeOfDay >= open && (overnight || timeOfDay < close);
    }

    /// <summary>
    /// decimal Math.Round rounds midpoints to even. With a tick of 0.25, a price of 10.125 becomes
    /// 40.5 ticks, which rounds to 40, giving 10.00.
    /// </summary>
    public decimal RoundPrice(decimal price) =>
        MinimumPriceVariation <= 0m
            ? price
            : Math.Round(price / MinimumPriceVariation) * MinimumPriceVariation;

    /// <summary>
    /// Floors the volume to a whole number of lots and then clamps it between MinVolume and
    /// MaxVolume. With LotSize 1000, 2500 becomes 2000, while 400 floors to 0 and is raised to
    /// MinVolume. If MinVolume exceeds MaxVolume, MinVolume wins.
    /// </summary>
    public decimal NormalizeVolume(decimal volume)
    {
        // This check avoids dividing by zero, and the volume is then returned without any
        // clamping.
        if (LotSize <= 0m)
            return volume;

        decimal normalized = Math.Floor(volume / LotSize) * LotSize;
        return Math.Max(MinVolume, Math.Min(MaxVolume, normalized));
    }
}
