/*
 * Turns a requested economic calendar source name into a case-insensitive set of provider ids
 * taken from configuration. A blank source becomes the default name from aVd(). Otherwise the
 * source is trimmed and lowercased, then compared ordinally with three names from
 * Localization.Messages. The default name selects every configured provider except the one named
 * by aVe(). The other two names each select one provider, and any other name throws. The short
 * overload passes both gate constants as false, so through it only the default branch can return a
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.Configuration;

namespace Analytics.Series;

internal static partial class CalendarSources
{
    public const string WelvoroSource = "welvoro";
    public const string Mql5Source = "mql5";
    public const string TradingViewSource = "tradingview";
    /// <summary>
    /// Both gates are false, so the short ResolveSource overload rejects the two non-default
    /// sources.
    /// </summary>
    internal const bool AllowFallbackSource = false;
    internal const bool AllowDiagnosticSource = false;

    /// <summary>
    /// Maps the requested source to the set of provider ids to query. A blank source means the
    /// default source.
    /// </summary>
    /// <summary>The source's providers under this build's own gates (AllowFallbackSource, AllowDiagnosticSource).</summary>
    internal static IReadOnlySet<string> ResolveSource(PlatformServicesConfiguration configuration, string source) =>
        ResolveSource(configuration, source, AllowFallbackSource, AllowDiagnosticSource);

    /// <summary>
    /// The build gate is checked before the configuration flag, which is checked before provider
    /// presence. A closed gate therefore throws even when configuration allows the source and lists
    /// its provider.
    /// </summary>
    internal static IReadOnlySet<string> ResolveSource(PlatformServicesConfiguration configuration, string source, bool allowFallbackSource, bool allowDiagnosticSource)
    {
        // The set ignores case, so configured ids that differ only in case collapse into one
        // entry.
        HashSet<string> providers = ToProviderSet(configuration.EconomicCalendarProviderIds);
        // Null or whitespace input maps to the default name, and other input is normalized, so "
        // Abc " becomes "abc".
        string normalized = string.IsNullOrWhiteSpace(source)
            ? Localization.Messages.aVd()
            : source.Trim().ToLowerInvariant();

        if (string.Equals(normalized, Localization.Messages.aVd(), StringComparison.Ordinal))
        {
            // The provider named by aVe() is left out even if it is configured, and the result
            // keeps case-insensitive lookup for the filters that receive it.
            var selected = providers
                .Where(provider => !string.Equals(provider, Localization.Messages.aVe(), StringComparison.Ordinal))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // This happens when no providers are configured, or when the only configured provider
            // is the one named by aVe().
            if (selected.Count == 0)
            {
                throw new InvalidOperationException(Localization.Messages.aVF());
            }
            return selected;
        }

        if (string.Equals(normalized, Localization.Messages.aVE(), StringComparison.Ordinal))
        {
            if (!allowFallbackSource)
            {
                throw new InvalidOperationException(Localization.Messages.aVf());
            }
            if (!configuration.EconomicCalendarAllowMql5SourceSelection)
            {
                throw new InvalidOperationException(Localization.Messages.aVG());
            }
            if (!providers.Contains(Localization.Messages.aVE()))
            {
                throw new InvalidOperationException(Localization.Messages.aVg());
            }
            // A fresh one-element set is returned, not the configured set, so callers never
            // receive a set that lists other providers.
            return new HashSet<string>(new[]
            {
                Localization.Messages.aVE(),
            }, StringComparer.OrdinalIgnoreCase);
        }

        if (string.Equals(normalized, Localization.Messages.aVe(), StringComparison.Ordinal))
        {
            if (!allowDiagnosticSource)
            {
                throw new InvalidOperationException(Localization.Messages.aVH());
            }
            if (!configuration.EconomicCalendarAllowTradingViewSourceSelection)
            {
                throw new InvalidOperationException(Localization.Messages.aVh());
            }
            if (!providers.Contains(Localization.Messages.aVe()))
            {
                throw new InvalidOperationException(Localization.Messages.aVI());
            }
            return new HashSet<string>(new[]
            {
                Localization.Messages.aVe(),
            }, StringComparer.OrdinalIgnoreCase);
        }

        // The message embeds the raw, untrimmed source, and Tq() supplies the parameter name.
        throw new ArgumentException(Localization.Messages.aVi() + source + Localization.Messages.CL(), Localization.Messages.Tq());
    }

    private static HashSet<string> ToProviderSet(IEnumerable<string> providerIds) => new(providerIds, StringComparer.OrdinalIgnoreCase);
}
