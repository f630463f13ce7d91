/*
 * Declares part of the Interactive Brokers client: a value snapshot of an order's fields, and a
 * nested tracker that pairs a private lock with a flag, a counter and a list of stream ranges.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Buffers;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data;
using Microsoft.Extensions.Logging;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Broker/data client for Interactive Brokers TWS and IB Gateway.
/// </summary>
public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient,
    IDisposable,
    ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerPositionUnrealizedPnlSource,
    IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    private sealed partial record ContractDetails;

    /// <summary>
    /// As a positional record struct, two snapshots compare equal only when every field matches;
    /// the price, protection and text fields are nullable, so they may be absent.
    /// </summary>
    private readonly record struct OrderSnapshot(string RawStatus, ProtoOAOrderStatus ProtoStatus, ProtoOAOrderType OrderType,
        ProtoOATradeSide TradeSide, long Volume, long ExecutedVolume, double? LimitPrice, double? StopPrice,
        double? ExecutionPrice, double? StopLoss, double? TakeProfit, bool ClosingOrder, string? Label,
        string? Comment, int ParentId, string? OcaGroup);

    /// <summary>
    /// Flag and Count are plain public fields, so any thread safety comes from callers locking on
    /// Sync.
    /// </summary>
    private sealed class LiveSymbolTracker
    {
        public bool Flag;
        public int Count;

        public object Sync => syncLock;

        /// <summary>
        /// Returns the same list each time rather than a copy, so callers see each other's
        /// additions.
        /// </summary>
        public List<(string Stream, long Start, long End)> NewlyLive => newlyLiveList;

        /// <summary>
        /// Being readonly, this gives Sync one fixed monitor for the tracker's whole life.
        /// </summary>
        private readonly object syncLock = new();
        private readonly List<(string Stream, long Start, long End)> newlyLiveList = [];
    }
}
