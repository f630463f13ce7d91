/*
 * Merges newly fetched aggregate bars into a per-symbol binary bar file, where new bars replace
 * stored bars that have the same key. WriteBarsWithReplaceAsync validates the input once. When
 * IsCachedFileCurrent is true, it delegates to WriteBarsAsync with a one-second timeframe;
 * otherwise it builds integer-keyed encoded bars and hands them to WriteTickFileWithHookAsync.
 * WriteBarsAsync keeps the stored bars that lie outside the coverage range, overlays the new bars,
 * picks the quantity and price scales, and writes the result through AmmbAtomicFileWriter.
 */
using System.Text;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using global::WELVORO.Engine.Native;

using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
   private async Task WriteBarsAsync(
      string symbol,
      AssetClass assetClass,
      string folderName,
      NativeAmmbTimeframeType timeframe,
      IReadOnlyList<MassiveAggregateBar> bars,
      CancellationToken cancellationToken,
      Func<string, CancellationToken, Task> onFileWritten,
      MarketDataCoverageRange? coverage = null)
   {
      var writer = new BarStreamWriter();
      writer.Timeframe = timeframe;
      string path = Path.Combine(
         dataFolder,
         GetAssetClassFolder(assetClass),
         Resources.BarFileStrings.bg(),
         folderName,
         symbol.ToLowerInvariant() + Resources.BarFileStrings.bS());
      // Keying by timestamp in a sorted map writes bars in chronological order and lets a later
      // assignment overwrite an earlier bar at the same time.
      writer.BarsByTime = new SortedDictionary<DateTime, MassiveAggregateBar>();

      if (File.Exists(path))
      {
         AmmbHeader header = AmmbHeaderReader.Read(path);
         BinaryBarReader.BarType recordType = header.RecordType;
         bool supported = recordType is BinaryBarReader.BarType.Trade
            or BinaryBarReader.BarType.TradeBarWithCount
            or BinaryBarReader.BarType.TradeBarWithExactMetadata;
         if (!supported)
            throw CreateFormatException(path, Resources.BarFileStrings.oL());

         AmmbFileIntegrity.RequireCompatibleForMerge(path, 2, (int)header.RecordType, writer.Timeframe, null, true, Resources.BarFileStrings.ol(), null);
         // Stored volumes are integers that are divided by this scale when read back; with a scale
         // of 100, a stored 12345 becomes 123.45.
         long scale = ReadQuantityScale(path);
         var range = BinaryBarReader.GetTimestampRange(path);
         if (range.HasValue)
         {
            // The decode window runs from the first stored timestamp to one millisecond past the
            // last one.
            NativeAmmbBarRecord[] records = NativeEngine.DecodeAmmbBars(
               path,
               range.Value.Item1,
               range.Value.Item2.AddMilliseconds(1d),
               TimeZoneInfo.Utc.Id);
            for (int i = 0; i < records.Length; i++)
            {
               NativeAmmbBarRecord record = records[i];
               cancellationToken.ThrowIfCancellationRequested();
               // Stored bars inside the coverage range are dropped, so the new bars fully replace
               // that span. Add throws if the decoded records repeat a timestamp.
               if (!IsWithinCoverageRange(coverage, record.Timestamp))
               {
                  writer.BarsByTime.Add(
                     record.Timestamp,
                     new MassiveAggregateBar(
                        symbol,
                        record.Timestamp,
                        record.Open,
                        record.High,
                        record.Low,
                        record.Close,
                        (decimal)record.Volume / scale,
                        record.VolumeWeightedAveragePrice,
                        record.SourceCount));
               }
            }
         }
      }

      foreach (MassiveAggregateBar bar in bars)
      {
         // Daily bars are keyed at midnight UTC of their date, so a new bar stamped at 14:30
         // overwrites the stored bar for that day instead of sitting beside it.
         DateTime key = writer.Timeframe == NativeAmmbTimeframeType.Daily
            ? bar.TimestampUtc.Date
            : bar.TimestampUtc;
         writer.BarsByTime[key] = bar with { TimestampUtc = key };
      }

      writer.QuantityScale = AmmbQuantityEncoding.SelectScale(writer.BarsByTime.Values.Select(bar => bar.Volume));
      // The first attempt uses the int bound. If it fails (a negative result) or any bar lacks a
      // volume-weighted price, the file switches to the exact-metadata layout and retries with the
      // long bound.
      writer.PriceScaleExponent = FindScaleIndex(writer.BarsByTime.Values, true, int.MaxValue);
      writer.HasTradeCounts = writer.PriceScaleExponent < 0
         || writer.BarsByTime.Values.Any(bar => !bar.VolumeWeightedPrice.HasValue);
      if (writer.HasTradeCounts)
         writer.PriceScaleExponent = FindScaleIndex(writer.BarsByTime.Values, false, long.MaxValue);
      // The exponent indexes LookupTable on the next line, so it must not be negative.
      if (writer.PriceScaleExponent < 0)
         throw new InvalidDataException(Resources.BarFileStrings.oM());

      writer.HeaderFlags = LookupTable[writer.PriceScaleExponent];
      writer.BarKind = writer.HasTradeCounts ? BinaryBarReader.BarType.TradeBarWithExactMetadata : BinaryBarReader.BarType.TradeBarWithCount;
      string headerText = writer.Timeframe == NativeAmmbTimeframeType.Daily ? Resources.BarFileStrings.Fd() : Resources.BarFileStrings.aR();
      writer.Payload = Encoding.UTF8.GetBytes(headerText);
      // Every writer property must be set before this call, because writer.WriteAsync produces the
      // file content passed to the atomic writer.
      await AmmbAtomicFileWriter.WriteAsync(path, writer.WriteAsync, onFileWritten, cancellationToken).ConfigureAwait(false);
   }

   internal async partial Task WriteBarsWithReplaceAsync(
      string symbol,
      AssetClass assetClass,
      IEnumerable<MassiveAggregateBar> bars,
      Func<string, CancellationToken, Task>? onFileWritten,
      CancellationToken cancellationToken,
      MarketDataCoverageRange? coverage)
   {
      // The input is materialized once so that validation, the cache check and encoding all see
      // the same bars.
      var barList = bars.ToList();
      ValidateBars(barList, Resources.BarFileStrings.Lu());
      if (IsCachedFileCurrent(symbol, assetClass, Resources.BarFileStrings.DT(), barList))
      {
         await WriteBarsAsync(
            symbol,
            assetClass,
            Resources.BarFileStrings.DT(),
            NativeAmmbTimeframeType.Second,
            barList,
            cancellationToken,
            onFileWritten,
            coverage).ConfigureAwait(false);
         return;
      }

      string directory = Path.Combine(dataFolder, GetAssetClassFolder(assetClass), Resources.BarFileStrings.bg(), Resources.BarFileStrings.DT());
      Directory.CreateDirectory(directory);
      string filePath = Path.Combine(directory, symbol.ToLowerInvariant() + Resources.BarFileStrings.bS());
      var encodedBars = new SortedDictionary<long, EncodedBar>();
      // The existing file is processed into the empty map first, so new bars added below overwrite
      // entries with equal keys.
      if (File.Exists(filePath))
         await WriteIntKeyedFileAsync(filePath, encodedBars, cancellationToken, coverage).ConfigureAwait(false);

      foreach (MassiveAggregateBar bar in barList)
      {
         // Date and time of day are taken in MarketZone local time, not UTC.
         DateTime local = TimeZoneInfo.ConvertTimeFromUtc(bar.TimestampUtc, MarketZone);
         TimeSpan timeOfDay = local.TimeOfDay;
         int date = local.Year * 10000 + local.Month * 100 + local.Day;
         int msFromMidnight = (int)timeOfDay.TotalMilliseconds;
         // The key is the yyyymmdd date times 10^8 plus milliseconds since midnight. The
         // milliseconds never exceed 86,399,999, so keys sort by date and then time without
         // colliding; 09:30:00 gives date × 100000000 + 34200000.
         long key = date * 100000000L + msFromMidnight;
         encodedBars[key] = new EncodedBar(
            date,
            msFromMidnight,
            EncodePrice(bar.Open),
            EncodePrice(bar.High),
            EncodePrice(bar.Low),
            EncodePrice(bar.Close),
            MassiveQuantity.RequireWholeUnits(bar.Volume, Resources.BarFileStrings.om()),
            ToInt32Checked(bar.TradeCount.GetValueOrDefault(), Resources.BarFileStrings.oN()),
            EncodeOptionalPrice(bar.VolumeWeightedPrice));
      }

      await WriteTickFileWithHookAsync(filePath, Resources.BarFileStrings.aR(), encodedBars, onFileWritten, cancellationToken).ConfigureAwait(false);
      // The logged count covers the whole merged map, including bars kept from the existing file.
      logger?.LogDebug(Resources.BarFileStrings.on(), encodedBars.Count, symbol);
   }
}
