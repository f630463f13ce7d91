/*
 * Builds the account's recent executions, within a caller-given time range, as ProtoOADeal records
 * for the broker-neutral deal model. GetDealsAsync checks the range, fetches at most seven days of
 * raw JSON trade records and runs ApplyPositionQuantity over the account's own ones. It then keeps
 * the own records inside the range, merges them with the full fetch and turns each merged trade
 * into a filled deal, resolving contract, side, volume, order and commission. Along the way it
 * reads and writes shared client state: clientIdsByOrderId, orderCache, the stored execution fees
 * and the recorded deal volumes.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WELVORO.Core.Models;

namespace WELVORO.InteractiveBrokers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using WELVORO.Core.LiveBroker;
    using WELVORO.Engine.Native;

    public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders,
        ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource,
        ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
    {
        /// <summary>
        /// Both times are Unix milliseconds. When lastDealId is given, a record is kept only if
        /// MatchesStoredOrder accepts it for that value. Deals come back in the order
        /// MergeJsonElementsAsync yields trades. Trades whose contract fails IsSupportedAsset are
        /// skipped, while malformed trades throw InvalidDataException.
        /// </summary>
        private async Task<IReadOnlyList<ProtoOADeal>> GetDealsAsync(long fromTime, long toTime, CancellationToken cancellation, long? lastDealId)
        {
            // A zero-length range is allowed, since only toTime < fromTime is rejected.
            if (fromTime <= 0L || toTime <= 0L || toTime < fromTime)
            {
                throw new ArgumentOutOfRangeException(Resources.Messages.dx(), Resources.Messages.NR());
            }

            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (fromTime > nowMs)
            {
                throw new ArgumentOutOfRangeException(Resources.Messages.dx(), fromTime, Resources.Messages.NS());
            }

            // The lookback window is 7 × 86,400,000 = 604,800,000 ms before now, so older start
            // times are rejected rather than silently truncated.
            var windowStart = nowMs - (long)TimeSpan.FromDays(7).TotalMilliseconds;
            if (fromTime < windowStart)
            {
                throw new ArgumentOutOfRangeException(Resources.Messages.dx(), fromTime, Resources.Messages.Nr());
            }

            // Days are rounded up so the fetch always covers fromTime: for a start 30 hours ago,
            // elapsed is 1.25 days, which gives 2. A start equal to now gives 0, which is raised
            // to 1.
            var elapsed = TimeSpan.FromMilliseconds(nowMs - fromTime);
            var elapsedDays = (int)Math.Ceiling(elapsed.TotalDays);
            var days = elapsedDays == 0 ? 1 : elapsedDays;
            if (days < 1 || days > 7)
            {
                throw new InvalidDataException($"{Resources.Messages.Ns()}{days}{Resources.Messages.aE()}");
            }

            // The position update runs over every own-account record before any range filtering,
            // so trades outside the range still feed it.
            var records = await FetchTradeRecordsAsync(days, cancellation);
            foreach (var record in records)
            {
                if (IsOwnAccount(record))
                {
                    ApplyPositionQuantity(record, new[] { PnlTagNames });
                }
            }

            var filtered = new List<JsonElement>();
            foreach (var record in records)
            {
                if (!IsOwnAccount(record))
                {
                    continue;
                }

                // The timestamp is read first as a number, then as a string converted by
                // ParseTimestampMillis. An own-account record with neither, or with a value ≤ 0,
                // fails the whole call.
                var executedAt = ReadOptionalLong(record, new[] { Resources.Messages.GA(), Resources.Messages.Ga(), Resources.Messages.Gb() })
                    ?? ParseTimestampMillis(ReadOptionalString(record, new[] { Resources.Messages.GB(), Resources.Messages.Gb() }));
                if (!executedAt.HasValue || executedAt.Value <= 0L)
                {
                    throw new InvalidDataException(Resources.Messages.NT());
                }

                if (executedAt.Value < fromTime || executedAt.Value > toTime)
                {
                    continue;
                }

                if (lastDealId.HasValue && !MatchesStoredOrder(record, lastDealId.Value))
                {
                    continue;
                }

                filtered.Add(record);
            }

            // The merge receives both the full fetch and the filtered subset, so the loop below
            // filters on time again rather than relying on the earlier pass.
            var trades = await MergeJsonElementsAsync(records, filtered);
            var deals = new List<ProtoOADeal>();
            // Ensures GetOpenOrdersAsync runs at most once per call, however many trades need it.
            var openOrdersLoaded = false;
            foreach (var trade in trades)
            {
                var executedAt = (ReadOptionalLong(trade, new[] { Resources.Messages.GA(), Resources.Messages.Ga(), Resources.Messages.Gb() })
                    ?? ParseTimestampMillis(ReadOptionalString(trade, new[] { Resources.Messages.GB(), Resources.Messages.Gb() }))).Value;
                if (executedAt < fromTime || executedAt > toTime)
                {
                    continue;
                }

                var executionId = ReadOptionalString(trade, new[] { Resources.Messages.Mx(), Resources.Messages.MY() });
                if (string.IsNullOrWhiteSpace(executionId))
                {
                    throw new InvalidDataException(Resources.Messages.My());
                }

                var conid = ReadOptionalLong(trade, new[] { Resources.Messages.DG(), Resources.Messages.Dg(), Resources.Messages.DH() });
                if (!conid.HasValue || conid.Value <= 0L)
                {
                    throw new InvalidDataException(Resources.Messages.Nt());
                }

                var contract = await GetContractAsync(conid.Value, cancellation);
                if (!IsSupportedAsset(contract))
                {
                    continue;
                }

                var side = ParseTradeSide(ReadOptionalString(trade, new[] { Resources.Messages.dG(), Resources.Messages.dg() }));
                var quantity = ReadRequiredDecimal(trade, new[] { Resources.Messages.dl(), Resources.Messages.dM() });
                var volume = ToProviderRelativePriceOrThrow(quantity, contract, Resources.Messages.NU(), false);

                var orderRef = ReadOptionalString(trade, new[] { Resources.Messages.FI(), Resources.Messages.Fi() });
                var parentOrderId = GetNullableLongProperty(trade, new[] { Resources.Messages.dz(), Resources.Messages.Fz() });
                // Open orders are loaded only for a trade with no positive parent id whose
                // non-blank order reference is absent from the known client ids (ordinal match).
                // This gives ResolveClosingVolume a chance to see that mapping.
                if (!(parentOrderId > 0L)
                    && !string.IsNullOrWhiteSpace(orderRef)
                    && !clientIdsByOrderId.Values.Contains(orderRef, StringComparer.Ordinal)
                    && !openOrdersLoaded)
                {
                    await GetOpenOrdersAsync(cancellation);
                    openOrdersLoaded = true;
                }

                var orderId = ResolveClosingVolume(trade, conid.Value, side, volume, contract);
                var price = ReadRequiredDecimal(trade, new[] { Resources.Messages.Dl(), Resources.Messages.fu(), Resources.Messages.fV() });
                // ReadRequiredDecimal can return null, so both a missing and a non-positive price
                // stop the call, with the resolved order id in the message.
                if (!price.HasValue || price.Value <= decimal.Zero)
                {
                    throw new InvalidDataException($"{Resources.Messages.Nu()}{orderId}{Resources.Messages.NV()}");
                }

                // A cached order must agree with the trade on contract id and side. A mismatch
                // means the order id resolved to a different instrument or direction, and the call
                // throws.
                if (orderCache.TryGetValue(orderId, out var cachedOrder)
                    && (cachedOrder.SymbolId != contract.Conid || cachedOrder.Side != side))
                {
                    throw new InvalidDataException($"{Resources.Messages.Nu()}{orderId}{Resources.Messages.Nv()}");
                }

                // The cached order's position id is used when positive. Otherwise the contract id
                // stands in, so for example a cached order with no position id and conid 12345
                // gives PositionId 12345.
                var positionId = cachedOrder?.PositionId > 0L ? cachedOrder.PositionId.Value : contract.Conid;

                // A missing commission field is an error here, but a zero commission is accepted.
                var fee = ReadRequiredDecimal(trade, new[] { Resources.Messages.fv() });
                if (!fee.HasValue)
                {
                    throw new InvalidDataException($"{Resources.Messages.Nu()}{orderId}{Resources.Messages.NW()}");
                }

                var commission = fee.GetValueOrDefault();
                // Crypto commissions keep 8 decimal digits and all other asset classes keep 2. The
                // same value is written to MoneyDigits so readers scale Commission consistently.
                var moneyDigits = contract.AssetClass == AssetClass.Crypto ? 8 : 2;
                var providerCommission = ToValidatedProviderPrice(commission, moneyDigits, Resources.Messages.fv());
                // The fee is keyed by the same hash used for DealId, so fee lookups by deal id
                // match this deal.
                StoreExecutionFee(GetStringHash(executionId), commission, trade);

                // Each trade is treated as a complete fill: Volume and FilledVolume match, the
                // status is Filled, and all three timestamps are the execution time.
                var deal = new ProtoOADeal
                {
                    DealId = GetStringHash(executionId),
                    OrderId = orderId,
                    PositionId = positionId,
                    SymbolId = contract.Conid,
                    TradeSide = side,
                    Volume = volume,
                    FilledVolume = volume,
                    ExecutionPrice = (double)price.Value,
                    ExecutionTimestamp = executedAt,
                    UtcLastUpdateTimestamp = executedAt,
                    CreateTimestamp = executedAt,
                    DealStatus = ProtoOADealStatus.Filled,
                    Commission = providerCommission,
                    MoneyDigits = (uint)moneyDigits,
                };
                // The volume is recorded before the deal is added, so the shared volume state
                // covers every returned deal.
                RecordDealVolume(deal);
                deals.Add(deal);
            }

            return deals;
        }
    }
}
