/*
 * Admits one portfolio instrument into a backtest that is already running, at a given UTC instant,
 * and undoes everything if any step fails. The engine method A resolves the instrument through the
 * supplied factory and validates it. It appends it and any conversion-only instruments and routes
 * to xp, then builds a throwaway warm-up BacktestEngine over the same data loader to prepare
 * history, time zones, swaps and timeline entries. Those results are copied into this engine's
 * shared dictionaries and timeline. Before the try, the fields it mutates are snapshotted so the
 * catch can restore them and then rethrow as BacktestEngine.R.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;
namespace WELVORO.Engine;

/// <summary>
/// Backtest execution engine.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Adds an instrument to the active portfolio at the requested UTC time.
    /// </summary>
    /// <param name="declaration">Validated portfolio instrument declaration.</param>
    /// <param name="addedAtUtc">UTC instant at which the runtime should activate the instrument flow.</param>
    /// <param name="admissionFactory">Factory that resolves runtime symbol metadata and its paired historical data loader.</param>
    /// <returns>The symbol of the added instrument.</returns>
    private WELVORO.Core.Models.Symbol A(WELVORO.Core.Models.InstrumentDeclaration declaration, DateTime addedAtUtc, Func<ResolvedRunInstrument> admissionFactory)
    {
        // Pre-try snapshots of aaa, aab, aaf, ye and yd, plus the tracking lists, let the catch
        // restore exactly what this call changed. The aaf snapshot is a reference, so a null map
        // is restored to null.
        ResolvedRunInstrument resolved = null;
        BacktestEngine warmupEngine = null;
        bool previousPending = aaa;
        DateTime? previousEarliestAddedAt = aab;
        Dictionary<WELVORO.Core.Models.Symbol, DateTime> previousAddedAtBySymbol = aaf;
        bool symbolRegistered = false;
        List<SymbolConfig> conversionInstruments = new();
        List<SymbolConfig> registeredConversionInstruments = new();
        List<WELVORO.Core.Models.CurrencyConversionRouteConfig> addedRoutes = new();
        A.j previousConverter = ye;
        BacktestEngine.BI admission = new BacktestEngine.BI { axy = addedAtUtc };
        admission.axz = this;
        A.C previousActiveConverter = yd;
        try
        {
            // The factory result, its Configuration and its DataLoader are each required, and a
            // null throws. If Configuration is null, admission.aya stays null, so the catch skips
            // all rollback and only wraps the error.
            resolved = admissionFactory() ?? throw new InvalidOperationException(StringTable.jJ());
            admission.aya = resolved.Configuration ?? throw new InvalidOperationException(StringTable.jJ());
            WELVORO.Data.Loading.IDataLoader dataLoader = resolved.DataLoader ?? throw new InvalidOperationException(StringTable.jj());
            // The resolved configuration must describe the declared instrument; a mismatched
            // InstrumentId aborts before anything is added to xp.
            if (admission.aya.InstrumentId != declaration.Id)
            {
                throw new InvalidOperationException(string.Concat(StringTable.jk(), admission.aya.InstrumentId, StringTable.jK(), declaration.Id, StringTable.aD()));
            }
            // The configuration is stamped with its declaration, Portfolio source and admission
            // time before it joins xp.Symbols. Every later step, including the account and margin
            // derivation, then sees the new instrument.
            admission.aya.Declaration = declaration;
            admission.aya.Source = InstrumentSource.Portfolio;
            admission.aya.AddedAtUtc = admission.axy;
            xp.Symbols.Add(admission.aya);
            ResolvedCurrencyConversionAddition conversion = resolved.CurrencyConversion;
            // Conversion additions are accepted only when xd is true. Each added instrument must
            // be conversion-only and is tracked in conversionInstruments, so the catch can remove
            // it from xp.Symbols.
            if (conversion is not null)
            {
                if (!xd)
                {
                    throw new NotSupportedException(StringTable.jL());
                }
                foreach (SymbolConfig conversionInstrument in conversion.Instruments)
                {
                    if (!conversionInstrument.IsCurrencyConversionOnly)
                    {
                        throw new InvalidOperationException(StringTable.jl());
                    }
                    xp.Symbols.Add(conversionInstrument);
                    conversionInstruments.Add(conversionInstrument);
                }
                // Routes are added before the quote check, so a rejected quote still leaves them
                // listed in addedRoutes for the catch to remove.
                foreach (WELVORO.Core.Models.CurrencyConversionRouteConfig route in conversion.Routes)
                {
                    xp.CurrencyConversionRoutes.Add(route);
                    addedRoutes.Add(route);
                }
                if (conversion.Quotes.Any(new Func<WELVORO.Core.Models.Tick, bool>(admission.A)))
                {
                    throw new InvalidOperationException(StringTable.jM());
                }
            }
            // Accounts and margin schedules are derived only after the additions above, so the new
            // instrument's ExecutionAccountId can be found at the later dictionary lookup.
            Dictionary<string, ExecutionAccountConfig> executionAccounts = a(xp, xd);
            Dictionary<string, MarginScheduleConfig> marginSchedules = A(xp, executionAccounts);
            a(xp, executionAccounts);
            // Every route the declaration names must match at most one configured route through
            // SingleOrDefault, which throws if two match. Each field must then agree exactly; for
            // example, MaxQuoteAgeSeconds 30 must equal a MaxQuoteAge of 30 seconds. Direction is
            // compared by its string form.
            foreach (WELVORO.Core.Models.CurrencyConversionRouteDeclaration routeDeclaration in declaration.CurrencyConversionRoutes)
            {
                BacktestEngine.Bi routeMatch = new BacktestEngine.Bi();
                routeMatch.ayc = routeDeclaration;
                WELVORO.Core.Models.CurrencyConversionRouteConfig configuredRoute = xp.CurrencyConversionRoutes
                    .SingleOrDefault(new Func<WELVORO.Core.Models.CurrencyConversionRouteConfig, bool>(routeMatch.A));
                if (configuredRoute is null
                    || configuredRoute.InstrumentId != routeMatch.ayc.InstrumentId
                    || configuredRoute.FromCurrency != routeMatch.ayc.FromCurrency
                    || configuredRoute.ToCurrency != routeMatch.ayc.ToCurrency
                    || configuredRoute.SourceResolution != WELVORO.Core.Models.Timeframe.Parse(routeMatch.ayc.SourceResolution)
                    || configuredRoute.MaxQuoteAge != TimeSpan.FromSeconds(routeMatch.ayc.MaxQuoteAgeSeconds)
                    || configuredRoute.Direction.ToString() != routeMatch.ayc.Direction)
                {
                    throw new InvalidOperationException(StringTable.jm() + routeMatch.ayc.Id + StringTable.jN());
                }
            }
            if (xd)
            {
                ResolvedCurrencyConversionAddition liveConversion = resolved.CurrencyConversion;
                if (liveConversion is not null)
                {
                    // When ye is null, a new converter is created with no routes, and the added
                    // routes and quotes are then applied. The result replaces ye, while yd is left
                    // unchanged until every check has passed.
                    ye = (previousConverter ?? new A.j(
                        Array.Empty<WELVORO.Core.Models.CurrencyConversionRouteConfig>(),
                        xp.LiveCurrencyMaximumFillLag,
                        new Func<WELVORO.Core.Models.Symbol, DateTime, bool>(this.B),
                        !xh,
                        new Func<DateTime>(admission.A))).A(liveConversion.Routes, liveConversion.Quotes);
                }
                // Each configured route, old and new, is called on ye, or on yd when ye is null,
                // with a decimal value of one at the admission instant.
                foreach (WELVORO.Core.Models.CurrencyConversionRouteConfig route in xp.CurrencyConversionRoutes)
                {
                    (ye ?? yd).A(route.FromCurrency, route.ToCurrency, decimal.One, admission.axy);
                }
            }

            // The Dictionary indexer throws KeyNotFoundException when the instrument's account is
            // absent, and that exception is wrapped like any other failure.
            ExecutionAccountConfig account = executionAccounts[admission.aya.ExecutionAccountId];
            if (!xd)
            {
                this.A(admission.aya, dataLoader, admission.axy).GetAwaiter().GetResult();
            }
            // The warm-up engine shares only the data loader and gets its own EventBus with no
            // logger. The finally block calls its E method on every path once it exists.
            warmupEngine = new BacktestEngine(dataLoader, new EventBus((ILogger<EventBus>)null), null);
            warmupEngine.A(xp, xd);
            // Only when xd is false does the warm-up engine run its two preparation steps. A
            // result is kept in admission.ayb only if a historical quote execution or quote source
            // is configured. When xd is true, a corporate action policy is rejected instead.
            if (!xd)
            {
                warmupEngine.A(xp, CancellationToken.None, admission.aya, dataLoader, admission.axy).GetAwaiter().GetResult();
                warmupEngine.A(xp, CancellationToken.None, admission.aya.Symbol, admission.axy).GetAwaiter().GetResult();
                if (xp.HistoricalQuoteExecution != null || xp.ExecutionQuoteSource != null)
                {
                    admission.ayb = this.A(warmupEngine, resolved, admission.axy).GetAwaiter().GetResult();
                }
            }
            else if (admission.aya.CorporateActionPolicy != null)
            {
                throw new NotSupportedException(StringTable.jn());
            }
            Func<SymbolConfig, CancellationToken, Task> prepare = resolved.PrepareAsync;
            if (prepare != null)
            {
                prepare(admission.aya, CancellationToken.None).GetAwaiter().GetResult();
            }
            // Prepared history only exists alongside a conversion addition, which requires xd to
            // be true. In that case ye was assigned above, so the later ye.A call has a converter.
            // The history's cut-off must be a UTC value no earlier than the admission instant.
            Func<(IReadOnlyList<WELVORO.Core.Models.Tick>, DateTime)> preparedHistory = resolved.CurrencyConversion?.PreparedQuoteHistory;
            if (preparedHistory != null)
            {
                BacktestEngine.BJ history = new BacktestEngine.BJ();
                history.ayd = preparedHistory();
                if (history.ayd.Item1.Any(new Func<WELVORO.Core.Models.Tick, bool>(history.A)))
                {
                    throw new NotSupportedException(StringTable.jn());
                }
                if (history.ayd.Item2.Kind != DateTimeKind.Utc || history.ayd.Item2 < admission.axy)
                {
                    throw new InvalidOperationException(StringTable.jO());
                }
                ye.A(history.ayd.Item1);
            }
            // Conversion instruments are registered only after every validation above. Each one
            // goes into registeredConversionInstruments right after its position-manager
            // registration, so the catch unregisters only those that actually got that far.
            foreach (SymbolConfig conversionInstrument in conversionInstruments)
            {
                ExecutionAccountConfig conversionAccount = executionAccounts[conversionInstrument.ExecutionAccountId];
                ((WELVORO.Engine.Portfolio.ExecutionAccountPositionManager)wh).RegisterSymbol(conversionInstrument.Symbol, conversionAccount.AccountingMode);
                registeredConversionInstruments.Add(conversionInstrument);
                xf.Add(conversionInstrument.Symbol, a(xp, conversionInstrument));
                this.A(xp, conversionInstrument, marginSchedules);
            }

            // yd is switched to the extended converter only after history priming has succeeded,
            // and wj is reconfigured to call through the new yd.
            if (xd && resolved.CurrencyConversion != null)
            {
                yd = ye;
                wj.ConfigureCurrencyConversion(xp.PortfolioReportingCurrency, new Func<string, string, decimal, DateTime, decimal>(yd.A), new Func<string, string, DateTime, WELVORO.Engine.Native.NativeCurrencyConversionObservation>(yd.A));
            }
            (wh as WELVORO.Engine.Portfolio.ExecutionAccountPositionManager ?? throw new InvalidOperationException(StringTable.jo())).RegisterSymbol(admission.aya.Symbol, account.AccountingMode);
            symbolRegistered = true;
            xf.Add(admission.aya.Symbol, a(xp, admission.aya));
            this.A(xp, admission.aya, marginSchedules);
            // Swap data is taken from the warm-up engine's xi only for accounts that enable swaps.
            if (account.EnableSwaps)
            {
                xi[admission.aya.Symbol] = warmupEngine.xi[admission.aya.Symbol];
            }
            zz ??= new Dictionary<WELVORO.Core.Models.Symbol, WELVORO.Data.Loading.IDataLoader>();
            zz[admission.aya.Symbol] = dataLoader;
            // The first admission with xd true creates aaf. When xo has a value, aaf is seeded
            // with xo under xq.
            if (xd && aaf == null)
            {
                aaf = new Dictionary<WELVORO.Core.Models.Symbol, DateTime>();
                DateTime? primaryAddedAt = xo;
                if (primaryAddedAt.HasValue)
                {
                    aaf[xq] = primaryAddedAt.GetValueOrDefault();
                }
            }
            d(xp);
            wj.SetInstrumentUniverse(xp.Symbols.Select(new Func<SymbolConfig, WELVORO.Core.Models.Symbol>(BacktestEngine.U.air.r)));
            if (!xd && warmupEngine.vy.TryGetValue(admission.aya.Symbol, out BacktestEngine.sf timeZone))
            {
                vy[admission.aya.Symbol] = timeZone;
            }
            // Only entries from index yk onward are merged with the warm-up engine's timeline;
            // earlier entries stay in place. Sorting is by time, then kind, then two ordinal
            // string keys. For example, with 10 entries and yk of 4, the first 4 are kept and the
            // last 6 are re-sorted together with the warm-up entries.
            List<sr> mergedTimeline = yh.Skip(yk).Concat(warmupEngine.yh).OrderBy(new Func<sr, DateTime>(BacktestEngine.U.air.A)).ThenBy(new Func<sr, CorporateActionTimelineKind>(BacktestEngine.U.air.a)).ThenBy(new Func<sr, string>(BacktestEngine.U.air.B), StringComparer.Ordinal).ThenBy(new Func<sr, string>(BacktestEngine.U.air.b), StringComparer.Ordinal).ToList<sr>();
            yh.RemoveRange(yk, yh.Count - yk);
            yh.AddRange(mergedTimeline);

            // Admission is deferred when xd is false and no warm-up result was produced. A
            // deferred admission skips OnAccepted and commit here and instead raises the pending
            // flag.
            bool deferred = admission.ayb == null && !xd;
            if (admission.ayb != null)
            {
                zu.Add(admission.aya.Symbol, admission.ayb);
                zv?.A(admission.aya, admission.ayb.Bars);
                if (HistoricalEventQuotesEnabled)
                {
                    this.A(admission.aya.Symbol, admission.ayb.PriorQuote);
                    foreach ((DateTime, DateTime) primedWindow in admission.ayb.PrimedWindows)
                    {
                        zx.Add((admission.ayb.Source, admission.aya.Symbol.Ticker, primedWindow.Item1, primedWindow.Item2));
                    }
                }
            }
            if (deferred)
            {
                aaa = true;
                DateTime? earliestAddedAt = aab;
                // aab keeps the earliest pending admission time. For example, with aab at 10:00,
                // admitting at 09:30 sets it to 09:30, while admitting at 11:00 leaves 10:00.
                aab = earliestAddedAt.HasValue && earliestAddedAt.GetValueOrDefault() < admission.axy ? earliestAddedAt.GetValueOrDefault() : admission.axy;
            }
            else
            {
                resolved.OnAccepted?.Invoke(admission.aya);
                Func<SymbolConfig, CancellationToken, Task> commit = resolved.CommitAsync;
                if (commit != null)
                {
                    commit(admission.aya, CancellationToken.None).GetAwaiter().GetResult();
                }
            }
            // The market-open function is replaced when a non-deferred admission finds xl
            // non-empty, or whenever an equity session calendar is configured.
            if ((!deferred && xl.Count > 0) || xp.EquitySessionCalendar != null)
            {
                wj.SetMarketOpenFunction(new Func<WELVORO.Core.Models.Symbol, DateTime, bool>(admission.A));
            }
            yg = xp.MarketBarCapture;
            WELVORO.Core.Models.Symbol symbol = admission.aya.Symbol;
            return symbol;
        }
        catch (Exception exception)
        {
            // Rollback runs only once a configuration was resolved. Each cleanup step tolerates
            // parts that were never reached, because removing an absent item or key does nothing.
            if (admission.aya != null)
            {
                Func<SymbolConfig, CancellationToken, Task> rollback = resolved?.RollbackAsync;
                if (rollback != null)
                {
                    try
                    {
                        // A failing rollback hook does not stop the cleanup; its exception is
                        // combined with the original one into an AggregateException.
                        rollback(admission.aya, CancellationToken.None).GetAwaiter().GetResult();
                    }
                    catch (Exception rollbackException)
                    {
                        exception = new AggregateException(exception, rollbackException);
                    }
                }
                xp.Symbols.Remove(admission.aya);
                foreach (SymbolConfig conversionInstrument in conversionInstruments)
                {
                    xp.Symbols.Remove(conversionInstrument);
                }
                foreach (WELVORO.Core.Models.CurrencyConversionRouteConfig route in addedRoutes)
                {
                    xp.CurrencyConversionRoutes.Remove(route);
                }
                // The converter fields are restored to their snapshots. wj is reconfigured only
                // when the restored yd is non-null.
                ye = previousConverter;
                yd = previousActiveConverter;
                if (yd != null)
                {
                    wj.ConfigureCurrencyConversion(xp.PortfolioReportingCurrency, new Func<string, string, decimal, DateTime, decimal>(yd.A), new Func<string, string, DateTime, WELVORO.Engine.Native.NativeCurrencyConversionObservation>(yd.A));
                }
                foreach (SymbolConfig conversionInstrument in registeredConversionInstruments)
                {
                    xl.Remove(conversionInstrument.Symbol);
                    ((WELVORO.Engine.Portfolio.ExecutionAccountPositionManager)wh).A(conversionInstrument.Symbol);
                    wj.k(conversionInstrument.Symbol);
                    xf.Remove(conversionInstrument.Symbol);
                    wq.Remove(conversionInstrument.Symbol);
                    xi.Remove(conversionInstrument.Symbol);
                    xm.Remove(conversionInstrument.Symbol);
                }

                // Warm-up results are removed from every map that may have received them.
                // admission.ayb.A is awaited last, and any failure there is aggregated like the
                // rollback-hook failure.
                if (admission.ayb != null)
                {
                    zu.Remove(admission.aya.Symbol);
                    zt.Remove(admission.aya.Symbol);
                    zv?.A(admission.aya.Symbol);
                    zj.Remove(admission.aya.Symbol);
                    zs.Remove(admission.aya.Symbol);
                    zx.RemoveWhere(new Predicate<(WELVORO.Data.Loading.IHistoricalExecutionQuoteSource, string, DateTime, DateTime)>(admission.A));
                    try
                    {
                        admission.ayb.A().AsTask().GetAwaiter().GetResult();
                    }
                    catch (Exception releaseException)
                    {
                        exception = new AggregateException(exception, releaseException);
                    }
                }

                // RemoveAll also removes the timeline entries that the merge above added for this
                // symbol.
                if (symbolRegistered)
                {
                    (wh as WELVORO.Engine.Portfolio.ExecutionAccountPositionManager)?.A(admission.aya.Symbol);
                    wj.k(admission.aya.Symbol);
                    xf.Remove(admission.aya.Symbol);
                    wq.Remove(admission.aya.Symbol);
                    xl.Remove(admission.aya.Symbol);
                    wr.Remove(admission.aya.Symbol);
                    xi.Remove(admission.aya.Symbol);
                    xm.Remove(admission.aya.Symbol);
                    wv.Remove(admission.aya.Symbol);
                    vy.Remove(admission.aya.Symbol);
                    zz?.Remove(admission.aya.Symbol);
                    yh.RemoveAll(new Predicate<BacktestEngine.sr>(admission.A));
                }

                // The instrument universe is recomputed from xp after the removals, and the
                // pending flag, earliest time and added-at map go back to their snapshots.
                d(xp);
                wj.SetInstrumentUniverse(xp.Symbols.Select(new Func<SymbolConfig, WELVORO.Core.Models.Symbol>(BacktestEngine.U.air.S)));
                aaa = previousPending;
                aab = previousEarliestAddedAt;
                aaf = previousAddedAtBySymbol;
            }
            // Every failure, restored or not, is rethrown as BacktestEngine.R. Its message
            // combines the declaration id, symbol, formatted admission time and inner message, and
            // the original exception is kept as its inner exception.
            throw new BacktestEngine.R($"{StringTable.jP()}{declaration.Id}{StringTable.jp()}{declaration.Symbol}{StringTable.jQ()}{admission.axy.ToString(StringTable.Cy())}{StringTable.Jt()}{exception.Message}", exception);
        }
        finally
        {
            warmupEngine?.E();
        }
    }
}
