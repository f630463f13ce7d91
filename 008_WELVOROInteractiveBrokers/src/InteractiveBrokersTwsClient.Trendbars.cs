/*
 * Streams historical bars for one symbol across a millisecond time range by cutting the range into
 * windows sized by the bar period, requesting each window from the market-data session, and
 * turning the returned rows into bars priced in integer ticks. The route, connection, contract
 * details and symbol digits are all resolved before the first request. A shared request context
 * carries the contract and bar size into every window. Bars are filtered to their window,
 * deduplicated by timestamp across windows and yielded in time order, with a one-second pause
 * between window requests.
 */
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    public async IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(long symbolId, ProtoOATrendbarPeriod period, long fromTimestamp, long toTimestamp, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        TrendbarRequestContext context = new();
        // Because this is an async iterator, this check runs on the first MoveNext rather than
        // when the method is called, but still before any network work.
        if (fromTimestamp <= 0L || toTimestamp < fromTimestamp)
            throw new ArgumentOutOfRangeException(Resources.Messages.TrendbarRangeParameter());
        // The route must be resolved first because its data conid picks the contract, and the
        // connection must exist before contract details are requested.
        InteractiveBrokersMarketDataRoute route = await ResolveMarketDataRouteAsync(symbolId, cancellationToken).ConfigureAwait(false);
        await ConnectMarketDataAsync(cancellationToken).ConfigureAwait(false);
        context.Contract = await RequestContractDetailsAsync(route.DataConid, cancellationToken).ConfigureAwait(false);
        ProtoOASymbol symbol = await GetSymbolDetailsAsync(symbolId, cancellationToken).ConfigureAwait(false);
        (string barSize, TimeSpan span) = period switch
        {
            ProtoOATrendbarPeriod.M1 => (Resources.Messages.BarSizeOneMinute(), TimeSpan.FromDays(1)),
            ProtoOATrendbarPeriod.M5 => (Resources.Messages.BarSizeFiveMinutes(), TimeSpan.FromDays(7)),
            ProtoOATrendbarPeriod.M15 => (Resources.Messages.BarSizeFifteenMinutes(), TimeSpan.FromDays(7)),
            ProtoOATrendbarPeriod.M30 => (Resources.Messages.BarSizeThirtyMinutes(), TimeSpan.FromDays(30)),
            ProtoOATrendbarPeriod.H1 => (Resources.Messages.BarSizeOneHour(), TimeSpan.FromDays(30)),
            ProtoOATrendbarPeriod.H4 => (Resources.Messages.BarSizeFourHours(), TimeSpan.FromDays(30)),
            ProtoOATrendbarPeriod.D1 => (Resources.Messages.BarSizeOneDay(), TimeSpan.FromDays(365)),
            ProtoOATrendbarPeriod.W1 => (Resources.Messages.BarSizeOneWeek(), TimeSpan.FromDays(365)),
            _ => throw new NotSupportedException(Resources.Messages.UnsupportedTrendbarPeriodPrefix() + period + Resources.Messages.UnsupportedTrendbarPeriodSuffix())
        };
        context.BarSize = barSize;
        HashSet<long> seen = [];
        long cursor = fromTimestamp;
        while (cursor <= toTimestamp)
        {
            BarRequest batch = new() { Context = context };
            cancellationToken.ThrowIfCancellationRequested();
            // The window end is clamped to toTimestamp, and the checked addition throws
            // OverflowException instead of wrapping; for M1 from cursor 1,000 the end is
            // 86,401,000.
            long end = Math.Min(toTimestamp, checked(cursor + (long)span.TotalMilliseconds));
            batch.EndTime = DateTimeOffset.FromUnixTimeMilliseconds(end).UtcDateTime.ToString(Resources.Messages.HistoricalEndTimeFormat(), CultureInfo.InvariantCulture);
            // Windows of a year or more use the maximum-history duration; shorter ones ask for the
            // rounded-up day count plus one, so a 7-day window requests "8" days.
            batch.Duration = span.TotalDays >= 365d
                ? Resources.Messages.MaximumHistoryDuration()
                : $"{Math.Max(1, (int)Math.Ceiling(span.TotalDays)) + 1}{Resources.Messages.DayDurationSuffix()}";
            string securityType = batch.Context.Contract.SecurityType;
            // The bar type depends only on the contract's security type, and the no-volume type
            // later forces volume to zero.
            batch.BarType = securityType == Resources.Messages.PrimaryNoVolumeSecurityType() || securityType == Resources.Messages.SecondaryNoVolumeSecurityType()
                ? Resources.Messages.NoVolumeBarType()
                : securityType == Resources.Messages.AlternateBarSecurityType()
                    ? Resources.Messages.AlternateBarType()
                    : Resources.Messages.DefaultBarType();
            // Error code 2188 is tolerated only when the window ended at least fifteen minutes
            // ago; for more recent windows it is not.
            int[] toleratedCodes = end <= DateTimeOffset.UtcNow.AddMinutes(-15d).ToUnixTimeMilliseconds() ? new[] { 2188 } : Array.Empty<int>();
            IReadOnlyList<object[]> rows = await session.RequestAsync(Resources.Messages.HistoricalDataRequestName(), batch.BuildArguments, Resources.Messages.HistoricalDataRowName(), Resources.Messages.HistoricalDataEndName(), cancellationToken, Resources.Messages.HistoricalDataLabel(), false, null, 60, toleratedCodes, false).ConfigureAwait(false);
            // Rows are sorted by their parsed bar time so bars are yielded in ascending order
            // within each window.
            foreach (object[] row in rows.OrderBy(row => ParseCompactDateMillis(ValueReader.ReadText(row[1], Resources.Messages.BarTimeKey()))))
            {
                object bar = row[1];
                long time = ParseCompactDateMillis(ValueReader.ReadText(bar, Resources.Messages.BarTimeKey()));
                // The next window starts at this window's end, so a bar exactly on the boundary
                // arrives twice; the seen set keeps only the first.
                if (time < cursor || time > end || !seen.Add(time))
                    continue;
                decimal open = ValueReader.ReadDecimal(bar, Resources.Messages.BarOpenKey());
                decimal high = ValueReader.ReadDecimal(bar, Resources.Messages.BarHighKey());
                decimal low = ValueReader.ReadDecimal(bar, Resources.Messages.BarLowKey());
                decimal close = ValueReader.ReadDecimal(bar, Resources.Messages.BarCloseKey());
                decimal volume = ValueReader.ReadDecimal(bar, Resources.Messages.BarVolumeKey());
                // Prices become integer ticks at 10^Digits, so with 5 digits a low of 1.23456
                // becomes 123456.
                long scale = PowerOfTen(symbol.Digits);
                long lowTicks = ToExactLong(low, scale);
                // A volume of -1 or a no-volume bar type yields zero; crypto volume is scaled by
                // 1e9 and other volume is kept in whole units.
                long scaledVolume = volume == decimal.MinusOne || batch.BarType == Resources.Messages.NoVolumeBarType()
                    ? 0L
                    : batch.Context.Contract.AssetClass == AssetClass.Crypto
                        ? ToExactLong(volume, 1000000000L)
                        : ToExactLong(volume, 1L);
                InteractiveBrokersClient.ValidateBarPrices(time, open, high, low, close, scaledVolume);
                // Low is stored as absolute ticks and the other prices as offsets from it; the
                // checked casts throw if open, high or close is below low.
                yield return new ProtoOATrendbar
                {
                    UtcTimestampInMinutes = checked((uint)(time / 60000L)),
                    Low = lowTicks,
                    DeltaOpen = checked((ulong)(ToExactLong(open, scale) - lowTicks)),
                    DeltaHigh = checked((ulong)(ToExactLong(high, scale) - lowTicks)),
                    DeltaClose = checked((ulong)(ToExactLong(close, scale) - lowTicks)),
                    Volume = scaledVolume
                };
            }
            // The loop ends once a window reaches toTimestamp; otherwise the next window starts at
            // this end, after a delay that cancellation can cut short.
            if (end == toTimestamp)
                break;
            cursor = end;
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }
    }
}
