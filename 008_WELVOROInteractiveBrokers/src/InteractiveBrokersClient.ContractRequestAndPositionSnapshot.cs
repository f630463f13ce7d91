/*
 * Defines the nested data shapes the Interactive Brokers client works with. An instrument alias
 * pairs a symbol with a security type. A contract request carries the raw and base symbol,
 * security type, asset class, quote currency, a list of aliases to search and the cache keys. A
 * position snapshot holds a contract's identity, price precision and volume limits, and can turn
 * them into a ProtoOASymbol.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient :
    ILiveBrokerAccountPositions,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IInteractiveBrokersClient,
    IDisposable,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerPositionUnrealizedPnlSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate
{
    private readonly partial record struct InstrumentAlias
    {
        /// <summary>
        /// Both properties read and write backing fields, so an alias can be built with an object
        /// initializer and its fields stay immutable after init.
        /// </summary>
        public string? Symbol
        {
            get => symbol;
            init => symbol = value;
        }

        public string? SecType
        {
            get => secType;
            init => secType = value;
        }

        /// <summary>
        /// A record struct without a positional parameter list gets no Deconstruct of its own; this
        /// one lets an alias be unpacked as (symbol, secType).
        /// </summary>
        public void Deconstruct(out string? Symbol, out string? SecType)
        {
            Symbol = this.Symbol;
            SecType = this.SecType;
        }
    }

    private sealed record ContractRequest(
        string RawSymbol,
        string BaseSymbol,
        string SecType,
        AssetClass AssetClass,
        string QuoteCurrency,
        IReadOnlyList<InstrumentAlias> SearchTerms,
        IReadOnlyList<string> CacheKeys);

    private sealed partial record PositionSnapshot(
        long Conid,
        string Symbol,
        string DisplayTicker,
        string SecType,
        AssetClass AssetClass,
        string Currency,
        int Digits,
        int PipPosition,
        int VolumeDigits,
        long LotSize,
        long MinVolume,
        long StepVolume,
        long MaxVolume,
        decimal? PriceIncrement,
        IReadOnlyList<BrokerPriceIncrementRule> PriceIncrementRules,
        IReadOnlySet<NativeProviderOrderType> FractionalOrderTypes,
        decimal? ContractMultiplier)
    {
        public string? Exchange { get; init; }
        public long? UnderlyingConid { get; init; }
        public decimal? PriceMagnifier { get; init; }
        /// <summary>
        /// Defaults to "index-cfd" unless an initializer sets another source.
        /// </summary>
        public string HistorySource { get; init; } = "index-cfd";
        public int ExecutionPriceDigits { get; init; }
        public InteractiveBrokersMarketDataRoute MarketDataRoute { get; init; }
        public int OrderVolumeDigits { get; init; }

        /// <summary>
        /// Only identity, digits and volume limits are copied; currency, exchange, price increments
        /// and multiplier are dropped. A snapshot with Conid 12345 yields SymbolId 12345.
        /// </summary>
        public ProtoOASymbol ToProtoSymbol()
            => new()
            {
                SymbolId = Conid,
                Digits = Digits,
                PipPosition = PipPosition,
                LotSize = LotSize,
                MinVolume = MinVolume,
                StepVolume = StepVolume,
                MaxVolume = MaxVolume
            };
    }
}
