using System;
using System.Runtime.CompilerServices;
using WELVORO.Core.Futures;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Core.Risk;
using WELVORO.Data;
using WELVORO.Engine.CorporateActions;
using WELVORO.Engine.Execution;

namespace WELVORO.Engine;

/// <summary>
/// Strategy surface driven by the engine during a run.
/// </summary>
public interface IAlgorithm
{
    /// <summary>
    /// Only member here that receives the execution context, so anything needed later must be kept
    /// from this call.
    /// </summary>
    void Initialize(IAlgorithmExecutionContext context);
    void OnStart();
    void OnBar(Bar bar);
    void OnData(DataSlice slice);
    void OnEnd();
    void OnTick(Tick tick);
    void OnError(Exception exception);
    void OnWarmupComplete();

    /// <summary>
    /// Updates the algorithm's indicators for the given bar.
    /// </summary>
    void UpdateIndicatorsForBar(Bar bar);

    /// <summary>
    /// Gets or sets whether <see cref="OnBar"/> skips its own indicator update.
    /// </summary>
    bool SkipIndicatorUpdateInOnBar { get; set; }
}

/// <summary>
/// Optional tick surface that receives ticks in their compact form.
/// </summary>
public interface ICompactTickAlgorithm
{
    /// <summary>
    /// The in modifier passes the tick by read-only reference, so the handler cannot reassign the
    /// caller's value.
    /// </summary>
    void OnTick(in AlgorithmTick tick);
}

/// <summary>
/// Optional futures-roll notification surface. Algorithms implement it when roll events should
/// adjust strategy state but do not need algorithm-owned liquidation.
/// </summary>
public interface IFuturesRollConsumer
{
    /// <summary>
    /// Roll notification alone; implementing it does not make the algorithm responsible for
    /// liquidating positions around the roll.
    /// </summary>
    void OnFuturesContractRolled(FuturesRollInfo roll);
}
/// <summary>
/// Represents additive futures auto-roll configuration declared by an algorithm.
/// </summary>
/// <remarks>
/// Continuous runs require its <see cref="IRunScopedAlgorithm"/> cleanup contract so adapter-owned
/// coordinators and adjusted-price views cannot outlive the run.
/// </remarks>
public interface IFuturesAutoRollSettings
{
    /// <summary>
    /// Gets automatic snapshot selection, open handling, validation, policy, and budgets.
    /// </summary>
    FuturesAutoRoll FuturesAutoRoll { get; }
}


/// <summary>
/// Optional surface for discarding an algorithm's remembered indicator history.
/// </summary>
public interface IIndicatorHistoryReset
{
    /// <summary>
    /// Discards remembered indicator history for the given symbol.
    /// </summary>
    void ResetIndicators(Symbol symbol);
}

/// <summary>
/// Optional market-depth notification surface.
/// </summary>
public interface IMarketDepthConsumer
{
    /// <summary>
    /// Depth arrives with its symbol as a separate argument, so one consumer can serve several
    /// symbols.
    /// </summary>
    void OnMarketDepth(Symbol symbol, DepthSnapshot depth);
}

/// <summary>
/// Optional trade-print notification surface.
/// </summary>
public interface IMarketTradeConsumer
{
    void OnMarketTrade(Symbol symbol, TradePrint trade);
}

/// <summary>
/// Cleanup contract for algorithms whose state must not outlive a run.
/// </summary>
public interface IRunScopedAlgorithm
{
    /// <summary>
    /// Continuous runs with auto-roll settings rely on this, so adapter-owned coordinators and
    /// adjusted-price views are released when the run ends.
    /// </summary>
    void DetachFromExecutionContext();
}
