/*
 * Builds engine state for source-driven backtests. Currency conversion routes are grouped by
 * source currency, loaded concurrently, registered as callbacks with the native engine, then
 * exercised once at the start date. Per-instrument primary state is built by loading the symbol,
 * choosing a minimum observation cutoff, optionally loading a prior quote and, while the equity
 * session is open before the end date, opening a quote stream over the current minute. A failure
 * after the state is created disposes it before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;

namespace WELVORO.Engine
{
    public sealed partial class BacktestEngine : IAlgorithmExecutionContext
    {
        private async Task LoadCurrencyConversionRoutesAsync(
            BacktestConfig config,
            CancellationToken cancellationToken)
        {
            // Ordinal grouping on FromCurrency starts one load per distinct source currency, and
            // all loads run concurrently.
            var registrationTasks = config.CurrencyConversionRoutes
                .GroupBy(route => route.FromCurrency, StringComparer.Ordinal)
                .Select(group => RouteObservationsAsync(config, group, cancellationToken))
                .ToArray();
            var registrations = await Task.WhenAll(registrationTasks).ConfigureAwait(false);

            var currentRegistrations = new Dictionary<string, CurrencyConversionSeries>(
                StringComparer.Ordinal);
            foreach (var (currencies, observations) in registrations)
            {
                foreach (var currency in currencies)
                {
                    // Add throws if two registrations report the same currency, so each currency
                    // must map to exactly one series.
                    currentRegistrations.Add(currency, observations);
                }
            }

            // This must be assigned before the next call, which hands its Convert and Observe
            // methods to the native engine as callbacks.
            _currentCurrencyConversionRouteObservations = new CurrentCurrencyConversionRouteObservations(
                config.CurrencyConversionRoutes,
                currentRegistrations);
            _nativeEngine.ConfigureCurrencyConversion(
                config.PortfolioReportingCurrency,
                _currentCurrencyConversionRouteObservations.Convert,
                _currentCurrencyConversionRouteObservations.Observe);

            foreach (var route in config.CurrencyConversionRoutes)
            {
                // Converts 1 unit at StartDate for every configured route before the run begins;
                // the returned value is discarded.
                _currentCurrencyConversionRouteObservations.Convert(
                    route.FromCurrency,
                    route.ToCurrency,
                    1m,
                    config.StartDate);
            }
        }

        private async Task<PrimaryState> CreateSourceDrivenStateAsync(
            ResolvedRunInstrument instrument,
            BacktestEngine dataEngine,
            DateTime tick)
        {
            var config = _config;
            var configuration = instrument.Configuration;
            // Both historical quote execution and a config-level quote source are required, even
            // when the instrument supplies its own source.
            if (config.HistoricalQuoteExecution == null || config.ExecutionQuoteSource == null)
            {
                throw new InvalidOperationException(
                    "Source-driven execution requires historical quote execution with a source bid/ask quote source.");
            }

            // Any spread model other than SourceBidAsk fails. The minute check only picks the
            // message: non-minute data, or a non-minute source resolution (data resolution when
            // none is set), gets the minute message.
            if (configuration.SpreadModel != ExecutionSpreadModel.SourceBidAsk)
            {
                if (configuration.DataResolution != Timeframe.Minute ||
                    (configuration.SourceResolution ?? configuration.DataResolution) != Timeframe.Minute)
                {
                    throw new InvalidOperationException(
                        "Source-driven execution requires minute source data.");
                }

                throw new InvalidOperationException(
                    "Source-driven execution requires historical quote execution with a source bid/ask quote source.");
            }

            // An instrument-level source takes precedence over the config-level one.
            IHistoricalExecutionQuoteSource quoteSource =
                instrument.ExecutionQuoteSource ?? config.ExecutionQuoteSource;
            var loadedSymbols = await dataEngine
                .LoadSymbolsAsync(config, new[] { configuration }, tick, CancellationToken.None)
                .ConfigureAwait(false);

            // Single throws unless exactly one symbol was loaded.
            var state = new PrimaryState(loadedSymbols.Single().Item2, quoteSource);
            // The cursor's nanoseconds are reused only when event quotes are enabled and the
            // cursor was recorded for this exact tick; otherwise the stale-order cutoff for the
            // tick applies.
            state.MinimumObservationNanoseconds =
                HistoricalEventQuotesEnabled &&
                _minimumObservationCursor is { } cursor &&
                cursor.Item1 == tick
                    ? cursor.Item2
                    : GetStaleOrderCutoffNanoseconds(tick);

            try
            {
                if (HistoricalEventQuotesEnabled)
                {
                    state.PriorQuote = await LoadInitialQuoteAsync(
                        configuration,
                        quoteSource,
                        tick,
                        CancellationToken.None,
                        (requestedDate, receivedDate) => state.OnQuoteDateReceived(requestedDate, receivedDate),
                        state.MinimumObservationNanoseconds);
                }

                // A missing session calendar counts as closed, so no stream is opened.
                if (tick < config.EndDate && (config.EquitySessionCalendar?.IsOpen(tick) ?? false))
                {
                    // Truncates to the minute, e.g. 09:30:42 becomes 09:30:00 and the window ends
                    // at 09:31:00, or at EndDate if that comes earlier.
                    var tickMinute = new DateTime(
                        tick.Ticks - tick.Ticks % TimeSpan.TicksPerMinute,
                        tick.Kind);
                    var endMinute = tickMinute.AddMinutes(1d);
                    if (endMinute > config.EndDate)
                    {
                        endMinute = config.EndDate;
                    }

                    state.QuoteWindowStart = new DateTime(
                        tick.Ticks - tick.Ticks % TimeSpan.TicksPerMinute,
                        tick.Kind);
                    state.QuoteWindowEnd = endMinute;
                    state.ExecutionQuoteStream = new ExecutionQuoteStream(
                        configuration.Symbol,
                        0,
                        quoteSource,
                        quoteSource
                            .LoadQuotesAsync(configuration.Symbol, state.QuoteWindowStart, endMinute, default)
                            .GetAsyncEnumerator(default))
                    {
                        MinimumObservation = tick,
                        MinimumObservationNanoseconds = HistoricalEventQuotesEnabled
                            ? state.MinimumObservationNanoseconds
                            : (long?)null
                    };
                    state.QuoteStreamAdvanced = await state.ExecutionQuoteStream
                        .AdvanceAsync(state.QuoteWindowStart, endMinute)
                        .ConfigureAwait(false);
                }

                return state;
            }
            catch
            {
                // Disposal releases whatever the state already holds, and the bare throw rethrows
                // the original exception with its stack trace.
                await state.DisposeAsync();
                throw;
            }
        }
    }
}
