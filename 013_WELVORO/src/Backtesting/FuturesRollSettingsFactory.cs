/*
 * Turns the optional futures-roll configuration section into an auto-roll plan: a platform default
 * plus per-product-family execution times, with a missing section yielding the default plan.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.Futures;

namespace Backtesting;

/// <summary>Builds the futures auto-roll plan from the futures-roll configuration section.</summary>
internal static partial class FuturesRollSettingsFactory
{
    private static WelvoroConfiguration? _configuration;

    internal static FuturesAutoRollPlan FromConfiguration(FuturesRollConfiguration? section)
    {
        // Null means the section is absent, so the built-in default plan applies unchanged.
        if (section is null) return FuturesAutoRollPlan.Default;
        var execution = new Dictionary<FuturesProductFamily, TimeOnly>();
        foreach (var (family, text) in section.AutoRollExecutionTimes ?? new())
        {
            // Family names parse case-insensitively, and IsDefined also drops numeric strings such
            // as "99" that TryParse accepts; an unknown family is skipped instead of failing the
            // whole plan.
            if (!Enum.TryParse<FuturesProductFamily>(family, true, out var typed) || !Enum.IsDefined(typed)) continue;
            // An unparseable time drops only that family; a later key mapping to the same family
            // overwrites the earlier one.
            if (FuturesAutoRollSettings.TryParseExecutionTime(text) is { } time)
                execution[typed] = time;
        }
        return new(FuturesAutoRollSettings.ParsePlatformDefault(section.AutoRollDefault), execution);
    }
}
