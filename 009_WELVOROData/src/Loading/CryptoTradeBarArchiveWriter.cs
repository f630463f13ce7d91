/*
 * Merges a batch of crypto OHLCV bars into the wide binary archive for one provider, ticker and
 * resolution, where an incoming bar replaces a stored bar with the same open time. The whole run
 * holds an in-process lock and then a cross-process lock, both keyed by the archive's full path.
 * Incoming bars are sorted and validated, and any existing header is checked for compatibility.
 * The lazy merge of stored and incoming bars is then read twice: once to pick a volume scale, and
 * once to write the new file through an atomic writer. Afterwards the prior market data coverage
 * is carried over to the rewritten file and the covered range is recorded.
 */
using System.IO;
using System.Text;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

public static class CryptoTradeBarArchiveWriter
{
    /// <summary>
    /// Keyed by full path without regard to case, so two spellings of one path that differ only in
    /// case share one lock.
    /// </summary>
    private static readonly KeyedAsyncLock Locks = new(StringComparer.OrdinalIgnoreCase);

    public static async Task WriteAsync(string dataFolder, string provider, string ticker,
        Timeframe resolution, IReadOnlyList<CryptoArchiveBar> incoming,
        DateTime coveredFromUtc, DateTime coveredToUtc, CancellationToken token)
    {
        // Only Daily and Minute are accepted; barMilliseconds is the span every open time must
        // divide into, for example 60,000 for Minute.
        var (detail, timeframeType, barMilliseconds) = resolution == Timeframe.Daily
            ? ("Daily", BinaryBarReader.TimeframeType.Daily, 86400000L)
            : resolution == Timeframe.Minute
                ? (Timeframe.Minute.ToString(), BinaryBarReader.TimeframeType.Minute, 60000L)
                : throw new NotSupportedException($"Crypto trade bar archives cannot be written for the {resolution} resolution.");
        var filePath = CryptoDataPaths.GetFilePath(dataFolder, provider, ticker, detail);
        var dataBasis = CryptoDataPaths.GetDataBasis(provider);
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        // Both locks stay held until the method returns, so the read, the rewrite and the coverage
        // updates happen under them; the cross-process lock name is a hex SHA-256 of the full
        // path.
        using var processMutex = await Locks.AcquireAsync(Path.GetFullPath(filePath), token).ConfigureAwait(false);
        using var processLock = await CrossProcessFileLock.AcquireAsync(
            Path.Combine(dataFolder, ".locks"),
            "ammb-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(Path.GetFullPath(filePath)))),
            token).ConfigureAwait(false);
        var merged = incoming.OrderBy(bar => bar.OpenTimeMs).ToArray();
        for (int i = 0; i < merged.Length; i++)
        {
            Validate(merged[i]);
            // For a Minute bar opening at 90,000 ms, 90,000 % 60,000 = 30,000, so the bar is
            // rejected.
            if (merged[i].OpenTimeMs % barMilliseconds != 0)
                throw new InvalidDataException("Crypto archive bar open time is not aligned to its resolution.");
            // After sorting, duplicates sit next to each other, so one comparison with the
            // previous bar finds them all.
            if (i > 0 && merged[i].OpenTimeMs == merged[i - 1].OpenTimeMs)
                throw new InvalidDataException("Incoming crypto archive bars contain duplicate timestamps.");
        }
        AmmbHeader? existing = null;
        long existingScale = 1_000_000_000L;
        if (File.Exists(filePath))
        {
            existing = AmmbHeaderReader.Read(filePath);
            // Besides format fields, RecordRegionEnd must equal the file length, so no bytes may
            // follow the records.
            if (existing.Timeframe != timeframeType || existing.TimezoneId != "UTC" || existing.Version != 2 ||
                existing.RecordType != BinaryBarReader.BarType.TradeBarWide || existing.RecordRegionEnd != existing.FileLength)
                throw new InvalidDataException("Existing crypto history " + filePath + " is not a compatible wide UTC archive.");
            existingScale = CryptoDataPaths.GetVolumeScale(CryptoDataPaths.RequireDataBasis(filePath, dataBasis));
        }
        CryptoHistoryCoverage.Read(filePath, dataBasis);
        // Coverage identity and market coverage are captured before the rewrite so they can be
        // carried over to the new file afterwards.
        var priorGeneration = CryptoHistoryCoverage.Identity(filePath, dataBasis);
        var retainedCoverage = MarketDataCoverage.Read(filePath, priorGeneration);
        // The scale starts at 1e9 and drops by tens whenever a merged volume cannot be encoded at
        // the current value. A volume of 1e10 times 1e9 exceeds long.MaxValue, so it forces the
        // scale down to 1e8. A volume of 0.0000000015 is fractional at every power of ten down to
        // 1, so it throws.
        long expectedScale = 1_000_000_000L;
        foreach (var bar in Merge(filePath, existing, existingScale, merged))
        {
            token.ThrowIfCancellationRequested();
            while (expectedScale > 1 && !IsExact(bar.Volume, expectedScale))
                expectedScale /= 10;
            if (!IsExact(bar.Volume, expectedScale))
                throw new InvalidDataException("Incoming crypto archive volume cannot be encoded at the existing pricing exponent.");
        }
        // The data basis is derived from the final scale and goes into both the new header and the
        // coverage record.
        var exactDataBasis = CryptoDataPaths.GetAdaptiveDataBasis(provider, expectedScale);
        string temp = filePath + ".incoming.";
        // With no existing archive, a file already at the temporary name is renamed aside with a
        // unique suffix before the atomic write.
        if (existing == null && File.Exists(temp))
            File.Move(temp, temp + ".discarded-" + Guid.NewGuid().ToString("N"));
        await AmmbAtomicFileWriter.WriteAsync(filePath, (outputStream, ct) =>
        {
            using var output = new BinaryWriter(outputStream, Encoding.UTF8, true);
            output.Write("AMMB"u8);
            output.Write((ushort)2);
            // Record count placeholder at byte offset 6, after the 4-byte magic and 2-byte
            // version; it is patched once all records are written.
            output.Write(0u);
            output.Write(1_000_000_000u);
            output.Write((ushort)3);
            output.Write((byte)6);
            output.Write((byte)timeframeType);
            AmmbEmbeddedDataBasis.Write(output, exactDataBasis, 14);
            output.Write("UTC"u8);
            uint count = 0;
            long previous = -1;
            foreach (var current in Merge(filePath, existing, existingScale, merged))
            {
                ct.ThrowIfCancellationRequested();
                Validate(current);
                // Stored records are only read back here, not checked earlier, so global order and
                // uniqueness are enforced as the records are written.
                if (current.OpenTimeMs <= previous)
                    throw new InvalidDataException("Wide crypto history is not globally sorted and duplicate-free.");
                previous = current.OpenTimeMs;
                var openTime = DateTimeOffset.FromUnixTimeMilliseconds(current.OpenTimeMs).UtcDateTime;
                // Each record is 48 bytes: a yyyymmdd date, milliseconds into the UTC day, four
                // prices scaled by 1e9, and the volume scaled by expectedScale.
                output.Write(openTime.Year * 10000 + openTime.Month * 100 + openTime.Day);
                output.Write(checked((int)openTime.TimeOfDay.TotalMilliseconds));
                output.Write(AmmbPriceEncoding.EncodeExactInt64(current.Open, 9, provider));
                output.Write(AmmbPriceEncoding.EncodeExactInt64(current.High, 9, provider));
                output.Write(AmmbPriceEncoding.EncodeExactInt64(current.Low, 9, provider));
                output.Write(AmmbPriceEncoding.EncodeExactInt64(current.Close, 9, provider));
                // The check below makes this exact: every volume times the scale must be an
                // integer that fits in a long.
                if (!IsExact(current.Volume, expectedScale))
                    throw new InvalidDataException("Incoming crypto archive volume cannot be encoded at the existing pricing exponent.");
                output.Write((long)(current.Volume * expectedScale));
                count = checked(count + 1);
            }
            // Buffered bytes are flushed before seeking back, so the count overwrites the
            // placeholder rather than landing in a stale buffer position.
            output.Flush();
            outputStream.Position = 6;
            output.Write(count);
            return Task.CompletedTask;
        }, token).ConfigureAwait(false);
        await MarketDataCoverage.PreserveAfterArchiveRewriteAsync(filePath,
            priorGeneration, retainedCoverage, token).ConfigureAwait(false);
        // The observation count is the number of incoming bars, not the merged total; earlier
        // ranges are kept only when an archive already existed.
        await CryptoHistoryCoverage.WriteAsync(filePath, coveredFromUtc, coveredToUtc, token,
            dataBasis: exactDataBasis, preserveExistingRanges: existing != null,
            observationCount: incoming.Count).ConfigureAwait(false);
    }

    /// <summary>
    /// The bound value ≤ long.MaxValue / divisor keeps the scaled value inside a long, and
    /// comparing with its truncation rejects any fractional remainder.
    /// </summary>
    private static bool IsExact(decimal value, long divisor) =>
        value >= decimal.Zero && value <= long.MaxValue / (decimal)divisor && value * divisor == decimal.Truncate(value * divisor);
    private static void Validate(CryptoArchiveBar bar)
    {
        // High must be at least max(Open, Close) and Low at most min(Open, Close); zero volume is
        // allowed, but non-positive prices are not.
        if (bar.OpenTimeMs <= 0 || bar.Open <= 0m || bar.High < Math.Max(bar.Open, bar.Close) || bar.Low <= 0m || bar.Low > Math.Min(bar.Open, bar.Close) || bar.Close <= 0m || bar.Volume < 0m)
            throw new InvalidDataException("Invalid crypto OHLCV archive bar.");
    }
    /// <summary>
    /// Two-way merge of sorted streams. For stored 0, 60000, 120000 and incoming 60000, 180000, it
    /// yields stored 0, incoming 60000, stored 120000, incoming 180000.
    /// </summary>
    private static IEnumerable<CryptoArchiveBar> Merge(string filePath, AmmbHeader? header, long volumeDivisor, IReadOnlyList<CryptoArchiveBar> incoming)
    {
        using var existing = ReadBars(filePath, header, volumeDivisor).GetEnumerator();
        bool hasExisting = existing.MoveNext();
        int next = 0;
        while (hasExisting || next < incoming.Count)
        {
            if (!hasExisting || (next < incoming.Count && incoming[next].OpenTimeMs < existing.Current.OpenTimeMs))
                yield return incoming[next++];
            else if (next < incoming.Count && incoming[next].OpenTimeMs == existing.Current.OpenTimeMs)
            {
                // On equal open times the incoming bar wins and the stored bar is skipped.
                yield return incoming[next++];
                hasExisting = existing.MoveNext();
            }
            else
            {
                yield return existing.Current;
                hasExisting = existing.MoveNext();
            }
        }
    }
    private static IEnumerable<CryptoArchiveBar> ReadBars(string filePath, AmmbHeader? header, long volumeDivisor)
    {
        // With no header there is no archive to read, so the merge yields only incoming bars.
        if (header == null)
            yield break;
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        stream.Position = (long)header.DataOffset;
        using var reader = new BinaryReader(stream);
        for (long recordNumber = 0; recordNumber < header.RecordCount; recordNumber++)
        {
            int date = reader.ReadInt32(), time = reader.ReadInt32();
            if (time < 0 || time >= 86400000)
                throw new InvalidDataException("Crypto archive captured-at timestamp is not inside its UTC calendar day.");
            // Prices are divided by the divisor in the stored header, and volumes by the scale
            // taken from the stored data basis.
            decimal open = (decimal)reader.ReadInt64() / header.PriceDivisor, high = (decimal)reader.ReadInt64() / header.PriceDivisor, low = (decimal)reader.ReadInt64() / header.PriceDivisor, close = (decimal)reader.ReadInt64() / header.PriceDivisor, volume = (decimal)reader.ReadInt64() / volumeDivisor;
            // The date splits as year = date / 10000, month = date / 100 % 100, day = date % 100,
            // and the time is added as milliseconds into that UTC day.
            var captured = new DateTimeOffset(date / 10000, date / 100 % 100, date % 100, 0, 0, 0, TimeSpan.Zero).AddMilliseconds(time);
            yield return new CryptoArchiveBar(captured.ToUnixTimeMilliseconds(), open, high, low, close, volume);
        }
    }
}
