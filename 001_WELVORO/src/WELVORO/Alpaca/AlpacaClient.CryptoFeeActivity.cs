/*
 * Declares part of the Alpaca client class and the interfaces it implements, a private three-value
 * enum inside it, and an immutable record that holds one crypto fee activity entry.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
ILiveBrokerAccountValuesSource,
ILiveBrokerEquityHistorySource,
IDisposable,
ILiveBrokerMinuteBarStream,
ILiveBrokerMarketDataContinuitySource,
ILiveBrokerLatestQuoteSource,
ILiveBrokerCapabilityGate,
ILiveBrokerPositionProtectionCapabilities,
ILiveBrokerNativeProtectionExecutionSource,
ILiveBrokerProtectionOrderSource,
ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
ILiveBrokerOwnedExitOrderProbe,
ILiveBrokerProtectionResizePolicy
    {
        private enum OrderPageConsistencyRecovery
        {
            None,
            RetryCursor,
            RestartSnapshot
        }
    }

    /// <summary>
    /// As a positional record it compares by value and exposes init-only properties; the nullable
    /// quantity, price and net amount keep a missing figure as null instead of zero.
    /// </summary>
    public sealed record AlpacaCryptoFeeActivity(
        string Id,
        string ActivityType,
        DateTime ActivityDateUtc,
        string Symbol,
        decimal? Quantity,
        decimal? UnitPrice,
        decimal? NetAmount,
        string Currency,
        string OrderId,
        string Description,
        string Status)
    {
        /// <summary>
        /// Sits outside the positional list, so it is set only through an object initializer or a
        /// with-expression and stays null otherwise.
        /// </summary>
        public DateTime? TransactionTimeUtc { get; init; }
    }
}
