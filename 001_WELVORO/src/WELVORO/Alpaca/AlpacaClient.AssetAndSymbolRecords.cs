/*
 * Declares private value records nested in the Alpaca client: asset trading flags with size and
 * price steps, a captured symbol, side, label and comment with its time, protection order state,
 * and a three-way unpacking of a symbol entry.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using WELVORO.Core.Diagnostics;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data;
using Microsoft.Extensions.Logging;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
                                                /// <summary>
                                                /// The three size and price fields default to 0m, so
                                                /// an instance built from only the first four values
                                                /// carries zero for each.
                                                /// </summary>
                                                private readonly record struct AssetInfo(string Symbol, string Status, bool Tradable, bool Fractionable, decimal MinimumOrderSize = 0m, decimal QuantityIncrement = 0m, decimal PriceIncrement = 0m);

    /// <summary>
    /// Record struct equality compares all five fields, so two captures differing only in
    /// CapturedAtUtc are unequal.
    /// </summary>
    private readonly record struct CapturedRecord(long SymbolId, ProtoOATradeSide Side, string Label, string Comment, DateTime CapturedAtUtc);

                    private readonly partial record struct ProtectionState(string Label, string Comment, long? SymbolId = null, ProtoOATradeSide? Side = null, DateTime? CapturedAtUtc = null, bool IsClosingOrder = false, bool IsProtectiveOrder = false, long LinkedEntryOrderId = 0L);

    private readonly partial record struct SymbolEntry
    {
        /// <summary>
        /// Enables tuple-style unpacking such as var (id, symbol, details) = entry, with outputs in
        /// this parameter order.
        /// </summary>
        public void Deconstruct(out long symbolId, out Symbol symbol, out ProtoOASymbol symbolDetails)
        {
            symbolId = SymbolId;
            symbol = Symbol;
            symbolDetails = SymbolDetails;
        }
    }
}
