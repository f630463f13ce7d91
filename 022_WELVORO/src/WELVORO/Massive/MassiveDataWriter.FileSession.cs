/*
 * Defines value types for a trade, its trade ID's byte offset and length, and a condition bitmask,
 * plus a file session that holds the writer, symbol and active path and derives a unique temporary
 * output path from that path.
 */
using WELVORO.Core.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
	private readonly record struct TradeRecord(
		int DateYMD,
		int MsFromMidnight,
		decimal Price,
		decimal Size,
		IReadOnlyList<int> Conditions,
		int? Correction,
		int? Exchange,
		string TradeId,
		long? SequenceNumber,
		long? SipTimestampNanoseconds,
		long? ParticipantTimestampNanoseconds,
		long? TrfTimestampNanoseconds,
		int UpdateFlags
	);

	/// <summary>
	///     Represents a record to be written, together with its trade ID mapping.
	/// </summary>
	private readonly record struct TradeEntry(
		TradeRecord Record,
		long TradeIdOffset,
		int TradeIdByteLength
	);

	/// <summary>
	/// Four 64-bit words give 256 bits in all.
	/// </summary>
	private readonly record struct ConditionMask(
		ulong Mask0,
		ulong Mask1,
		ulong Mask2,
		ulong Mask3
	);

	internal sealed partial class MassiveFileSession : IDisposable
	{
		private MassiveDataWriter writer;
		private Symbol symbol;
		private string activePath;
		private readonly string outputPath;
		/// <summary>
		/// Pairs each data offset with a descriptor position; the list starts empty.
		/// </summary>
		private readonly List<(long dataOffset, long descriptorPosition)> offsets;

		public MassiveFileSession(MassiveDataWriter writer, Symbol symbol, string activePath) {
			this.writer = writer;
			this.symbol = symbol;
			this.activePath = activePath;
			// The "N" format gives 32 hex digits without hyphens, so "a.bin" becomes "a.bin.<32
			// hex>.tmp".
			outputPath = $"{this.activePath}.{Guid.NewGuid():N}.tmp";
			offsets = [];
		}
	}
}
