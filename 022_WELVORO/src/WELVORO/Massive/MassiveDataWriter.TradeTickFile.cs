/*
 * Writes a batch of trade ticks into a binary tick file, creating the file when absent or merging
 * into existing records by time key. Ticks are sorted by time, then the existing header supplies
 * record count, data offset and the size and price scales. Target scales are widened to fit both
 * old and new data, and every tick is test-encoded before the file is touched. Depending on where
 * the batch lands, existing records in its key range are replaced, the tail is rewritten, or ticks
 * are appended in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
    private async partial Task WriteTradeTickFileAsync(string filePath, string label, IReadOnlyList<MassiveTradeTick> ticks, CancellationToken cancellationToken)
    {
        // A single tick or an empty list is already ordered, so sorting and copying are skipped.
        IReadOnlyList<MassiveTradeTick> orderedTicks = ticks.Count > 1
            ? ticks.OrderBy<MassiveTradeTick, DateTime>(Selectors.Shared.GetTickTimeUtcKey).ToList()
            : ticks;

        if (orderedTicks.Count == 0)
        {
            return;
        }

        if (!File.Exists(filePath))
        {
            // Sizes are scaled by one billion if any tick size is fractional; otherwise whole
            // units are stored.
            long newSizeScale = orderedTicks.Any(Selectors.Shared.IsTickSizeFractional) ? 1000000000L : 1L;
            PriceScale newPriceScale = ComputeScale(orderedTicks.Select<MassiveTradeTick, decimal>(Selectors.Shared.GetTickPriceKey), DefaultScale, cancellationToken);
            await WriteTradeTickBatchAsync(filePath, orderedTicks, newSizeScale, newPriceScale, cancellationToken).ConfigureAwait(false);
            logger?.LogDebug(Resources.Messages.oB(), orderedTicks.Count, label);
            return;
        }

        var header = ReadTickFileHeader(filePath, out var error);
        if (!header.HasValue)
        {
            throw new InvalidOperationException(
                $"{Resources.Messages.ob()}{filePath}{Resources.Messages.oC()}{Resources.Messages.La()}{error ?? Resources.Messages.oc()}{Resources.Messages.oD()}"
                + Resources.Messages.od());
        }

        var (recordCount, dataOffset, sizeScale, priceScale) = header.Value;

        // Once a file uses the fractional size scale it keeps it, so existing sizes never lose
        // precision.
        long targetSizeScale = sizeScale > 1L || orderedTicks.Any(Selectors.Shared.IsTickSizeFractionalKey) ? 1000000000L : 1L;
        PriceScale targetPriceScale = ComputeScale(orderedTicks.Select<MassiveTradeTick, decimal>(Selectors.Shared.GetTickPriceSum), priceScale, cancellationToken);

        long firstKey = ToTimeKey(orderedTicks[0].TimestampUtc);
        long lastKey = ToTimeKey(orderedTicks[orderedTicks.Count - 1].TimestampUtc);

        // Encoding into Stream.Null raises any WriteTick exception for these scales before the
        // file is changed.
        using (var validator = new BinaryWriter(Stream.Null, Encoding.UTF8, true))
        {
            foreach (MassiveTradeTick tick in orderedTicks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                WriteTick(validator, tick, targetSizeScale, targetPriceScale, null);
            }
        }

        long existingCount = recordCount;
        // The batch ends before the file's last key, so records with keys from firstKey through
        // lastKey are replaced and the existing records after spliceEnd are kept. The checked add
        // throws instead of wrapping when lastKey is long.MaxValue.
        if (existingCount > 0L && ReadRecordKey(filePath, dataOffset, existingCount - 1L) > lastKey)
        {
            long spliceStart = FindRecordIndex(filePath, dataOffset, existingCount, firstKey);
            long spliceEnd = FindRecordIndex(filePath, dataOffset, existingCount, checked(lastKey + 1L));
            await WriteTradeTickRangeAsync(filePath, dataOffset, spliceStart, orderedTicks, sizeScale, targetSizeScale, priceScale, targetPriceScale, cancellationToken, spliceEnd, existingCount - spliceEnd).ConfigureAwait(false);
            return;
        }

        long insertIndex = FindRecordIndex(filePath, dataOffset, existingCount, firstKey);
        // Overlap with existing records, or a changed scale, forces a rewrite from insertIndex.
        // Otherwise the ticks are appended after the current records.
        if (insertIndex < existingCount || sizeScale != targetSizeScale || targetPriceScale != priceScale)
        {
            await WriteTradeTickRangeAsync(filePath, dataOffset, insertIndex, orderedTicks, sizeScale, targetSizeScale, priceScale, targetPriceScale, cancellationToken, 0L, 0L).ConfigureAwait(false);
        }
        else
        {
            await WriteTicksAsync(filePath, dataOffset, insertIndex, orderedTicks, targetSizeScale, targetPriceScale, cancellationToken).ConfigureAwait(false);
        }

        logger?.LogDebug(Resources.Messages.oE(), orderedTicks.Count, label, insertIndex);
    }
}
