using System.Runtime.CompilerServices;
using System.Threading.Channels;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

#pragma warning disable CS8632
#pragma warning disable CA2000

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Pairs a price level edge with its tick increment; a list of these forms the tick rules by
    /// price level.
    /// </summary>
    private sealed record PriceIncrementRule2(decimal LowerEdge, decimal Increment);
    /// <summary>
    /// Record equality compares PriceIncrementRules and FractionalOrderTypes by reference, so
    /// snapshots built with separate but equal collections are not equal.
    /// </summary>
    private sealed record PositionSnapshot(long Conid, string Symbol, string? DisplayTicker, string SecType, AssetClass AssetClass,
        string Currency, int Digits, int PipPosition, int VolumeDigits, long LotSize, long MinVolume,
        long StepVolume, long MaxVolume, decimal? PriceIncrement, IReadOnlyList<PriceIncrementRule2> PriceIncrementRules,
        IReadOnlySet<NativeProviderOrderType> FractionalOrderTypes, decimal? ContractMultiplier)
    {
        /// <summary>
        /// The init members below are optional: if omitted, the digit counts are 0, MarketDataRoute
        /// is its zero value, the rest null.
        /// </summary>
        public string? Exchange { get; init; }
        public long? UnderlyingConid { get; init; }
        public decimal? PriceMagnifier { get; init; }
        public string? HistorySource { get; init; }
        public int ExecutionPriceDigits { get; init; }
        public InteractiveBrokersMarketDataRoute MarketDataRoute { get; init; }
        public int OrderVolumeDigits { get; init; }
    }
}
