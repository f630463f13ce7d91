/*
 * Wraps cTrader Open API calls for symbol lists, order history, per-symbol quantity and price
 * contracts, and position unrealized PnL into broker-neutral results. The symbol-list and PnL
 * methods await RunAsync and then send a request carrying the configured account id through
 * SendAsync. Order history pages through GetOrdersPageAsync via AsyncRangeSearch. The two contract
 * methods both start from GetSymbolDetailsAsync and throw InvalidDataException when it yields null
 * or unusable values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using App.Trading;
using Google.Protobuf;
using Localization;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.CTrader.Api
{
    public sealed partial class CTraderClient : IDisposable
    {
        public async Task<IReadOnlyList<ProtoOALightSymbol>> GetLightSymbolsAsync(CancellationToken ct = default)
        {
            // RunAsync is awaited first, so a failure or cancellation there stops the method
            // before any request is sent.
            await RunAsync(ct);

            ProtoOASymbolsListReq req = new ProtoOASymbolsListReq
            {
                CtidTraderAccountId = configuration.AccountId
            };

            ProtoOASymbolsListRes resp = await SendAsync<ProtoOASymbolsListRes>(
                req,
                ProtoOAPayloadType.ProtoOaSymbolsListReq,
                ct,
                15,
                3);

            // ToArray copies the response's repeated field into a new array, so callers get their
            // own snapshot.
            return resp.Symbol.ToArray();
        }

        public async Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(
            long fromTimestamp,
            long toTimestamp,
            int maxCount,
            CancellationToken cancellationToken = default)
        {
            // maxCount must be positive; zero or a negative value throws before the range is
            // checked or any page is fetched.
            if (maxCount <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    StringTable.CachedString783(),
                    maxCount,
                    StringTable.CachedString784());
            }

            ValidateRange(fromTimestamp, toTimestamp, StringTable.CachedString785());

            // The search is given OrderId as each order's key and maxCount as its limit, over the
            // same range that ValidateRange accepted.
            IReadOnlyCollection<ProtoOAOrder> orders = await AsyncRangeSearch.SearchAsync<ProtoOAOrder>(
                GetOrdersPageAsync,
                order => order.OrderId,
                maxCount,
                fromTimestamp,
                toTimestamp,
                StringTable.CachedString785(),
                cancellationToken).ConfigureAwait(false);

            // The results are sorted newest first by last update time, with ties going to the
            // higher OrderId. Take then caps the list at maxCount whatever the search returned.
            return orders
                .OrderByDescending(order => order.UtcLastUpdateTimestamp)
                .ThenByDescending(order => order.OrderId)
                .Take(maxCount)
                .ToList();
        }

        public async Task<LiveBrokerQuantityContract> GetSymbolQuantityContractAsync(
            long symbolId,
            CancellationToken cancellationToken = default)
        {
            ProtoOASymbol symbol = await GetSymbolDetailsAsync(symbolId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException(
                    $"{StringTable.CachedString786()}{symbolId}{StringTable.CachedString788()}");

            // These checks reject a zero or negative lot size, minimum or step, and a maximum
            // below the minimum. A positive LotSize also keeps the divisions below from dividing
            // by zero.
            if (symbol.LotSize <= 0
                || symbol.MinVolume <= 0
                || symbol.StepVolume <= 0
                || symbol.MaxVolume < symbol.MinVolume)
            {
                throw new InvalidDataException(
                    $"{StringTable.CachedString786()}{symbolId}{StringTable.CachedString789()}{StringTable.CachedString790()}{symbol.LotSize}{StringTable.CachedString791()}{symbol.MinVolume}{StringTable.LoadString378()}{StringTable.CachedString792()}{symbol.StepVolume}{StringTable.CachedString793()}{symbol.MaxVolume}{StringTable.StringEntry101()}");
            }

            // Raw volumes are divided by LotSize to express them in lots. Example: LotSize 10000,
            // MinVolume 1000, StepVolume 1000 and MaxVolume 10000000 give UnitsPerLot 100,
            // MinimumQuantity 0.1, QuantityStep 0.1 and MaximumQuantity 1000.
            // TransportUnitsPerNativeQuantity keeps the raw 10000.
            return new LiveBrokerQuantityContract
            {
                QuantityUnit = OrderQuantityUnit.Lots,
                UnitsPerLot = symbol.LotSize / 100m,
                ContractMultiplier = symbol.LotSize / 100m,
                MinimumQuantity = symbol.MinVolume / (decimal)symbol.LotSize,
                QuantityStep = symbol.StepVolume / (decimal)symbol.LotSize,
                MaximumQuantity = symbol.MaxVolume / (decimal)symbol.LotSize,
                TransportUnitsPerNativeQuantity = symbol.LotSize
            }.EnsureValid($"{StringTable.CachedString786()}{symbolId}");
        }

        public async Task<LiveBrokerPriceContract> GetSymbolPriceContractAsync(
            long symbolId,
            CancellationToken cancellationToken = default)
        {
            ProtoOASymbol symbol = await GetSymbolDetailsAsync(symbolId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException(
                    $"{StringTable.CachedString786()}{symbolId}{StringTable.CachedString787()}");

            int decimalDigits = symbol.Digits;
            // The price contract depends only on the symbol's Digits value. The label passed
            // alongside it names the symbol id.
            return LiveBrokerPriceContract.FromDecimalDigits(
                decimalDigits,
                $"{StringTable.CachedString786()}{symbolId}");
        }

        public async Task<IReadOnlyDictionary<long, LiveBrokerPositionUnrealizedPnl>> GetPositionUnrealizedPnlAsync(
            CancellationToken cancellationToken = default)
        {
            await RunAsync(cancellationToken);

            CTraderGetPositionUnrealizedPnlReq request = new CTraderGetPositionUnrealizedPnlReq
            {
                CtidTraderAccountId = configuration.AccountId
            };

            CTraderGetPositionUnrealizedPnlRes response = await SendAsync<CTraderGetPositionUnrealizedPnlRes>(
                request,
                ProtoOAPayloadType.ProtoOaGetPositionUnrealizedPnlReq,
                cancellationToken,
                15,
                1);

            // The map is stamped with the current UTC time at the moment the response is
            // converted.
            return CTraderPositionUnrealizedPnlProtocol.ToBrokerMap(response, DateTime.UtcNow);
        }
    }
}
