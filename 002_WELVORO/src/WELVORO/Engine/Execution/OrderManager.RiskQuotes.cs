/*
 * Holds the quote data that OrderManager's risk checks use: a snapshot of bid, ask and quote time
 * taken at a check time, a record tying an order to the check time and the latest quote, and
 * positional unpacking of the price version key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Text.Json;
using System.Text.Encodings.Web;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using WELVORO.Core.Models;
using WELVORO.Core.Events;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    public sealed record RiskQuoteObservation(
        DateTime QuoteTimeUtc,
        decimal Bid,
        decimal Ask,
        DateTime CheckedAtUtc)
    {
        /// <summary>
        /// A negative span means the quote's timestamp is later than the check time.
        /// </summary>
        public TimeSpan Age => CheckedAtUtc - QuoteTimeUtc;

        /// <summary>
        /// Only Buy takes the ask; every other direction takes the bid. For example, bid 99.5 and
        /// ask 100.0 give 100.0 for Buy.
        /// </summary>
        public decimal PriceFor(OrderDirection direction)
            => direction == OrderDirection.Buy ? Ask : Bid;
    }

    public sealed record StaleRiskQuoteRefusal(
        long OrderId,
        DateTime CheckedAtUtc,
        RiskQuoteObservation LatestQuote);

    private readonly partial record struct PriceVersionKey : IEquatable<PriceVersionKey>
    {
        /// <summary>
        /// Callers that unpack positionally depend on this order: accountIndex, position, priceKey,
        /// priceVersion.
        /// </summary>
        public void Deconstruct(
            out int accountIndex,
            out Position position,
            out int priceKey,
            out long priceVersion)
        {
            accountIndex = AccountIndex;
            position = Position;
            priceKey = PriceKey;
            priceVersion = PriceVersion;
        }
    }
}
