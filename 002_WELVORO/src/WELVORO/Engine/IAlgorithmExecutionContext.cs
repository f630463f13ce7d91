using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine;

/// <summary>
/// Execution surface exposed to algorithms during init and event callbacks.
/// All portfolio mutations go through <see cref="Orders"/>; algorithms may
/// not access broker state outside this context.
/// </summary>
public interface IAlgorithmExecutionContext
{
    /// <summary>
    /// Take time from here rather than DateTime.Now, so that schedules and decay follow the run
    /// clock described on Config below.
    /// </summary>
    DateTime CurrentTime { get; }
    bool IsWarmingUp { get; }
    IEventBus EventBus { get; }
    /// <summary>
    /// Read positions here, but take capital figures from Equity and make every change through
    /// Orders.
    /// </summary>
    IPositionManager Positions { get; }

    /// <summary>
    /// Read-only, unleveraged equity snapshot. Use this (not
    /// <see cref="Positions"/>) for any equity calculation — it guarantees
    /// each strategy sees only its own capital for
    /// both position delta and cash.
    /// </summary>
    IAlgorithmEquityView Equity { get; }

    /// <summary>
    /// Order placement / cancellation / status surface. Every operation
    /// returns an auditable receipt; nothing here mutates state outside the
    /// managed <see cref="IPositionManager"/>.
    /// </summary>
    IOrderExecutionContext Orders { get; }

    /// <summary>
    /// The active backtest's configuration. This exposes the run clock
    /// (<see cref="BacktestConfig.Clock"/>, including the resume start) and
    /// every other run setting to algorithms/plug-ins, which must evaluate
    /// scheduling and decay against the run clock rather than the OS wall
    /// clock.
    /// </summary>
    BacktestConfig Config { get; }

    /// <summary>
    /// The primary <see cref="Symbol"/>
    /// the engine resolved from this algorithm's
    /// <c>[AlgorithmInstrument('...', ...)]</c> attribute(s) — or from
    /// the explicit <c>BacktestConfig.PrimaryInstrument</c> the API /
    /// CLI launch supplied. This is the Symbol
    /// <see cref="WELVORO.Engine.Execution.OrderTradePhaseDriver.ProcessBarAsync"/>
    /// keys the algorithm's <c>Orders</c> calls against, accepting both
    /// the equity (<c>SPY</c>) and futures-continuous (<c>CME_MINI_CONTINUOUS</c>)
    /// universes structurally.
    ///
    /// When the algorithm declares no <c>[AlgorithmInstrument]</c>
    /// AND no <c>BacktestConfig.PrimaryInstrument</c> was supplied,
    /// this defaults to <see cref="WELVORO.Core.Models.Symbol.SPY"/> so
    /// the legacy single-stock path
    /// keeps working without per-algorithm edits. See
    /// <see cref="WELVORO.Core.Models.AssetClass"/> for the per-asset-class
    /// margin / tick / contract semantics this Symbol participates in
    /// once the algorithm declares a multi-instrument universe.
    /// </summary>
    Symbol PrimaryInstrument { get; }

    /// <summary>
    /// Portfolio-allocation hook: deliver a position that was
    /// recovered from a <see cref="BacktestCheckpoint"/> straight into this
    /// context's <see cref="Positions"/> WITHOUT firing a fill. The
    /// <see cref="IPositionManager"/> mutation surface is deliberately
    /// fill-only (no external party mutates
    /// <c>IPositionManager</c> except the adapter's fill path), so recovery —
    /// which is not an exchange fill — uses this sanctioned, explicit door to
    /// restore the per-strategy position a resumed strategy was carrying.
    /// Returns nothing: there is no executed quantity to report for a
    /// restored position. Call only from a recovery path (e.g.
    /// <c>BacktestPhaseDriver.TryRecoverCheckpointAsync</c>), never in place
    /// of a real <c>Orders…</c> fill receipt.
    /// </summary>
    void InjectRecoveredPosition(Symbol symbol, decimal signedQuantity, decimal entryPrice, DateTime entryTime);

    /// <summary>
    /// Register a <see cref="BarConsolidator"/> builder for
    /// <paramref name="symbol"/>; the engine instantiates the
    /// consolidator during init and routes every primary-Timeframe
    /// <see cref="BarEvent"/> through it.
    /// The
    /// <paramref name="targetTimeframe"/> must be STRICTLY larger than
    /// the algorithm's primary Timeframe
    /// (<see cref="Config"/>.<see cref="BacktestConfig.Timeframe"/>).
    ///
    /// Algorithms register consolidators from within
    /// <see cref="WELVORO.Engine.Abstractions.WELVOROAlgorithm.Initialize"/>;
    /// the engine instantiates the underlying
    /// <see cref="WELVORO.Engine.BarConsolidator"/> after init returns.
    /// Subscriptions for the produced
    /// <see cref="WELVORO.Core.Events.MultiBarEvent"/> follow the same
    /// pattern as raw <see cref="WELVORO.Core.Events.BarEvent"/>s: the
    /// engine wires the consolidator into the
    /// <see cref="IEventBus"/> hot path so
    /// <see cref="WELVORO.Engine.Abstractions.WELVOROAlgorithm.OnBarAsync"/>
    /// receives the produced event without the algorithm needing to
    /// know about consolidation internals.
    /// </summary>
    void RegisterConsolidator(Symbol symbol, Timeframe targetTimeframe);

    /// <summary>
    /// Latest close price the execution overlay has observed for
    /// <paramref name="symbol"/>. Returns
    /// <c>0m</c> when no Bar for that symbol has been observed yet —
    /// the underlying position manager short-circuits margin /
    /// covered-short checks for unpriced symbols (the runtime equivalent
    /// of a fresh session). Algorithms in
    /// <c>OnBarAsync()</c> typically call this to mark-to-market prior
    /// position state against the most recent close before deciding
    /// whether to keep / flatten / re-enter.
    /// </summary>
    decimal GetLastPrice(Symbol symbol);

    /// <summary>
    /// Contract multiplier (P&amp;L per point move) for
    /// <paramref name="symbol"/>. Returns
    /// <c>1m</c> for equity symbols and the contract size for futures,
    /// e.g. <c>50m</c> for the CME E-mini S&amp;P 500.
    /// See <see cref="AssetClass.GetDefaultContractSize"/>.
    /// </summary>
    decimal GetContractSize(Symbol symbol);

    /// <summary>
    /// Per-symbol effective equity:
    /// the alpha module's slice of account
    /// equity for ONE asset class. Backtests with a single registered
    /// symbol return <see cref="IPositionManager.Equity"/>;
    /// multi-symbol backtests (where an algorithm uses the same
    /// <see cref="IAlgorithmExecutionContext"/> for both equity and
    /// futures instruments) can apply per-asset-class margin allocation.
    /// </summary>
    decimal GetAccountEquity(Symbol symbol);

    /// <summary>
    /// Register a named callback to run daily at <paramref name="timeOfDay"/>
    /// on the run clock.
    /// </summary>
    void Schedule(string name, TimeSpan timeOfDay, Action callback);

    /// <summary>
    /// Remove the scheduled callback registered under <paramref name="name"/>.
    /// </summary>
    void Unschedule(string name);

    /// <summary>
    /// Start a timer that invokes <paramref name="callback"/> every
    /// <paramref name="interval"/> of run-clock time.
    /// </summary>
    void StartTimer(TimeSpan interval, Action callback);

    /// <summary>
    /// Stop the timer that invokes <paramref name="callback"/>.
    /// </summary>
    void StopTimer(Action callback);

    /// <summary>
    /// Register an additional instrument for execution + bar delivery
    /// during this backtest. Returns the added Symbol.
    ///
    /// Default behavior: throws NotSupportedException so
    /// callers (anything still on the v1 single-symbol path) still
    /// fail fast — they need to declare the capability explicitly.
    /// </summary>
    Symbol AddInstrument(InstrumentDeclaration declaration)
    {
        // The default throws rather than ignoring the call. A context that does not override it
        // then fails at registration, instead of running on without the requested instrument.
        // SetFillStyle below does the opposite and ignores the call silently. Default interface
        // members can only be reached through an IAlgorithmExecutionContext reference, not through
        // a variable typed as an implementing class that lacks its own override.
        throw new NotSupportedException(
            "This IAlgorithmExecutionContext does not implement Phase 13 "
            + "runtime multi-instrument support. The engine-backed context "
            + "(WELVORO.Engine.AlgorithmExecutionContext) supports AddInstrument; "
            + "v2 callers operate in the v1 single-instrument Execute() path "
            + "and throw this default-path on AddInstrument — verified "
            + "additive invariant from the Execute() no-arg default impl.");
    }

    /// <summary>
    /// Set the engine's per-symbol fill simulation style. Call from
    /// <see cref="WELVORO.Engine.Abstractions.WELVOROAlgorithm.Initialize"/>
    /// before any bar arrives.
    ///
    /// Default behavior: the call is ignored.
    /// </summary>
    public void SetFillStyle(Symbol symbol, FillStyle fillStyle)
    {
    }

    /// <summary>
    /// The most recent <paramref name="count"/> bars for
    /// <paramref name="symbol"/>.
    ///
    /// Default behavior: throws NotSupportedException.
    /// </summary>
    public IReadOnlyList<Bar> History(Symbol symbol, int count)
    {
        // This throws rather than returning an empty list, so a strategy cannot mistake a context
        // without history support for a symbol that simply has no bars yet. Strategies that must
        // run on any context need to guard this call.
        throw new NotSupportedException(
            "This IAlgorithmExecutionContext does not support multi-symbol history.");
    }

    /// <summary>
    /// The currently active futures contract behind <paramref name="symbol"/>.
    ///
    /// Default behavior: returns <c>null</c>.
    /// </summary>
    public string? GetActiveFuturesContract(Symbol symbol)
    {
        // Null here means both that the context has no futures support and that no contract is
        // known. Callers cannot tell the two apart and must handle null before using the result,
        // for example in a contract comparison or a roll decision.
        return null;
    }

    /// <summary>
    /// Request a roll of the continuous futures series
    /// <paramref name="continuousSymbol"/> to its next contract.
    ///
    /// Default behavior: returns <c>false</c>.
    /// </summary>
    public bool RequestFuturesRoll(string continuousSymbol)
    {
        // False covers both a context that cannot roll and a refused roll. After false, assume the
        // active contract is unchanged.
        return false;
    }
}
