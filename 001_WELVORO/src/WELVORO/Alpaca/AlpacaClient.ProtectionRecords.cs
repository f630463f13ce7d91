/*
 * Declares the immutable value types that the Alpaca client uses to describe position protection
 * and market-data status: optional stop-loss and take-profit prices, a price with an ambiguity
 * flag, an exit plan that joins levels with managed root orders and protection flags, and a
 * market-data snapshot with readiness and faults.
 */
using System;
using System.Collections.Generic;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy {
    private readonly partial record struct ProtectionState;

    /// <summary>
    /// Both levels default to null, so a default ProtectionLevels sets neither a stop-loss nor a
    /// take-profit.
    /// </summary>
    private readonly record struct ProtectionLevels(decimal? StopLoss = null, decimal? TakeProfit = null);

    /// <summary>
    /// The flag sits beside the price, so a null Price can mean either no price or an ambiguous
    /// one.
    /// </summary>
    private readonly record struct AmbiguousPrice(decimal? Price, bool IsAmbiguous);

    /// <summary>
    /// The two booleans mark protection outside ManagedRootOrders or without a clear level.
    /// </summary>
    private readonly record struct ExitPlan(ProtectionLevels State, IReadOnlyList<OrderSnapshot> ManagedRootOrders, bool HasUnmanagedProtection, bool HasAmbiguousProtection);

    internal sealed partial record AlpacaMarketDataSnapshot(bool Ready, LiveBrokerMarketDataFault TerminalFault, IReadOnlyList<LiveBrokerMarketDataFault> BarFaults);
}
