/*
 * Merges a batch of Binance klines with any existing AMMB archive for one symbol and resolution,
 * then rewrites that archive in full. DownloadAsync holds an in-process keyed lock and a
 * cross-process file lock for the whole operation. Inside them it sorts and validates the new
 * klines, checks that any existing header is compatible, and streams the merged rows three times.
 * EmitBarRows merges the rows that ReadExistingKlines decodes from disk with the new klines, a new
 * kline winning on an equal open time. The first pass picks the volume scale, the second encodes
 * every volume at that scale, and the third writes the file. Coverage receipts read before the
 * rewrite are restored afterwards, and history coverage is updated last.
 */
using System.Text;
using WELVORO.Binance;
using WELVORO.Core.Concurrency;
using WELVORO.Data.Loading;
using Resources;

namespace App.Serialization;

/// <summary>
/// Merges Binance klines into AMMB v2 archive files.
/// </summary>
internal sealed class BinanceKlineArchiver(string dataFolder, string provider)
{
	/// <summary>
	/// The lock is static, so every archiver instance shares it, and its keys compare
	/// case-insensitively.
	/// </summary>
	private static readonly KeyedAsyncLock Lock = new(StringComparer.OrdinalIgnoreCase);
	private string DataFolder { get; } = dataFolder;
	private string Provider { get; } = provider;
	private readonly string _dataBasis = CryptoDataPaths.GetDataBasis(provider);

	/// <summary>
	/// Merges in-memory Binance klines into the canonical AMMB archive for the symbol and resolution.
	/// Archives may contain historical holes; they are never densified.
	/// </summary>
	public async Task DownloadAsync(
		string symbol,
		BinanceDownloadResolution binanceResolution,
		IReadOnlyList<BinanceKline> klines,
		DateTime startDateUtc,
		DateTime endDateUtc,
		CancellationToken ct)
	{
		var tfString = ResolutionMapping.MapResolution(binanceResolution).Item2;

		// Any resolution other than Second or Daily is stored with the Minute timeframe.
		var barTf = binanceResolution == BinanceDownloadResolution.Second
			? BinaryBarReader.TimeframeType.Second
			: binanceResolution == BinanceDownloadResolution.Daily
				? BinaryBarReader.TimeframeType.Daily
				: BinaryBarReader.TimeframeType.Minute;

		var outPath = CryptoDataPaths.GetFilePath(
			DataFolder, Provider, symbol, tfString);

		// Both locks are keyed by the full output path and are held until the method returns, so
		// they cover reading the old rows as well as the rewrite. The file lock name ends in the
		// SHA-256 hex of that path, which gives each archive its own fixed-length lock name.
		using var keyLock = await Lock.AcquireAsync(Path.GetFullPath(outPath), ct).ConfigureAwait(false);
		using var fileLock = await CrossProcessFileLock.AcquireAsync(Path.Combine(DataFolder, StringTable.ResourceText431()), StringTable.ResourceText432() + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(outPath)))), ct).ConfigureAwait(false);

		// Sort and verify alignment and uniqueness of open times.
		var sortedKlines = klines.OrderBy(k => k.OpenTime).ToArray();

		// Every open time must be a multiple of the bar length. For Minute, 90000 ms gives 90000 %
		// 60000 = 30000, so that kline is rejected.
		long mSec; // spacing/timeframe

		switch (binanceResolution)
		{
			case BinanceDownloadResolution.Second:
				mSec = 1000;
				break;

			case BinanceDownloadResolution.Minute:
				mSec = 60 * 1000;
				break;

			// Daily and any other resolution use one day, 86,400,000 ms.
			default:
				mSec = 60_000 * 60 * 24;
				break;
		}

		for (int k = 0; k < sortedKlines.Length; k++)
		{
			Validate(sortedKlines[k]);

			if ((sortedKlines[k].OpenTime % mSec) != 0L)
			{
				throw new InvalidDataException(StringTable.ResourceText433());
			}

			// After sorting, equal open times sit next to each other, so comparing neighbours
			// finds every duplicate.
			if (k > 0 &&
				sortedKlines[k].OpenTime == sortedKlines[k-1].OpenTime)
			{
				throw new InvalidDataException(StringTable.ResourceText434());
			}
		}

		AmmbHeader? existingHeader = null;
		// This is the divisor used to decode stored volumes. When no archive exists it keeps 1e9,
		// and ReadExistingKlines yields nothing anyway.
		var volumeScale = 1000000000L;
		if (File.Exists(outPath))
		{
			existingHeader = AmmbHeaderReader.Read(outPath);
			var existingTimeframe = existingHeader.Timeframe;
			// An archive with bytes past its records, or a different version, record type,
			// timezone or timeframe, is rejected rather than merged.
			if (existingHeader.RecordRegionEnd != existingHeader.FileLength || existingHeader.Version != 2 || existingHeader.RecordType != BinaryBarReader.BarType.TradeBarWide || existingHeader.TimezoneId != StringTable.ResourceText409() || existingTimeframe != barTf)
				throw new InvalidDataException(StringTable.ResourceText435());
			volumeScale = CryptoDataPaths.GetVolumeScale(CryptoDataPaths.RequireDataBasis(outPath, _dataBasis));
		}

		CryptoHistoryCoverage.Read(outPath, _dataBasis);
		var existingCoverageIdentity = CryptoHistoryCoverage.Identity(outPath, _dataBasis);
		// These receipts are captured before the rewrite so they can be passed back once the new
		// file is in place.
		var existingReceipts = MarketDataCoverage.Read(outPath, existingCoverageIdentity, null);
		// The scale can only go down from 1e9. If one merged row reports 1e6 and all the others
		// report 1e9, every volume is written at 1e6.
		var minVolumeScale = 1000000000L;

		// Pick the common volume scale across all merged rows.
		foreach (var kline in EmitBarRows(outPath, existingHeader, volumeScale, sortedKlines))
		{
			ct.ThrowIfCancellationRequested();
			Validate(kline);
			minVolumeScale = Math.Min(minVolumeScale, BinanceVolumeEncoding.Encode(kline.Volume).Item2);
		}

		// Encoding every row at the chosen scale before writing means any encoding exception is
		// raised before the archive is touched.
		foreach (var kline in EmitBarRows(outPath, existingHeader, volumeScale, sortedKlines))
		{
			ct.ThrowIfCancellationRequested();
			_ = EncodeVolumeScaled(kline.Volume, minVolumeScale);
		}
		var outputBasis = CryptoDataPaths.GetBinanceDataBasis(Provider, minVolumeScale);
		string final = outPath + StringTable.ResourceText436();
		// This applies only when no archive exists yet: a stray file at the derived path is moved
		// aside under a unique GUID suffix.
		if (existingHeader is null && File.Exists(final))
		{
			ct.ThrowIfCancellationRequested();
			File.Move(final, final + StringTable.ResourceText437() + Guid.NewGuid().ToString(StringTable.ResourceText123()));
		}

		await AmmbAtomicFileWriter.WriteAsync(outPath, (fs, token) =>
		{
			using var writer = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: true);

			// --- HEADER -------------------------------------------------------
			writer.Write("AMMB"u8);

			writer.Write((ushort)2);                       // version
			// This is a placeholder for the record count at offset 6, patched once the records
			// have been written.
			writer.Write((uint)0);
			// This matches the 9 decimal places used to encode the prices below.
			writer.Write(1000000000u);
			writer.Write((ushort)3);
			writer.Write((byte)BinaryBarReader.BarType.TradeBarWide);
			writer.Write((byte)barTf);

			AmmbEmbeddedDataBasis.Write(writer, outputBasis, 14);
			writer.Write("UTC"u8);

			// --- RECORDS ------------------------------------------------------
			uint recCount = 0;
			// Validate requires open times above zero, so the first record always passes the
			// ordering check.
			long lastOpenTimeMs = -1;

			// Write bars oldest→newest.
			foreach (BinanceKline kline in EmitBarRows(outPath, existingHeader, volumeScale, sortedKlines))
			{
				token.ThrowIfCancellationRequested();

				Validate(kline);

				// Timestamps are already in UTC milliseconds; convert to date/time.
				DateTimeOffset ts = DateTimeOffset.FromUnixTimeMilliseconds(kline.OpenTime);
				DateTime      utc = ts.UtcDateTime;

				// Enforce strictly increasing times.
				if (kline.OpenTime <= lastOpenTimeMs)
				{
					throw new InvalidDataException(StringTable.ResourceText428());
				}

				// The checked add makes a count overflow throw instead of wrapping.
				recCount = checked(recCount + 1);
				lastOpenTimeMs = kline.OpenTime;

				// The date is packed as year*10000 + month*100 + day, and the time as milliseconds
				// since midnight; for example, 13:30 becomes 48,600,000. ReadExistingKlines
				// reverses both.
				writer.Write(utc.Year * 10000 + utc.Month * 100 + utc.Day);
				writer.Write(checked((int)utc.TimeOfDay.TotalMilliseconds));

				writer.Write(AmmbPriceEncoding.EncodeExactInt64(
					kline.Open, 9,
					StringTable.ResourceText429()));
				writer.Write(AmmbPriceEncoding.EncodeExactInt64(
					kline.High, 9,
					StringTable.ResourceText429()));
				writer.Write(AmmbPriceEncoding.EncodeExactInt64(
					kline.Low, 9,
					StringTable.ResourceText429()));

				writer.Write(AmmbPriceEncoding.EncodeExactInt64(
					kline.Close, 9,
					StringTable.ResourceText429()));
				writer.Write(EncodeVolumeScaled(kline.Volume, minVolumeScale));
			}

			// --- return to record-count field (offset 6) ---------------------
			writer.Flush();
			// Offset 6 is just past the 4-byte magic and the 2-byte version. The flush puts
			// buffered bytes into the stream before it is repositioned.
			fs.Position = 6;
			writer.Write(recCount);

			return Task.CompletedTask;
		}, ct).ConfigureAwait(false);
		await MarketDataCoverage.PreserveAfterArchiveRewriteAsync(outPath, existingCoverageIdentity, existingReceipts, ct, null).ConfigureAwait(false);
		// The flag records whether an existing archive was merged, and the count is the number of
		// new klines only.
		await CryptoHistoryCoverage.WriteAsync(outPath, startDateUtc, endDateUtc, ct, outputBasis, existingHeader is not null, klines.Count).ConfigureAwait(false);
	}

	internal static long EncodeVolume(decimal volume)
	{
		// Encodes a volume at the default scale of 1e9.
		return EncodeVolumeScaled(volume, 1000000000L);
	}

	internal static long EncodeVolumeScaled(decimal volume, long scale)
	{
		return BinanceVolumeEncoding.Encode(volume, scale);
	}

	private static void Validate(BinanceKline kline)
	{
		// Rejects a non-positive open time, a close time before the open time, a high or low that
		// fails to bound open and close, and non-positive open, low or close prices.
		if ((kline.OpenTime <= 0) ||
			(kline.CloseTime < kline.OpenTime) ||
			(kline.High < Math.Max(kline.Open, kline.Close)) ||
			(kline.Low > Math.Min(kline.Open, kline.Close)) ||
			(kline.High < kline.Low) ||
			(kline.Open <= 0) ||
			(kline.Low <= 0) ||
			(kline.Close <= 0))
		{
			throw new InvalidDataException(StringTable.ResourceText148());
		}

		// The result is discarded; only an exception thrown while encoding the volume affects the
		// outcome.
		BinanceVolumeEncoding.Encode(kline.Volume);
	}

	/// <summary>
	/// Merges the rows already archived with the new klines by open time; a new kline replaces
	/// an archived row with the same open time.
	/// </summary>
	private static IEnumerable<BinanceKline> EmitBarRows(string path, AmmbHeader? header, long volumeScale, IReadOnlyList<BinanceKline> klines)
	{
		// Both inputs must be ordered by open time. For example, existing [1,2,3] and new [2,4]
		// yield 1, the new 2 and then 3 from the loop, and 4 from the tail. The existing 2 is
		// dropped because its open time matches. Each call reopens the file.
		using var existing = ReadExistingKlines(path, header, volumeScale).GetEnumerator();
		var hasExisting = existing.MoveNext();
		var index = 0;

		while (hasExisting)
		{
			if (index < klines.Count && klines[index].OpenTime < existing.Current.OpenTime)
			{
				yield return klines[index++];
				continue;
			}

			// An existing row is skipped when the current new kline has the same open time. That
			// kline is emitted later, once a larger existing row or the tail loop reaches it.
			if (index >= klines.Count || klines[index].OpenTime != existing.Current.OpenTime)
				yield return existing.Current;

			hasExisting = existing.MoveNext();
		}

		while (index < klines.Count)
			yield return klines[index++];
	}

	/// <summary>
	/// Streams the records of an existing AMMB archive as klines.
	/// </summary>
	private static IEnumerable<BinanceKline> ReadExistingKlines(string path, AmmbHeader? header, long volumeDivisor)
	{
		if (header is null)
			yield break;

		using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		using var reader = new BinaryReader(stream);
		stream.Position = (long)header.DataOffset;

		for (long index = 0; index < header.RecordCount; index++)
		{
			var date = reader.ReadInt32();
			var millisecond = reader.ReadInt32();
			// A valid time of day lies between 0 and 86,399,999 milliseconds.
			if (millisecond < 0 || millisecond >= 86400000)
				throw new InvalidDataException(StringTable.ResourceText430());

			var openTime = new DateTimeOffset(
						date / 10000,
						date / 100 % 100,
						date % 100,
						0, 0, 0, TimeSpan.Zero)
				.AddMilliseconds(millisecond)
				.ToUnixTimeMilliseconds();

			// Prices are decoded with the divisor from the file's header, while volumes use the
			// divisor passed in.
			var open = (decimal)reader.ReadInt64() / (decimal)header.PriceDivisor;
			var high = (decimal)reader.ReadInt64() / (decimal)header.PriceDivisor;
			var low = (decimal)reader.ReadInt64() / (decimal)header.PriceDivisor;
			var close = (decimal)reader.ReadInt64() / (decimal)header.PriceDivisor;
			var volume = (decimal)reader.ReadInt64() / (decimal)volumeDivisor;

			// The close time is set to the open time, because the archive stores no close time.
			yield return new BinanceKline(openTime, open, high, low, close, volume, openTime);
		}
	}
}
