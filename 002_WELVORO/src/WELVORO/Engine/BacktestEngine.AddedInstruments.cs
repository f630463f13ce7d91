/*
 * Turns each replayed tick into consolidated bars and registers extra instruments on the engine
 * before replay begins. Per tick, higher-timeframe consolidators run only when the base
 * consolidator yields a finished base bar. Instruments come in two ways: a bare declaration
 * resolved through the configured resolver, or an already resolved instrument. Both first look for
 * a matching run symbol and return it, and both pass a factory and a registration time to A.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private static void EmitConsolidatedBars(sl context)
    {
        var tickData = context.CurrentTickData;
        var baseConsolidator = context.BaseConsolidator;
        // The out baseBar is only read inside the block, so higher timeframes are fed only when
        // this call to A returns true.
        if (baseConsolidator is not null &&
            A(baseConsolidator,
                context.Config.Symbol,
                in tickData,
                context.CurrentTickInBarSession,
                out var baseBar,
                BarVolumeSemantics.ResolveKind(context.Config.Symbol)))
        {
            A(
                context.Config.Symbol,
                context.CalendarTickConsolidators,
                in tickData,
                context.CurrentTickInBarSession,
                context.CompletedHigherTimeframeBars);

            // Each higher-timeframe consolidator receives the same base bar and is asked to flush
            // at that bar's end time, in list order.
            foreach (var consolidator in context.HigherTimeframeConsolidators)
            {
                consolidator.Update(baseBar);
                consolidator.FlushIfCompleted(baseBar.EndTime);
            }
        }

        // Runs on every call, even when no base bar was produced, so the list starts empty for the
        // next tick.
        context.CompletedHigherTimeframeBars.Clear();
    }

    /// <summary>
    /// A per-symbol loader in zz takes precedence; a missing map or a missing entry falls back to
    /// we.
    /// </summary>
    private IDataLoader DataLoaderFor(Symbol symbol) =>
        zz is not null &&
        zz.TryGetValue(symbol, out var resolvedLoader)
            ? resolvedLoader
            : we;

    /// <summary>
    /// Yields aab only while aaa is set, otherwise null.
    /// </summary>
    private DateTime? ActiveExecutionEnvelopeUtc() =>
        aaa ? aab : null;

    public Symbol AddInstrument(InstrumentDeclaration declaration)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        if (!xc || xp is null)
            throw new InvalidOperationException("Instruments must be declared before replay starts.");

        // SingleOrDefault throws if two run symbols carry the same instrument id. A match returns the
        // existing symbol instead of registering it again.
        var symbolConfig = xp.Symbols.SingleOrDefault(s => s.Declaration is not null && s.Declaration.Id == declaration.Id);
        // Only reached when exactly one run symbol carries this id; zero matches skip to
        // registering a new one.
        if (symbolConfig is not null)
        {
            // Reference-equal declarations return at once; otherwise A decides whether the two
            // still count as the same instrument.
            if (symbolConfig.Declaration == declaration || A(symbolConfig, declaration))
                return symbolConfig.Symbol;

            throw new R(
                $"Instrument '{declaration.Id}' conflicts with its existing run instrument.",
                new InvalidOperationException("An instrument declaration must match the run instrument it refers to."));
        }

        // Sits after the existing-id lookup, so re-declaring a run instrument still succeeds when
        // a simulation account exists or open positions are marked at the end.
        if ((xp.TerminalPositionHandling?.MarksOpen ?? false) ||
            xp.ExecutionAccounts.Any(account => account.IsSimulation))
        {
            throw new NotSupportedException(
                "Instruments must register mark-to-market through a simulation execution account before using them for simulated execution.");
        }

        if (string.IsNullOrWhiteSpace(declaration.Id) ||
            string.IsNullOrWhiteSpace(declaration.Symbol) ||
            string.IsNullOrWhiteSpace(declaration.DataFeedId))
        {
            throw new ArgumentException("Instrument id, symbol and data-feed must be provided.", nameof(declaration));
        }

        // The registration time is read from xb when the declaration arrives.
        var addedAtUtc = xb;
        var instrumentResolver = xp.InstrumentResolver ?? throw new R(
                $"Instrument '{declaration.Id}' is executable, but the backtest configuration did not register an instrument-resolution adapter.",
                new NotSupportedException("An instrument resolver is required to turn an engine-owned declaration into a resolved data and execution instrument."));
        // The resolver is wrapped in a lambda rather than called here, leaving the call to A.
        return A(declaration, addedAtUtc, () => instrumentResolver(declaration));
    }

    public Symbol RegisterResolvedInstrument(
        ResolvedRunInstrument resolved,
        DateTime addedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        // Unlike AddInstrument, this also requires xd to be set.
        if (!xc || !xd || xp is null)
            throw new InvalidOperationException("Resolved instruments must be registered before replay starts.");
        // Kind must be exactly Utc; Local and Unspecified values are rejected.
        if (addedAtUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentException("The registration time must be a UTC timestamp.", nameof(addedAtUtc));

        var identity = resolved.Configuration;

        // Matches on the declaration itself, not the id; a match must agree on account,
        // resolutions and symbol or registration fails.
        var symbolConfig = xp.Symbols.SingleOrDefault(s => s.Declaration == identity.Declaration);
        if (symbolConfig is not null)
        {
            if (symbolConfig.ExecutionAccountId != identity.ExecutionAccountId ||
                symbolConfig.DataResolution != identity.DataResolution ||
                symbolConfig.Symbol != identity.Symbol ||
                symbolConfig.SourceResolution != identity.SourceResolution)
            {
                throw new InvalidOperationException(
                    $"The resolved identity for '{identity.InstrumentId}' is inconsistent with its existing run instrument.");
            }

            return symbolConfig.Symbol;
        }

        var engineIdentity = identity.Symbol.EngineIdentity
            ?? throw new InvalidOperationException("The resolved symbol does not carry an engine identity.");
        var executionScope = engineIdentity.ParseExecutionScope();

        // With no declaration attached, one is built from the resolved identity and the engine
        // identity's execution scope; a null SourceResolution stays null.
        var declaration = identity.Declaration ?? new InstrumentDeclaration
        {
            Id = identity.InstrumentId,
            Symbol = identity.Symbol.Ticker,
            DataFeedId = executionScope.DataFeedId,
            DataFeedAccountId = executionScope.DataFeedAccountId,
            ExecutionAccountId = identity.ExecutionAccountId,
            DataResolution = identity.DataResolution.ToString(),
            SourceResolution = identity.SourceResolution?.ToString(),
        };

        // The factory hands back the already resolved instrument.
        return A(declaration, addedAtUtc, () => resolved);
    }
}
