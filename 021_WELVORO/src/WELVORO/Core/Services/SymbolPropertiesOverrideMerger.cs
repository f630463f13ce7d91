/*
 * Builds a symbol's effective properties by laying an override over a base value, and reports
 * which override fields would actually change that base. Apply copies the base once per set
 * override field through record `with` expressions, so its only output is the returned value.
 * ChangedFields walks the same fields in the same order but only compares, returning the names of
 * those that differ. A null override field means "keep the base" in both methods, so the two agree
 * on which fields an override can touch.
 */
using WELVORO.Core.Models;

namespace WELVORO.Core.Services;

/// <summary>
/// Merges a <see cref="SymbolPropertiesOverride"/> onto an unmodified
/// <see cref="SymbolProperties"/> base. The base is never mutated — callers
/// retain the returned merged copy.
/// </summary>
public static class SymbolPropertiesOverrideMerger
{
    /// <summary>
    /// Applies <paramref name="ovr"/> on top of <paramref name="baseProps"/> and
    /// returns the merged result. Any null field in the override is ignored,
    /// leaving the base value intact.
    /// </summary>
    public static SymbolProperties Apply(SymbolProperties baseProps, SymbolPropertiesOverride ovr)
    {
        ArgumentNullException.ThrowIfNull(baseProps);
        ArgumentNullException.ThrowIfNull(ovr);

        // merged starts out as the base, and each `with` expression yields a new copy with one
        // member replaced, so baseProps itself is never written; when every override field is
        // null, no copy is made and the base value is returned as it came in.
        var merged = baseProps;

        // The `is { } x` pattern both tests for non-null and unwraps a nullable value to its
        // underlying type; only null means "keep the base", so an override of zero, false or an
        // empty string still replaces the base value.
        if (ovr.StepVolume is { } stepVolume)
            merged = merged with { StepVolume = stepVolume };
        if (ovr.MinVolume is { } minVolume)
            merged = merged with { MinVolume = minVolume };
        if (ovr.MaxVolume is { } maxVolume)
            merged = merged with { MaxVolume = maxVolume };
        if (ovr.ContractMultiplier is { } contractMultiplier)
            merged = merged with { ContractMultiplier = contractMultiplier };
        if (ovr.Description is { } description)
            merged = merged with { Description = description };
        if (ovr.SecurityType is { } securityType)
            merged = merged with { SecurityType = securityType };
        if (ovr.RootSymbol is { } rootSymbol)
            merged = merged with { RootSymbol = rootSymbol };
        if (ovr.ContractMonth is { } contractMonth)
            merged = merged with { ContractMonth = contractMonth };
        if (ovr.PipPosition is { } pipPosition)
            merged = merged with { PipPosition = pipPosition };
        if (ovr.ExpirationDate is { } expirationDate)
            merged = merged with { ExpirationDate = expirationDate };
        if (ovr.LotSize is { } lotSize)
            merged = merged with { LotSize = lotSize };
        if (ovr.VolumeStepLots is { } volumeStepLots)
            merged = merged with { VolumeStepLots = volumeStepLots };
        if (ovr.MinimumPriceVariation is { } minimumPriceVariation)
            merged = merged with { MinimumPriceVariation = minimumPriceVariation };
        if (ovr.TickValue is { } tickValue)
            merged = merged with { TickValue = tickValue };
        if (ovr.TypicalSpread is { } typicalSpread)
            merged = merged with { TypicalSpread = typicalSpread };
        if (ovr.InitialMarginPerContract is { } initialMarginPerContract)
            merged = merged with { InitialMarginPerContract = initialMarginPerContract };
        if (ovr.MaintenanceMarginPerContract is { } maintenanceMarginPerContract)
            merged = merged with { MaintenanceMarginPerContract = maintenanceMarginPerContract };
        if (ovr.TradingHoursDefinitionId is { } tradingHoursDefinitionId)
            merged = merged with { TradingHoursDefinitionId = tradingHoursDefinitionId };
        // TradingDays is replaced as a whole collection, not merged day by day, so an override
        // listing fewer days drops the base's other days from the result.
        if (ovr.TradingDays is { } tradingDays)
            merged = merged with { TradingDays = tradingDays };
        if (ovr.MarketOpenUtc is { } marketOpenUtc)
            merged = merged with { MarketOpenUtc = marketOpenUtc };
        if (ovr.MarketCloseUtc is { } marketCloseUtc)
            merged = merged with { MarketCloseUtc = marketCloseUtc };
        if (ovr.SettlementMethod is { } settlementMethod)
            merged = merged with { SettlementMethod = settlementMethod };
        if (ovr.QuoteCurrency is { } quoteCurrency)
            merged = merged with { QuoteCurrency = quoteCurrency };
        if (ovr.Exchange is { } exchange)
            merged = merged with { Exchange = exchange };
        // Each branch writes a different member, so the order of these steps does not change the
        // merged result; a new overridable field needs a branch here and a matching one in
        // ChangedFields.
        if (ovr.Digits is { } digits)
            merged = merged with { Digits = digits };

        // An override field that equals its base value is still written here, which leaves the
        // member unchanged; ChangedFields is the place that skips such fields.
        return merged;
    }

    /// <summary>
    /// Returns the property names that <paramref name="ovr"/> would override on
    /// top of <paramref name="baseProps"/> — i.e. the non-null override fields
    /// whose value actually differs from the base value (case-sensitive for
    /// strings; collections compare via SequenceEqual; a null nullable base
    /// value counts as different).
    /// </summary>
    /// <remarks>
    /// It must stay in sync with <see cref="Apply"/>:
    /// every overridable field that <see cref="Apply"/> writes must have a
    /// matching branch here, or the surface check would silently miss drift on
    /// that field.
    /// </remarks>
    public static IReadOnlyList<string> ChangedFields(
        SymbolProperties baseProps, SymbolPropertiesOverride ovr)
    {
        ArgumentNullException.ThrowIfNull(baseProps);
        ArgumentNullException.ThrowIfNull(ovr);

        // Names are added in branch order, and each field is checked once, so the list holds no
        // duplicates and is empty when the override sets nothing or only repeats base values.
        var changed = new List<string>();

        // For example, if the base MinVolume is 1 and the override MinVolume is 1, the value is
        // equal and is not listed, while an override Digits of 5 over a base Digits of 2 is
        // listed.
        if (ovr.StepVolume is { } stepVolume && stepVolume != baseProps.StepVolume)
            changed.Add(nameof(SymbolPropertiesOverride.StepVolume));
        if (ovr.MinVolume is { } minVolume && minVolume != baseProps.MinVolume)
            changed.Add(nameof(SymbolPropertiesOverride.MinVolume));
        if (ovr.MaxVolume is { } maxVolume && maxVolume != baseProps.MaxVolume)
            changed.Add(nameof(SymbolPropertiesOverride.MaxVolume));
        if (ovr.ContractMultiplier is { } contractMultiplier && contractMultiplier != baseProps.ContractMultiplier)
            changed.Add(nameof(SymbolPropertiesOverride.ContractMultiplier));
        // Ordinal comparison is exact and culture-free, so "usd" against "USD" or a trailing space
        // counts as a change, and a null base string never equals a set override string.
        if (ovr.Description is { } description && !string.Equals(description, baseProps.Description, StringComparison.Ordinal))
            changed.Add(nameof(SymbolPropertiesOverride.Description));
        if (ovr.SecurityType is { } securityType && securityType != baseProps.SecurityType)
            changed.Add(nameof(SymbolPropertiesOverride.SecurityType));
        if (ovr.RootSymbol is { } rootSymbol && !string.Equals(rootSymbol, baseProps.RootSymbol, StringComparison.Ordinal))
            changed.Add(nameof(SymbolPropertiesOverride.RootSymbol));
        if (ovr.ContractMonth is { } contractMonth && contractMonth != baseProps.ContractMonth)
            changed.Add(nameof(SymbolPropertiesOverride.ContractMonth));
        if (ovr.PipPosition is { } pipPosition && pipPosition != baseProps.PipPosition)
            changed.Add(nameof(SymbolPropertiesOverride.PipPosition));
        if (ovr.ExpirationDate is { } expirationDate && expirationDate != baseProps.ExpirationDate)
            changed.Add(nameof(SymbolPropertiesOverride.ExpirationDate));
        if (ovr.LotSize is { } lotSize && lotSize != baseProps.LotSize)
            changed.Add(nameof(SymbolPropertiesOverride.LotSize));
        if (ovr.VolumeStepLots is { } volumeStepLots && volumeStepLots != baseProps.VolumeStepLots)
            changed.Add(nameof(SymbolPropertiesOverride.VolumeStepLots));
        if (ovr.MinimumPriceVariation is { } minimumPriceVariation && minimumPriceVariation != baseProps.MinimumPriceVariation)
            changed.Add(nameof(SymbolPropertiesOverride.MinimumPriceVariation));
        if (ovr.TickValue is { } tickValue && tickValue != baseProps.TickValue)
            changed.Add(nameof(SymbolPropertiesOverride.TickValue));
        if (ovr.TypicalSpread is { } typicalSpread && typicalSpread != baseProps.TypicalSpread)
            changed.Add(nameof(SymbolPropertiesOverride.TypicalSpread));
        if (ovr.InitialMarginPerContract is { } initialMarginPerContract && initialMarginPerContract != baseProps.InitialMarginPerContract)
            changed.Add(nameof(SymbolPropertiesOverride.InitialMarginPerContract));
        if (ovr.MaintenanceMarginPerContract is { } maintenanceMarginPerContract && maintenanceMarginPerContract != baseProps.MaintenanceMarginPerContract)
            changed.Add(nameof(SymbolPropertiesOverride.MaintenanceMarginPerContract));
        if (ovr.TradingHoursDefinitionId is { } tradingHoursDefinitionId
            && !string.Equals(tradingHoursDefinitionId, baseProps.TradingHoursDefinitionId, StringComparison.Ordinal))
            changed.Add(nameof(SymbolPropertiesOverride.TradingHoursDefinitionId));
        // SequenceEqual compares element by element in order, so the same trading days listed in a
        // different order, or with a repeat, count as changed even if the day set is the same.
        if (ovr.TradingDays is { } tradingDays
            && !System.MemoryExtensions.SequenceEqual(tradingDays, baseProps.TradingDays))
            changed.Add(nameof(SymbolPropertiesOverride.TradingDays));
        if (ovr.MarketOpenUtc is { } marketOpenUtc && marketOpenUtc != baseProps.MarketOpenUtc)
            changed.Add(nameof(SymbolPropertiesOverride.MarketOpenUtc));
        if (ovr.MarketCloseUtc is { } marketCloseUtc && marketCloseUtc != baseProps.MarketCloseUtc)
            changed.Add(nameof(SymbolPropertiesOverride.MarketCloseUtc));
        if (ovr.SettlementMethod is { } settlementMethod
            && !string.Equals(settlementMethod, baseProps.SettlementMethod, StringComparison.Ordinal))
            changed.Add(nameof(SymbolPropertiesOverride.SettlementMethod));
        if (ovr.QuoteCurrency is { } quoteCurrency
            && !string.Equals(quoteCurrency, baseProps.QuoteCurrency, StringComparison.Ordinal))
            changed.Add(nameof(SymbolPropertiesOverride.QuoteCurrency));
        if (ovr.Exchange is { } exchange
            && !string.Equals(exchange, baseProps.Exchange, StringComparison.Ordinal))
            changed.Add(nameof(SymbolPropertiesOverride.Exchange));
        // Digits is compared with `!=` like the other value fields, so any set value different
        // from the base is listed, zero included.
        if (ovr.Digits is { } digits && digits != baseProps.Digits)
            changed.Add(nameof(SymbolPropertiesOverride.Digits));

        // With the example above, the result is a single entry, "Digits", and passing the same
        // base and override to Apply would also rewrite MinVolume to its unchanged value.
        return changed;
    }
}
