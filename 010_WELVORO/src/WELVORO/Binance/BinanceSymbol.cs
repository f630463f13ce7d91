/*
 * Holds one Binance symbol's trading rules and derives from them a display pair, a stable id and a
 * broker quantity contract whose maximum is capped and aligned to the quantity step.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Binance;

public sealed record BinanceSymbol(
    string Symbol,
    string BaseAsset,
    string QuoteAsset,
    string Status,
    decimal MinQuantity,
    decimal QuantityStep,
    decimal MaxQuantity,
    decimal TickSize,
    decimal MinPrice,
    decimal MaxPrice,
    decimal MarketMinQuantity,
    decimal MarketQuantityStep,
    decimal MarketMaxQuantity,
    decimal MinNotional,
    decimal MaxNotional,
    bool ApplyMinNotionalToMarket,
    bool ApplyMaxNotionalToMarket,
    int AveragePriceMinutes,
    IReadOnlyList<string> OrderTypes)
{
    public string Pair => BaseAsset + '/' + QuoteAsset;

    /// <summary>
    /// The id is hashed from the pair text alone, so it is derived from base and quote assets
    /// rather than the raw symbol.
    /// </summary>
    public long SymbolId => BinanceClient.StableId("BINANCE:" + Pair);

    public decimal EffectiveMaximumQuantity
    {
        get
        {
            // The cap is long.MaxValue divided by one billion, so the maximum times
            // TransportUnitsPerNativeQuantity still fits in a long.
            var ceiling = Math.Min(MaxQuantity, 9223372036.854775807m);
            // Rounds down to a whole step, e.g. ceiling 10.25 with step 0.1 gives 10.2; a zero
            // step throws DivideByZeroException.
            return ceiling - ceiling % QuantityStep;
        }
    }

    /// <summary>
    /// Builds and validates a fresh contract on every read, labelled with the pair.
    /// </summary>
    public Core.LiveBroker.LiveBrokerQuantityContract QuantityContract =>
        new Core.LiveBroker.LiveBrokerQuantityContract
        {
            QuantityUnit = Core.Models.OrderQuantityUnit.Units,
            UnitsPerLot = 1m,
            ContractMultiplier = 1m,
            MinimumQuantity = MinQuantity,
            QuantityStep = QuantityStep,
            MaximumQuantity = EffectiveMaximumQuantity,
            TransportUnitsPerNativeQuantity = 1_000_000_000L,
        }.EnsureValid(Pair);
}
