/*
 * Adds three nested private types to the partial client that implements the live-broker
 * interfaces: a value record of three revision counters, a partial order record, and an immutable
 * guard record that pairs a list of orders with a nullable timestamp and two counts.
 */
using A=WELVORO.Core.LiveBroker;
using Orders;

using System.Text.Json;

using OpenAPI.Net;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : A::ILiveBrokerReadableDealHistorySource<ProtoOADeal>, A::ILiveBrokerAccountValuesSource, A::ILiveBrokerEquityHistorySource, IDisposable, A::ILiveBrokerMinuteBarStream, A::ILiveBrokerMarketDataContinuitySource, A::ILiveBrokerLatestQuoteSource, A::ILiveBrokerCapabilityGate, A::ILiveBrokerPositionProtectionCapabilities, A::ILiveBrokerNativeProtectionExecutionSource, A::ILiveBrokerProtectionOrderSource, A::ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, A::ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, A::ILiveBrokerOwnedExitOrderProbe, A::ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// As a record struct it gets value equality, so two modes are equal only when all three
    /// counters match.
    /// </summary>
    private readonly record struct ProtectionMode(long StreamGeneration, long PositionRevision, long OrderRevision)
    {
    }
    private sealed partial record class BrokerOrderRecord
    {
    }
    /// <summary>
    /// Positional record: its properties are init-only, and changes go through with-expressions.
    /// </summary>
    private sealed record class DuplicateOrderGuard(IReadOnlyList<BrokerOrderRecord> NewOrders, DateTime? LastNewSubmittedAtUtc, int DuplicatePrefixCount, int OutsideUntilPrefixCount)
    {
    }
}
