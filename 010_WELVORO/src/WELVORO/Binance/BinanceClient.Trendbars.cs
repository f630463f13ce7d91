/*
 * Streams historical bars for one symbol: the requested period is mapped to an exchange interval
 * text, the symbol is resolved, and each kline in the time range becomes a ProtoOATrendbar. Prices
 * become integers scaled by the symbol's tick-size precision, stored as a low plus deltas from
 * that low.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using System.Runtime.CompilerServices;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient :
    ILiveBrokerAccountValuesSource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerDepthStream,
    ILiveBrokerTradePrintStream,
    ILiveBrokerTimeInForceCapability,
    ILiveBrokerExecutionInventoryAdjustmentSource
{
    /// <summary>
    /// As an async iterator, nothing here runs, including the period check, until the first
    /// MoveNextAsync, and the token also flows in through WithCancellation.
    /// </summary>
    public async IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(
        long symbolId,
        ProtoOATrendbarPeriod period,
        long startTime,
        long endTime,
        [EnumeratorCancellation] CancellationToken token
        )
    {
        // M2, M4 and M10 have no matching exchange interval and are rejected with the period in
        // the message. Any other unlisted value is also rejected.
        var interval = period switch
        {
                ProtoOATrendbarPeriod.M1  => StringTable.ResourceText136(),
                ProtoOATrendbarPeriod.M3  => StringTable.ResourceText304(),
                ProtoOATrendbarPeriod.M5  => StringTable.ResourceText305(),
                ProtoOATrendbarPeriod.M15 => StringTable.ResourceText306(),
                ProtoOATrendbarPeriod.M30 => StringTable.ResourceText307(),
                ProtoOATrendbarPeriod.H1  => StringTable.ResourceText308(),
                ProtoOATrendbarPeriod.H4  => StringTable.ResourceText310(),
                ProtoOATrendbarPeriod.H12 => StringTable.ResourceText313(),
                ProtoOATrendbarPeriod.D1  => StringTable.ResourceText138(),
                ProtoOATrendbarPeriod.W1  => StringTable.ResourceText143(),
                ProtoOATrendbarPeriod.MN1 => StringTable.ResourceText144(),
                ProtoOATrendbarPeriod.M2 or ProtoOATrendbarPeriod.M4 or ProtoOATrendbarPeriod.M10 => throw new NotSupportedException(
                    $"{StringTable.ResourceText329()}{period}{StringTable.ResourceText330()}"),
            _ => throw new NotSupportedException(StringTable.ResourceText331()),
        };

        // Runs after the period mapping, so an unsupported period fails before any symbol lookup.
        var symbol = RequireSymbol(symbolId);

       // With a decimal count of 2 the scale is 100, so a price of 123.45 becomes 12345.
       var scale =
    PowerOfTen(CountDecimalPlaces(symbol.TickSize));

        // Bars are yielded one at a time as klines arrive, not collected first.
        await foreach (var k in StreamKlinesAsync(
            symbol.Symbol,
            interval,
            startTime,
            endTime,
            token).ConfigureAwait(false))
        {
            // The cast to long truncates, and every delta below is measured from this same low.
            var low = (long)(k.Low * scale);

            // OpenTime is in milliseconds, so 120000 gives 2 minutes; checked throws
            // OverflowException if the result does not fit in uint.
            yield return new ProtoOATrendbar
            {
                UtcTimestampInMinutes = checked((uint)(k.OpenTime / 60000L)),

                Low = low,

                DeltaOpen = (ulong)(k.Open * scale - low),
                DeltaHigh = (ulong)(k.High * scale - low),
                DeltaClose = (ulong)(k.Close * scale - low),

                Volume = CryptoQuantityEncoding.Encode(k.Volume)
            };
        }
    }
}
