/*
 * An immutable bundle of resolved conversion instruments, routes and quotes, whose lists start
 * empty rather than null.
 */
using WELVORO.Core.Models;

namespace WELVORO.Engine;



public sealed record ResolvedCurrencyConversionAddition
{
    public IReadOnlyList<SymbolConfig> Instruments { get; init; } = Array.Empty<SymbolConfig>();

    public IReadOnlyList<CurrencyConversionRouteConfig> Routes { get; init; }
        = Array.Empty<CurrencyConversionRouteConfig>();

    public IReadOnlyList<Tick> Quotes { get; init; } = Array.Empty<Tick>();

    /// <summary>
    /// When set, it supplies quotes together with their resolution time.
    /// </summary>
    public Func<(IReadOnlyList<Tick> Quotes, DateTime ResolvedAtUtc)>? PreparedQuoteHistory { get; init; }
}
