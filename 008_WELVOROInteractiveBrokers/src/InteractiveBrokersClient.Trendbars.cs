/*
 * Streams historical bars for one contract between two Unix-millisecond bounds. It walks a cursor
 * from start to end, requesting each chunk through SendDocumentRequestAsync. Each bar in the
 * response is validated, filtered to the half-open range, and de-duplicated by timestamp across
 * chunks. It is then yielded through BuildTrendbar. Volume is scaled by a factor read from each
 * response, unless the request's history source matches a configured value, in which case volume
 * is reported as zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource,
    ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Async iterator: nothing is fetched until enumeration starts. The token passed via
    /// WithCancellation reaches this parameter through EnumeratorCancellation.
    /// </summary>
    private async IAsyncEnumerable<ProtoOATrendbar> StreamTrendbars(PositionSnapshot request, ProtoOATrendbarPeriod period,
        long startMillis, long endMillis, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        string periodCode = GetBarSizeCode(period);
        TimeSpan interval = GetBarDuration(period);
        // Holds the values of every bar already yielded, keyed by timestamp, for the whole stream.
        // Its memory therefore grows with the number of bars returned.
        var barCache = new Dictionary<long, (decimal, decimal, decimal, decimal, long)>();
        DateTime cursor = DateTimeOffset.FromUnixTimeMilliseconds(startMillis).UtcDateTime;
        DateTime end = DateTimeOffset.FromUnixTimeMilliseconds(endMillis).UtcDateTime;
        // If startMillis is not before endMillis, no request is sent and the stream is empty.
        while (cursor < end)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Chunks advance by GetBarDuration's span, and the last one is clipped to end. For
            // example, with a 60-minute span and a 90-minute range, the requests cover 0–60 and
            // 60–90.
            DateTime chunkEnd = cursor.Add(interval);
            if (chunkEnd > end)
            {
                chunkEnd = end;
            }

            using (JsonDocument document = await SendDocumentRequestAsync(HttpMethod.Get,
                BuildHistoricalRequestPath(request.Conid, periodCode, cursor, chunkEnd, request.HistorySource),
                null, cancellationToken))
            {
                // With a matching source (compared case-insensitively), neither the response
                // factor nor per-bar volume is read. The factor is fixed at one and volume at
                // zero.
                bool withoutVolume = string.Equals(request.HistorySource, Resources.Messages.Q(), StringComparison.OrdinalIgnoreCase);
                decimal volumeFactor = withoutVolume
                    ? decimal.One
                    : (ReadRequiredDecimal(document.RootElement, Resources.Messages.nM())
                        ?? throw new InvalidDataException(Resources.Messages.nm()));
                // The factor must be a positive whole number. For example, 100 passes, while 0, -1
                // or 2.5 throw.
                if (volumeFactor <= decimal.Zero || decimal.Truncate(volumeFactor) != volumeFactor)
                {
                    throw new InvalidDataException(
                        $"{Resources.Messages.Eb()}{volumeFactor.ToString(Resources.Messages.@do())}{Resources.Messages.aE()}");
                }

                foreach (JsonElement bar in ExtractResultElement(document.RootElement).EnumerateArray())
                {
                    long timestamp = ReadOptionalLong(bar, Resources.Messages.nN(), Resources.Messages.nn(), Resources.Messages.Ga())
                        ?? throw new InvalidDataException(Resources.Messages.nO());
                    // A non-positive timestamp throws instead of being skipped.
                    if (timestamp <= 0L)
                    {
                        throw new InvalidDataException(Resources.Messages.ns());
                    }
                    // End is exclusive. Bars outside the requested range are dropped silently
                    // rather than treated as errors.
                    if (timestamp < startMillis || timestamp >= endMillis)
                    {
                        continue;
                    }

                    decimal low = ReadRequiredDecimal(bar, Resources.Messages.no(), Resources.Messages.Er())
                        ?? throw new InvalidDataException(Resources.Messages.nP());
                    decimal open = ReadRequiredDecimal(bar, Resources.Messages.np(), Resources.Messages.ES())
                        ?? throw new InvalidDataException(Resources.Messages.nQ());
                    decimal high = ReadRequiredDecimal(bar, Resources.Messages.nq(), Resources.Messages.Es())
                        ?? throw new InvalidDataException(Resources.Messages.nR());
                    decimal close = ReadRequiredDecimal(bar, Resources.Messages.nr(), Resources.Messages.ET())
                        ?? throw new InvalidDataException(Resources.Messages.nS());
                    decimal rawVolume = withoutVolume
                        ? decimal.Zero
                        : (ReadRequiredDecimal(bar, Resources.Messages.LN(), Resources.Messages.hb())
                            ?? throw new InvalidDataException(Resources.Messages.Et()));

                    // Crypto volume goes through EncodeNotional, while other asset classes go
                    // through MultiplyToLong. Both receive the raw volume and the response's
                    // factor.
                    long volume = withoutVolume
                        ? 0L
                        : request.AssetClass == AssetClass.Crypto
                            ? EncodeNotional(rawVolume, volumeFactor)
                            : MultiplyToLong(rawVolume, volumeFactor);

                    // Validation runs before caching, so a rejected bar is never recorded or
                    // yielded.
                    ProviderMarketDataValidation.RequireValidBar(Resources.Messages.nT(),
                        DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime, open, high, low, close, (decimal)volume);

                    var values = (open, high, low, close, volume);
                    // Adjacent chunks share a boundary instant, so a bar can arrive twice. An
                    // identical repeat is skipped, but a repeat with different values throws.
                    if (barCache.TryGetValue(timestamp, out var cached))
                    {
                        if (cached != values)
                        {
                            throw new InvalidDataException($"{Resources.Messages.nt()}{timestamp}{Resources.Messages.aE()}");
                        }
                        continue;
                    }

                    barCache[timestamp] = values;
                    yield return BuildTrendbar(request, timestamp, open, high, low, close, volume);
                }
            }

            // The next request starts exactly at this chunk's end, which is why duplicates at the
            // boundary are expected.
            cursor = chunkEnd;
        }
    }
}
