using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using Trading;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using Google.Protobuf;
using Microsoft.Extensions.Logging;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Interactive Brokers TWS client.
/// </summary>
public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions
{
    /// <summary>
    /// Parses a trade print from a subscription callback row and publishes it
    /// to every trade-print subscriber.
    /// </summary>
    /// <remarks>
    /// Rows shorter than five values, unknown request ids and rows without a
    /// valid trade are ignored. A failing subscriber is logged and does not stop
    /// delivery to the others.
    /// </remarks>
    private void RaiseTradePrintBatch(object[] args)
    {
        // This length check is what makes the args[2] to args[4] reads in ParseTradePrint safe.
        if (args.Length < 5)
        {
            return;
        }

        if (!callbacksByRequestId.TryGetValue(ValueReader.ToInt(args[0]), out var subscription))
        {
            return;
        }

        var trade = ParseTradePrint(subscription.SymbolId, args);
        if (trade is null)
        {
            return;
        }

        // The invocation list is copied so each handler is called on its own and a throwing one
        // cannot skip the rest. With no subscribers, the list is empty.
        var delegates = tradePrintHandlers?.GetInvocationList() ?? [];
        foreach (EventHandler<TradePrintBatch> handler in delegates)
        {
            try
            {
                handler(this, new TradePrintBatch(subscription.SymbolId, new TradePrint[] { trade }));
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, Resources.Messages.Im());
            }
        }
    }

    /// <summary>
    /// Expects at least five values and reads only args[2] to args[4]. It returns null instead of
    /// throwing on bad input.
    /// </summary>
    internal static TradePrint? ParseTradePrint(long symbolId, object[] args)
    {
        if (!long.TryParse(ValueReader.ToInvariantString(args[2]), NumberStyles.Integer, CultureInfo.InvariantCulture, out var timestamp))
        {
            return null;
        }

        var open = ParseOptionalDecimal(args[3]);
        var volume = ParseOptionalDecimal(args[4]);
        // A missing, zero or negative timestamp, price or volume yields no trade.
        if (timestamp <= 0L || !open.HasValue || open.Value <= decimal.Zero || !volume.HasValue || volume.Value <= decimal.Zero)
        {
            return null;
        }

        // The timestamp arrives in seconds and is scaled to milliseconds, so 1700000000 becomes
        // 1700000000000. The checked multiply throws OverflowException rather than wrapping. The
        // volume is rounded half away from zero, so 2.5 becomes 3.
        return new TradePrint
        {
            SymbolId = symbolId,
            TimestampUnixMilliseconds = checked(timestamp * 1_000L),
            Price = open.Value,
            Size = (long)decimal.Round(volume.Value, MidpointRounding.AwayFromZero),
        };
    }

    private static readonly ConcurrentDictionary<string, SemaphoreSlim> symbolGates = new();
    private static readonly ConcurrentDictionary<string, object> fileLocks = new();

    private bool IsSecurityTypeMatch(OrderRecord order)
    {
        return contractsById.GetValueOrDefault(order.Conid)?.SecurityType == Resources.Messages.EI();
    }

    private object[] BuildRequestArgs(int requestId)
    {
        return new object[]
        {
            requestId,
            AccountCode,
            Resources.Messages.cl()
        };
    }

    private bool IsSubscribed(CommissionRecord record)
    {
        return contractsBySymbol.ContainsKey(record.Id);
    }

    private bool IsRejected(OrderRecord order)
    {
        // The indexer throws KeyNotFoundException when the order id is absent.
        return pendingOrders[order.Id].Rejected;
    }

    /// <summary>
    /// Creates an owned entry whose amount is derived from the filled amount of
    /// the given id; ids outside the positive int range own nothing.
    /// </summary>
    private LiveBrokerOwnedEntry CreateOwnedEntry(long symbolId)
    {
        // The range check guards the int cast. Zero, negative or oversized ids get 0.
        return new(symbolId, symbolId > 0 && symbolId <= int.MaxValue ? ToExactLong(GetFilledAmount((int)symbolId), 1_000_000_000L) : 0L);
    }

    private long ComputeOwnedAmount(long symbolId)
    {
        // The cast to int is unchecked here, so ids must already lie within int range.
        return ToExactLong(GetFilledAmount((int)symbolId), 1_000_000_000L);
    }

    private long ComputeRemainingOwned(KeyValuePair<long, long> grantedAttempt)
    {
        // The result is clamped at zero: owning 5 with 8 granted gives 0.
        return System.Math.Max(0L, ToExactLong(GetFilledAmount((int)grantedAttempt.Key), 1_000_000_000L) - grantedAttempt.Value);
    }

    /// <summary>
    /// Identifies a TWS contract by symbol, type, currency and exchange.
    /// </summary>
    private sealed record ContractDescriptor(string Symbol, string Type, string Currency, string Exchange = "");

    /// <summary>
    /// Resolved TWS contract with its trading contracts, originating request and
    /// optional expiry.
    /// </summary>
    private sealed partial record ContractDetails(
        long Id,
        string Name,
        string SecurityType,
        AssetClass AssetClass,
        string Currency,
        int Digits,
        LiveBrokerQuantityContract Quantity,
        LiveBrokerPriceContract Price,
        TwsObject Request,
        long UnderlyingId,
        decimal PriceMagnifier,
        DateOnly? ExpiryDate = null,
        DateOnly? ExpiryMonth = null,
        string UnderlyingSecurityType = "")
    {
        /// <summary>
        /// For the expiring security type: expired after the UTC calendar day of
        /// the expiry date when one is known, otherwise when the expiry month lies
        /// before the current UTC month.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                // With neither an expiry date nor a month, the lifted comparison is false, so the
                // contract is not expired. An expiry date equal to today's UTC date is not yet
                // expired.
                return SecurityType switch
                {
                    var expression when expression == Resources.Messages.eL() => ExpiryDate is { } expiryDate
                        ? expiryDate < DateOnly.FromDateTime(DateTime.UtcNow)
                        : ExpiryMonth < new DateOnly(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1),
                    _ => false
                };
            }
        }

        /// <summary>
        /// For the expiring security type: true when no exact expiry date is known
        /// and the expiry month is the current UTC month.
        /// </summary>
        public bool IsExpiryUncertainForTrading
        {
            get
            {
                return SecurityType switch
                {
                    var expression when expression == Resources.Messages.eL() => ExpiryDate is null && ExpiryMonth == new DateOnly(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1),
                    _ => false
                };
            }
        }
    }
}
