/*
 * Works out the price that bounds an order's slippage. For Open API stop-limit orders it offsets
 * the stop price by the slippage points, upward for buys and downward for sells. Every other order
 * gets its limit price, or null when that price is zero.
 */
using System.IO;
using WELVORO.Core.LiveBroker;

namespace App.Conversion
{
    internal static class OrderPricing
    {
        public static decimal? ResolveSlippagePrice(ProtoOAOrder order, string providerName, int? digits)
        {
            if (CTraderVenueSupport.IsOpenApiProvider(providerName) && order.OrderType == ProtoOAOrderType.StopLimit)
            {
                bool invalidDigits;
                if (digits.HasValue)
                {
                    int digitCount = digits.GetValueOrDefault();
                    // A digit count below 0 or above 18 is rejected, as is a missing count.
                    invalidDigits = digitCount < 0 || digitCount > 18;
                }
                else
                {
                    invalidDigits = true;
                }

                // Every input the offset needs must be present, finite and positive before any
                // arithmetic runs.
                if (invalidDigits
                    || !order.HasStopPrice
                    || !double.IsFinite(order.StopPrice)
                    || order.StopPrice <= 0.0
                    || !order.HasSlippageInPoints
                    || order.SlippageInPoints <= 0
                    || order.TradeData == null)
                {
                    throw new InvalidDataException($"Order {order.OrderId} requires symbol digits to resolve a positive stop movement.");
                }

                decimal direction = order.TradeData.TradeSide switch
                {
                    ProtoOATradeSide.Buy => decimal.One,
                    ProtoOATradeSide.Sell => decimal.MinusOne,
                    _ => throw new InvalidDataException($"Order {order.OrderId} returned an unsupported trade side."),
                };

                decimal pointSize = decimal.One;
                // Repeated decimal division by 10 is exact, so 5 digits gives exactly 0.00001.
                for (int i = 0; i < digits.Value; i++)
                {
                    pointSize /= 10m;
                }

                // For example, a stop of 1.10000 with 20 points and 5 digits gives 1.10020 for a
                // buy and 1.09980 for a sell.
                decimal slippagePrice = (decimal)order.StopPrice + direction * (decimal)order.SlippageInPoints * pointSize;
                // A sell whose slippage reaches or passes the stop price lands at zero or below
                // and is refused.
                if (slippagePrice <= 0.0m)
                {
                    throw new InvalidDataException($"Order {order.OrderId} produced a non-positive stop price.");
                }

                return slippagePrice;
            }

            if (order.LimitPrice == 0.0)
            {
                return null;
            }

            return (decimal)order.LimitPrice;
        }
    }
}
