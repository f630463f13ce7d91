/*
 * Looks up configured single-hop currency routes by ordered currency pair and turns the quote in
 * force at a given time into either a converted amount or a ledger observation. The constructor
 * pairs each route config with its quote series by route id and fails if a series is missing or a
 * pair repeats. Both public methods return early when the currencies are equal. Otherwise they
 * share GetRouteAndQuote, which finds the route and asks its series for a non-stale quote. A pair
 * without its own route throws; no reverse or chained route is tried.
 */
using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Native.Conversion;

/// <summary>
/// Composes configured direct-symbol conversion routes during a simulation.
/// </summary>
internal sealed class CurrencyConverter : ICurrencyConverter
{
    /// <summary>
    /// The key is ordered, so (A, B) and (B, A) are separate routes. Tuple equality compares the
    /// strings ordinally.
    /// </summary>
    private readonly Dictionary<(string FromCurrency, string ToCurrency), RouteState> _routes;

    public CurrencyConverter(
            IReadOnlyList<CurrencyConversionRouteConfig> routes,
            IReadOnlyDictionary<string, CurrencyConversionSeries> seriesByRouteId)
    {
        ArgumentNullException.ThrowIfNull(routes, nameof(routes));
        ArgumentNullException.ThrowIfNull(seriesByRouteId, nameof(seriesByRouteId));

        Dictionary<(string FromCurrency, string ToCurrency), RouteState> routeStates = [];

        foreach (CurrencyConversionRouteConfig route in routes)
        {
            // Series whose ids no route names are simply ignored.
            if (!seriesByRouteId.TryGetValue(route.Id, out CurrencyConversionSeries? series))
            {
                throw new InvalidOperationException(
                        $"No quote series was provided for currency conversion route '{route.Id}'.");
            }

            // A second route with the same currency pair is rejected even if its id differs.
            if (!routeStates.TryAdd(
                        (route.FromCurrency, route.ToCurrency),
                        new(route, series)))
            {
                throw new InvalidOperationException(
                        "Duplicate currency conversion route "
                        + $"{route.FromCurrency}->{route.ToCurrency} in the simulation context.");
            }
        }

        _routes = routeStates;
    }

    public decimal Convert(
        string fromCurrency,
        string toCurrency,
        decimal amount,
        DateTime observationTimeUtc)
    {
        // The comparison is ordinal, so "usd" and "USD" are not treated as equal and would need a
        // route. When the currencies are equal, the amount comes back unchanged with no quote
        // lookup or staleness check.
        if (string.Equals(fromCurrency, toCurrency, StringComparison.Ordinal))
        {
            return amount;
        }

        (RouteState route, CurrencyConversionQuote quote) =
                GetRouteAndQuote(fromCurrency, toCurrency, observationTimeUtc);

        // The flag is true only for InverseQuoteToBase routes; every other direction passes false.
        return NativeEngine.ConvertCurrencyAmount(
                amount,
                quote.Bid,
                quote.Ask,
                route.Config.Direction == CurrencyConversionDirection.InverseQuoteToBase);
    }

    public NativeCurrencyConversionObservation ConvertForLedger(
        string fromCurrency,
        string toCurrency,
        DateTime observationTimeUtc)
    {
        if (string.Equals(fromCurrency, toCurrency, StringComparison.Ordinal))
        {
            // No route or quote is needed here, so equal currencies never throw, even when no
            // routes are configured.
            return NativeCurrencyConversionObservation.IdentityRoute;
        }

        (RouteState route, CurrencyConversionQuote quote) =
                GetRouteAndQuote(fromCurrency, toCurrency, observationTimeUtc);

        return new NativeCurrencyConversionObservation(
                quote.Bid,
                quote.Ask,
                route.Config.Direction == CurrencyConversionDirection.InverseQuoteToBase,
                Identity: false);
    }

    private (RouteState Route, CurrencyConversionQuote Quote) GetRouteAndQuote(
        string fromCurrency,
        string toCurrency,
        DateTime observationTimeUtc)
    {
        // Only the exact ordered pair is looked up.
        if (!_routes.TryGetValue((fromCurrency, toCurrency), out RouteState? route))
        {
            throw new InvalidOperationException(
                    $"No configured conversion route exists from {fromCurrency} to {toCurrency}.");
        }

        // Exceptions from At, for a missing earlier quote or a stale quote, propagate unchanged to
        // both public callers.
        CurrencyConversionQuote quote = route.Series.At(
                observationTimeUtc,
                route.Config.MaxQuoteAge,
                route.Config.Id);

        return (route, quote);
    }

    private sealed record RouteState(
        CurrencyConversionRouteConfig Config,
        CurrencyConversionSeries Series);
}
