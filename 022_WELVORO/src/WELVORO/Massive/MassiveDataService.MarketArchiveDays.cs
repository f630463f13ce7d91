/*
 * Part of MassiveDataService: it maps archive destinations onto the archive root, checks free
 * space on a volume before a transfer, and computes UTC day ranges that follow the market time
 * zone for session datasets. The two public day entry points accept only two datasets and only
 * days before today in UTC. They normalise the day and hand off to a shared
 * DownloadMarketArchiveDayAsync overload with a dated key, passing different boolean flags.
 * MarkLegacyProvisionalTailsAsync runs the tail-state marker over five fixed timeframes and sums
 * the counts it returns. Header reads turn I/O, format and access errors into null instead of
 * throwing.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using System.Buffers;
using System.Globalization;
using Messages = Resources.Messages;

namespace WELVORO.Massive {
	public sealed partial class MassiveDataService : IDisposable {
		/// <summary>
		/// Relative destinations are placed under archiveRoot. Rooted ones are returned only if
		/// they already lie under that root. Otherwise a marker is searched for, and the text from
		/// one character past the match is re-rooted, but only if that file exists. Anything else
		/// throws.
		/// </summary>
		private string ResolveArchivePath(string destination) {
			if (string.IsNullOrWhiteSpace(destination))
				throw new InvalidDataException(Messages.DO());

			var normalized = destination.Replace('\\', '/');
			// A drive form such as "C:/x" is detected by hand so it is recognised even where
			// Path.IsPathRooted does not treat it as rooted.
			var isDriveAbsolute = normalized.Length >= 3 && char.IsAsciiLetter(normalized[0]) && normalized[1] == ':' && normalized[2] == '/';
			if (!isDriveAbsolute && !normalized.StartsWith('/') && !Path.IsPathRooted(destination))
				return this.ResolveSafePath(Path.Combine(this.archiveRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));

			// Off Windows, a drive-absolute path skips this branch, because GetFullPath would
			// resolve it against the current directory.
			if (Path.IsPathRooted(destination) && (!isDriveAbsolute || OperatingSystem.IsWindows())) {
				var fullPath = Path.GetFullPath(destination);
				if (this.IsUnderArchiveRoot(fullPath))
					return fullPath;
			}

			var markerIndex = normalized.IndexOf(Messages.Do(), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
			if (markerIndex >= 0) {
				var mappedPath = this.ResolveSafePath(Path.Combine(this.archiveRoot, normalized.Substring(markerIndex + 1)
					.Replace('/', Path.DirectorySeparatorChar)));
				if (File.Exists(mappedPath))
					return mappedPath;
			}

			throw new InvalidDataException(Messages.DP() + destination + Messages.Dp());
		}

		/// <summary>
		/// Throws only when fewer bytes are available than required; an exact match passes.
		/// </summary>
		private void EnsureFreeSpace(string path, long required) {
			var volume = this.VolumeResolver(path);
			var available = volume.AvailableBytes;
			if (available < required)
				throw new IOException($"Insufficient free space on {path}: {available} available, {required} required (pre-transfer preflight).");
		}

		public static async Task<int> MarkLegacyProvisionalTailsAsync(string dataFolder, CancellationToken token, Func<string, Timeframe, MarketDataCoverageIdentity?>? currentIdentity = null) {
			var timeframes = new Timeframe[] {
				Timeframe.Second,
				Timeframe.Minute,
				Timeframe.Minutes(15),
				Timeframe.Hour,
				Timeframe.Daily
			};
			var total = 0;
			// Without a coverage identity no tail can be confirmed.
			var current = currentIdentity ?? (static (_, _) => null);
			foreach (var timeframe in timeframes) {
				total += WELVORO.Data.Loading.MassiveTailState.MarkLegacy(dataFolder, timeframe, token, decl => {
					var coverage = current(decl.Symbol, timeframe);
					// Coverage is returned only when it extends strictly past the declared end; a
					// null coverage yields null.
					return coverage is not null && MarketDataCoverage.Read(decl.ArchivePath, coverage).Any(receipt => receipt.ToUtc > decl.EndValueUtc) ? coverage : null;
				});
			}
			return total;
		}

		/// <summary>
		/// Any unmatched value, including null, falls back to Daily.
		/// </summary>
		private static Timeframe ParseTimeframe(string value) {
			Timeframe timeframe;
			if (value == Messages.Ds())
				timeframe = Timeframe.Minute;
			else if (value == Messages.DT())
				timeframe = Timeframe.Second;
			else if (value == Messages.br())
				timeframe = Timeframe.Minutes(15);
			else if (value == Messages.Dt())
				timeframe = Timeframe.Hour;
			else if (value == Messages.DU())
				timeframe = Timeframe.Tick;
			else
				timeframe = Timeframe.Daily;

			return timeframe;
		}

		/// <summary>
		/// Returns the second, or last, timestamp. It returns null when the header does not parse,
		/// when no timestamps exist, or on the three listed exception types; other exceptions
		/// propagate.
		/// </summary>
		internal static DateTime? ReadLastTimestampUtc(string path) {
			try {
				using var handle = AmmbHeaderReader.OpenRead(path);
				if (!AmmbHeaderReader.TryRead(handle, out var header, out _))
					return null;

				(DateTime, DateTime)? timestamps = AmmbHeaderReader.ReadFirstLastTimestampsUtc(handle, header);
				if (!timestamps.HasValue)
					return null;

				return timestamps.GetValueOrDefault().Item2;
			} catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException) {
				return null;
			}
		}

		/// <summary>
		/// Converts to market local time, takes that local date's midnight, and converts back,
		/// giving the UTC instant at which that market day began.
		/// </summary>
		private static DateTime ToMarketDayStartUtc(DateTime value) => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(value, marketTimeZone).Date, DateTimeKind.Unspecified), marketTimeZone);

		private static DateTime LaterOf(DateTime first, DateTime second) => first > second ? first : second;

		/// <summary>
		/// For session datasets the range spans local midnight to the next local midnight in the
		/// market zone, so across a daylight-saving change it can last 23 or 25 hours. Other
		/// datasets use the given value plus 24 hours, with no truncation to the date.
		/// </summary>
		internal static (DateTime FromUtc, DateTime ToUtc) GetDayRange(DateTime day, string dataset) {
			DateTime localDay;
			(DateTime, DateTime) result;
			if (IsSessionDataset(dataset))
				result = (TimeZoneInfo.ConvertTimeToUtc(localDay = DateTime.SpecifyKind(day.Date, DateTimeKind.Unspecified), marketTimeZone), TimeZoneInfo.ConvertTimeToUtc(localDay.AddDays(1d), marketTimeZone));
			else
				result = (day, day.AddDays(1d));

			return result;
		}

		private static bool IsSessionDataset(string dataset) => dataset == Messages.bk() || dataset == Messages.bI() || dataset == Messages.Du();

		public Task<MassiveMarketArchiveReceipt> ArchiveWholeMarketDayAsync(string dataset, DateOnly day, CancellationToken cancellationToken = default) {
			var isSupported = dataset == Messages.bI() || dataset == Messages.bk();
			if (!isSupported)
				throw new ArgumentException(Messages.DV(), Messages.Dv());

			// Midnight UTC of the given date; today or later is rejected, so only completed UTC
			// days pass.
			var dayUtc = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
			if (dayUtc >= DateTime.UtcNow.Date)
				throw new ArgumentException(Messages.DW(), Messages.cG());

			return this.DownloadMarketArchiveDayAsync(BuildDatedKey(dataset, dayUtc), dayUtc, cancellationToken, dataset, true, null);
		}

		public Task<MassiveMarketArchiveReceipt> DownloadMarketArchiveDayAsync(string dataset, DateTime dayUtc, CancellationToken cancellationToken = default) {
			var isSupported = dataset == Messages.bI() || dataset == Messages.bk();
			if (!isSupported)
				throw new ArgumentException(Messages.Dw(), Messages.Dv());

			// Converts to UTC before truncating, so a local evening time can land on the next UTC
			// day.
			dayUtc = DateTime.SpecifyKind(dayUtc.ToUniversalTime().Date, DateTimeKind.Utc);
			if (dayUtc >= DateTime.UtcNow.Date)
				throw new ArgumentException(Messages.DX(), Messages.Dx());

			return this.DownloadMarketArchiveDayAsync(BuildDatedKey(dataset, dayUtc), dayUtc, cancellationToken, dataset, false, null);
		}

		/// <summary>
		/// Builds dataFolder, three fixed segments and the dataset, then two invariant-culture
		/// formats of the day.
		/// </summary>
		public static string MarketArchiveDirectory(string dataFolder, string dataset, DateTime dayUtc) =>
			Path.Combine(
				dataFolder,
				Messages.bG(),
				Messages.bg(),
				Messages.Cg(),
				dataset,
				dayUtc.ToString(Messages.DY(), CultureInfo.InvariantCulture),
				dayUtc.ToString(Messages.Dy(), CultureInfo.InvariantCulture));
	}
}
