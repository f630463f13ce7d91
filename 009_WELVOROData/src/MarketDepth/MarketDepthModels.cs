/*
 * Models one market-depth recording: a block-table entry giving a stored block's offset, payload
 * length, record count, flag bits and first and last timestamps, and an event holding one recorded
 * change with its kind, time, sequence, level changes and trade. Block entries work out their end
 * offset and flag tests from their own fields. Events are immutable records. Object initializers
 * must set Kind and the timestamp, and a private copy constructor backs `with` copies. Both types
 * print as "Name { Member = value, ... }", including their computed members.
 */
namespace WELVORO.Data.MarketDepth;

using global::WELVORO.Core.MarketData;
using global::System;
using global::System.Collections.Generic;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Text;

// ── Block table ───────────────────────────────────────────────────────────────

public readonly record struct MarketDepthBlockInfo(
    long Offset,
    int PayloadLength,
    int RecordCount,
    byte Flags,
    long FirstTimestampUnixMilliseconds,
    long LastTimestampUnixMilliseconds)
{
    /// <summary>
    /// Tests bit 0 of Flags. Flags = 3 sets both this and EndsCoverage, Flags = 2 sets only
    /// EndsCoverage, and higher bits affect neither property.
    /// </summary>
    public bool StartsWithSnapshot => (Flags & 1) != 0;
    public bool EndsCoverage => (Flags & 2) != 0;
    /// <summary>
    /// The 36L literal makes the sum long, so a large PayloadLength cannot overflow int arithmetic.
    /// For example, Offset 1000 and PayloadLength 64 give 1000 + 36 + 64 = 1100.
    /// </summary>
    public long EndOffset => Offset + 36L + PayloadLength;

    /// <summary>
    /// PrintMembers always returns true, so a space always comes before the closing brace.
    /// </summary>
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(nameof(MarketDepthBlockInfo));
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Appends the six positional members and then the three derived ones, in declaration order,
    /// separated by ", ", with no separator after the last.
    /// </summary>
    private bool PrintMembers(StringBuilder stringBuilder)
    {
        stringBuilder.Append(nameof(Offset));
        stringBuilder.Append(" = ");
        stringBuilder.Append(Offset);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(PayloadLength));
        stringBuilder.Append(" = ");
        stringBuilder.Append(PayloadLength);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(RecordCount));
        stringBuilder.Append(" = ");
        stringBuilder.Append(RecordCount);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(Flags));
        stringBuilder.Append(" = ");
        stringBuilder.Append(Flags);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(FirstTimestampUnixMilliseconds));
        stringBuilder.Append(" = ");
        stringBuilder.Append(FirstTimestampUnixMilliseconds);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(LastTimestampUnixMilliseconds));
        stringBuilder.Append(" = ");
        stringBuilder.Append(LastTimestampUnixMilliseconds);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(StartsWithSnapshot));
        stringBuilder.Append(" = ");
        stringBuilder.Append(StartsWithSnapshot);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(EndsCoverage));
        stringBuilder.Append(" = ");
        stringBuilder.Append(EndsCoverage);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(EndOffset));
        stringBuilder.Append(" = ");
        stringBuilder.Append(EndOffset);
        return true;
    }
}

// ── Recording events ──────────────────────────────────────────────────────────

public readonly record struct MarketDepthLevelChange(
    MarketDepthSide Side,
    decimal Price,
    long Size,
    int? OrderCount);

/// <summary>
/// Record equality compares every field. Levels is compared with the default comparer, so two
/// events holding equal but distinct lists are unequal.
/// </summary>
public sealed record MarketDepthRecordingEvent
{
    public MarketDepthRecordingEvent() { }

    /// <summary>
    /// `with` expressions run this constructor. SetsRequiredMembers lets the copy skip setting the
    /// required members again. Levels is a reference, so the original and the copy share one list
    /// object.
    /// </summary>
    [SetsRequiredMembers]
    private MarketDepthRecordingEvent(MarketDepthRecordingEvent original)
    {
        Kind = original.Kind;
        TimestampUnixMilliseconds = original.TimestampUnixMilliseconds;
        Sequence = original.Sequence;
        HasOrderCounts = original.HasOrderCounts;
        SnapshotKind = original.SnapshotKind;
        ClearReason = original.ClearReason;
        Levels = original.Levels;
        Trade = original.Trade;
    }

    /// <summary>
    /// Kind and TimestampUnixMilliseconds are required, so an object initializer that leaves either
    /// out does not compile.
    /// </summary>
    public required MarketDepthRecordKind Kind { get; init; }

    public required long TimestampUnixMilliseconds { get; init; }
    public long Sequence { get; init; }
    public bool HasOrderCounts { get; init; }
    public MarketDepthSnapshotKind SnapshotKind { get; init; }
    public MarketDepthBookClearReason ClearReason { get; init; }
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check unless an
    /// initializer assigns null.
    /// </summary>
    public IReadOnlyList<MarketDepthLevelChange> Levels { get; init; }
        = Array.Empty<MarketDepthLevelChange>();
    public TradePrint Trade { get; init; }
    /// <summary>
    /// Computed on every read from the millisecond timestamp, not stored, so `with` copies and
    /// equality never depend on it.
    /// </summary>
    public DateTime TimestampUtc =>
        MarketDepthRecordingFormat.FromUnixMilliseconds(TimestampUnixMilliseconds);

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(nameof(MarketDepthRecordingEvent));
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder stringBuilder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly full, which stops
        // runaway recursion through nested ToString calls.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        stringBuilder.Append(nameof(Kind));
        stringBuilder.Append(" = ");
        stringBuilder.Append(Kind);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(TimestampUnixMilliseconds));
        stringBuilder.Append(" = ");
        stringBuilder.Append(TimestampUnixMilliseconds);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(Sequence));
        stringBuilder.Append(" = ");
        stringBuilder.Append(Sequence);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(HasOrderCounts));
        stringBuilder.Append(" = ");
        stringBuilder.Append(HasOrderCounts);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(SnapshotKind));
        stringBuilder.Append(" = ");
        stringBuilder.Append(SnapshotKind);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(ClearReason));
        stringBuilder.Append(" = ");
        stringBuilder.Append(ClearReason);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(Levels));
        stringBuilder.Append(" = ");
        // Append(object) calls the list's own ToString. For an array or List this prints the type
        // name, not the level entries.
        stringBuilder.Append(Levels);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(Trade));
        stringBuilder.Append(" = ");
        stringBuilder.Append(Trade);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(TimestampUtc));
        stringBuilder.Append(" = ");
        stringBuilder.Append(TimestampUtc);
        return true;
    }
}
