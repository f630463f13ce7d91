using WELVORO.Engine.Native;
using WELVORO.Core.Events;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Collections.Immutable;
using Microsoft.Extensions.Logging;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Engine.CorporateActions;

namespace WELVORO.Engine;

/// <summary>
/// The main engine that orchestrates the execution of a trading algorithm during a backtest.
/// It manages data flow, order execution, and state management while delegating specific computations 
/// and behaviors to domain-focused services.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Equality covers all five members, so events sharing a timestamp and kind stay distinct when
    /// the action, policy or fingerprint differs.
    /// </summary>
    private sealed record PendingCorporateActionTimelineEvent(
        DateTime TimestampUtc,
        CorporateActionTimelineKind Kind,
        HistoricalCorporateAction Action,
        CorporateActionPolicy Policy,
        CorporateActionSourceFingerprint SourceFingerprint);

    private sealed record DividendComponentPlan(
        string PositionIdentity,
        decimal SignedEntitledQuantity,
        decimal SourceAmount);

    /// <summary>
    /// Record equality compares Components by list reference, not element by element, so two plans
    /// with equal entries in separate lists are not equal.
    /// </summary>
    private sealed record DividendActionPlan(
        HistoricalCashDividendAction Action,
        IReadOnlyList<DividendComponentPlan> Components);

    /// <summary>
    /// Two requests count as equal only when every member here matches; a setting not listed takes
    /// no part in the comparison.
    /// </summary>
    private sealed record BacktestRequestIdentity(
        Symbol Symbol,
        DateTime StartDate,
        DateTime EndDate,
        Timeframe DataResolution,
        Timeframe SourceResolution,
        Timeframe LoadedSourceResolution,
        BarPeriodAlignment BarAlignment,
        AlgorithmDispatchMode AlgorithmDispatchMode,
        string ConsolidationSignature,
        bool EnableExtendedHours,
        string MarketScheduleIdentity);
}
