/*
 * Holds small state objects whose methods the service passes around as delegates for archive work.
 * They filter security windows by symbol and time range, clip windows to a range, parse CSV quote
 * rows into ticks, and flush buffered ticks into compressed archive blocks. An ExportContext adds
 * ticks to its ArchiveWriter's buffer and flushes it when the buffer reaches 50,000. Each flush
 * appends a block to that symbol's manifest and empties the buffer. A ByteStage reaches a
 * ManifestStage through its EntryStage and takes row indices from the ManifestStage's counter.
 * Callers must set each object's public fields before calling its methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using WELVORO.Massive.Models;
using Archive;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial class SymbolWindowFilter
    {
        /// <summary>
        /// Matches only when the window's symbol equals Label exactly, with case-sensitive ordinal
        /// comparison.
        /// </summary>
        internal bool MatchesSymbol(MassiveArchiveSecurityWindow window)
        {
            return string.Equals(window.Symbol, Label, StringComparison.Ordinal);
        }

        internal bool MatchesSymbolOrdinal(MassiveArchiveSecurityWindow window)
        {
            return string.Equals(window.Symbol, Label, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Source must be assigned before ToSecurityWindow runs, because the result embeds the source's
    /// hash in both the artifact tag and the reason.
    /// </summary>
    private sealed class ProviderOutageContext
    {
        public LoadOptions Source;

        public ProviderOutageContext()
        {
        }

        internal MassiveArchiveSecurityWindow ToSecurityWindow(MassiveProviderUnavailableInterval interval)
        {
            // ToUtc must have a value, and Source.Sha256 must be at least 12 characters long, or
            // this throws.
            return new MassiveArchiveSecurityWindow(interval.Symbol, interval.FromUtc, interval.ToUtc!.Value, "artifact-" + Source.Sha256, "KIND2D: dc12b435fa5a", interval.Reason + "-" + Source.Sha256.Substring(0, 12) + "-KIND2E: 871428a9666e");
        }
    }
    private sealed class ArrayPropertyReader
    {
        public string SourceName;

        public ArrayPropertyReader()
        {
        }

        /// <summary>
        /// A JSON number that is fractional or out of Int32 range, such as 3.5 or 3000000000,
        /// becomes an InvalidDataException that names SourceName. For a non-number element,
        /// TryGetInt32 throws on its own.
        /// </summary>
        internal int ReadInt32(JsonElement element)
        {
            if (!element.TryGetInt32(out int value))
            {
                throw new InvalidDataException("KIND3A-" + SourceName + "-KIND3B: ae1b5776519d");
            }
            return value;
        }
    }

    private sealed class ArchiveBuffer
    {
        public byte[] Payload;

        public ArchiveBuffer()
        {
        }

        internal Task WritePayloadAsync(Stream stream, CancellationToken cancellationToken) =>
            stream.WriteAsync(Payload, cancellationToken).AsTask();
    }

    /// <summary>
    /// Carries the date, storage mode, root directory and cancellation token that every
    /// ArchiveWriter flush reads. OpenArchive creates a manifest descriptor for a symbol on Date.
    /// </summary>
    private sealed class ArchiveContext
    {
        public DateTime Date;

        public MassiveQuoteStorageMode StorageMode;

        public string RootDirectory;

        public CancellationToken CancellationToken;

        public ArchiveContext()
        {
        }

        internal MassiveQuoteArchive.ArchiveManifest OpenArchive(string symbol) =>
            MassiveQuoteArchive.CreateDescriptor(symbol, Date, StorageMode);
    }

    private sealed class ArchiveWriter
    {
        public string Symbol;

        public List<MassiveQuoteTick> Ticks;

        public Dictionary<string, MassiveQuoteArchive.ArchiveManifest> Archives;

        public ArchiveContext Context;

        public ArchiveWriter()
        {
        }

        /// <summary>
        /// Does nothing when Symbol is null or the buffer is empty, so calling it again after a
        /// flush is harmless.
        /// </summary>
        internal async Task WriteAsync(ArchiveEntry entry, bool isLive)
        {
            if (Symbol is not null && Ticks.Count != 0)
            {
                // Archives must already hold an entry for Symbol, or this throws
                // KeyNotFoundException.
                MassiveQuoteArchive.ArchiveManifest manifest = Archives[Symbol];
                string directory = MassiveQuoteArchive.BuildArchivePath(Context.RootDirectory, Symbol, Context.Date);
                // The disk-space check runs before the directory is created, so a full disk fails
                // before any new directory appears.
                MassiveDataService.EnsureDiskSpace(directory);
                Directory.CreateDirectory(directory);
                // Compresses every buffered tick into one block, using the smallest-size
                // compression level.
                MassiveQuoteArchive.ArchiveBlock block = await MassiveQuoteArchive.CompressQuoteBlockAsync(directory, manifest, Ticks, Context.CancellationToken, CompressionLevel.SmallestSize).ConfigureAwait(continueOnCapturedContext: false);
                // isLive selects which of the two transport tags the block records.
                block.Transport = isLive ? "KINDBK" : "KINDDA";
                // The coverage span comes from the entry's start and end, not from the timestamps
                // of the ticks.
                block.CoverageStartUtc = entry.StartUtc;
                block.CoverageEndUtc = entry.EndUtc;
                block.SourceObjectKey = entry.Source.ObjectKey;
                block.SourceSha256 = entry.Source.Sha256;
                manifest.Blocks.Add(block);
                // The buffer is cleared only after the block is added to the manifest. If
                // compression throws, the ticks stay buffered and the manifest is unchanged.
                Ticks.Clear();
            }
        }
    }
    private sealed class ExportContext
    {
        public ArchiveEntry Window;

        public ArchiveWriter Writer;

        public Func<MassiveQuoteTick, Task> Sink;

        public ExportContext()
        {
        }

        /// <summary>
        /// The equality check depends on each flush resetting Count to 0. The 50,000th tick
        /// triggers a write, and the next tick starts a new batch. A tail of fewer than 50,000
        /// ticks stays buffered until another caller flushes it.
        /// </summary>
        internal async Task AppendAsync(MassiveQuoteTick tick)
        {
            Writer.Ticks.Add(tick);
            if (Writer.Ticks.Count == 50000)
            {
                await Writer.WriteAsync(Window, isLive: true).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
    }
    private sealed class QuoteSequence
    {
        public MassiveMarketArchiveReceipt Receipt;

        public Dictionary<string, long> SymbolCounts;

        public QuoteSequence()
        {
        }

        /// <summary>
        /// A symbol missing from either dictionary counts as 0. A symbol absent from both reports
        /// no change, while counts of 10 against a receipt of 12 report a change.
        /// </summary>
        internal bool IsSymbolChanged(string symbol) =>
            SymbolCounts.GetValueOrDefault(symbol) != Receipt.Symbols.GetValueOrDefault(symbol);
    }
    private sealed class QuoteTickBuildState
    {
        public IReadOnlyList<string> Columns;

        public IReadOnlyDictionary<string, int> ColumnIndex;

        public QuoteTickBuildState()
        {
        }

        /// <summary>
        /// A blank or whitespace-only cell reads as 0 instead of being parsed, so " " gives 0m. A
        /// column name missing from ColumnIndex throws KeyNotFoundException.
        /// </summary>
        internal decimal ReadDecimal(string column) =>
           !string.IsNullOrWhiteSpace(Columns[ColumnIndex[column]].Trim()) ? MassiveDataService.ParseDecimalField(Columns, ColumnIndex[column], column) : default;

        internal long ReadInt64(string column) =>
            !string.IsNullOrWhiteSpace(Columns[ColumnIndex[column]].Trim()) ? MassiveDataService.ParseInt64Field(Columns, ColumnIndex[column], column) : 0;

        /// <summary>
        /// Item1 of the tuple is ignored, and the field is read only by the index in Item2.
        /// </summary>
        internal string ReadField((string, int) x) => Columns[x.Item2];
    }
    private sealed class QuoteTickParserState
    {
        public List<string> Header;

        public int TimestampIndex;

        public Dictionary<string, int> HeaderIndex;

        public int SymbolIndex;

        public QuoteTickParserState()
        {
        }

        /// <summary>
        /// Splits the line and checks its field count against the header before reading any field.
        /// The timestamp must parse as a positive Int64.
        /// </summary>
        internal MassiveQuoteTick ParseTick(string line)
        {
            List<string> list = MassiveDataService.SplitCsvFields(line);
            MassiveDataService.ValidateFieldCount(list, Header.Count, line);
            long timestamp = MassiveDataService.ParsePositiveInt64Field(list, TimestampIndex, "KINDFX: 6e3a170ffdf7");
            // Dividing by 100 converts the timestamp from nanoseconds into 100-nanosecond DateTime
            // ticks, and the tick's date is taken from the result. For example, 86,400,000,000,000
            // / 100 = 864,000,000,000 ticks, which is one day, so the date is 1970-01-02.
            return MassiveDataService.BuildQuoteTick(list, HeaderIndex, Header, list[SymbolIndex], DateTime.UnixEpoch.AddTicks(timestamp / 100).Date, null);
        }
    }
    /// <summary>
    /// Selection state for one symbol: its time range, the windows already selected, and a row
    /// counter that ByteStage increments through EntryStage.
    /// </summary>
    private sealed class ManifestStage
    {
        public string Symbol;

        public (DateTime, DateTime) Range;

        public WELVORO.Data.Loading.CompactTradeArchive.SelectionWindow[] Windows;

        public long RowCounter;

        public ManifestStage()
        {
        }

        internal bool IsOtherSymbol(MassiveArchiveSecurityWindow window) =>
            window.Symbol != Symbol;

        internal bool IsOtherSymbol(ProbeRecord probe) =>
            probe.Symbol != Symbol;

        /// <summary>
        /// Uses strict comparisons, so windows that only touch the range do not overlap it. Against
        /// a range of 10:00–11:00, a window of 09:00–10:00 gives false and 09:00–10:01 gives true.
        /// </summary>
        internal bool OverlapsRange(MassiveArchiveSecurityWindow window)
        {
            if (window.FromUtc < Range.Item2)
            {
                return window.ToUtc > Range.Item1;
            }
            return false;
        }

        /// <summary>
        /// Keeps the later start and the earlier end. A window of 09:00–10:30 clipped to
        /// 10:00–11:00 becomes 10:00–10:30, with the same security identity.
        /// </summary>
        internal WELVORO.Data.Loading.CompactTradeArchive.SelectionWindow ClipToRange(MassiveArchiveSecurityWindow window) =>
            new WELVORO.Data.Loading.CompactTradeArchive.SelectionWindow(window.FromUtc > Range.Item1 ? window.FromUtc : Range.Item1, window.ToUtc < Range.Item2 ? window.ToUtc : Range.Item2, window.SecurityIdentity);

        /// <summary>
        /// A probe whose response hash is not 64 characters long, the length of a hex SHA-256,
        /// counts as unprobed whatever the windows hold. Otherwise the probe is unprobed when no
        /// selected window matches its start, end and identity exactly.
        /// </summary>
        internal bool IsUnprobed(ProbeRecord probe)
        {
            ProbeWindowMatcher matcher = new()
            {
                Probe = probe
            };
            if (matcher.Probe.ProbeResponseSha256.Length != 64)
            {
                return true;
            }
            return !Windows.Any(matcher.MatchesProbe);
        }
    }
    private sealed class ProbeWindowMatcher
    {
        public ProbeRecord Probe;

        public ProbeWindowMatcher()
        {
        }

        /// <summary>
        /// Requires exact equality of start, end and identity. A window that merely overlaps the
        /// probe does not match.
        /// </summary>
        internal bool MatchesProbe(WELVORO.Data.Loading.CompactTradeArchive.SelectionWindow window) =>
            (window.StartUtc == Probe.FromUtc && window.EndUtc == Probe.ToUtc) && window.SecurityIdentity == Probe.SecurityIdentity;
    }

    private sealed class EntryStage
    {
        public WELVORO.Data.Loading.CompactTradeArchive.SelectionWindow Range;

        public ManifestStage Selector;

        public EntryStage()
        {
        }

        internal bool MatchesRange(ProbeRecord probe) =>
            (probe.FromUtc == Range.StartUtc && probe.ToUtc == Range.EndUtc) && probe.SecurityIdentity == Range.SecurityIdentity;
    }
    private sealed class ByteStage
    {
        public string[] Columns;

        public EntryStage RangeMatcher;

        public ByteStage()
        {
        }

        /// <summary>
        /// The post-increment gives this row the counter's current value, so successive calls yield
        /// 0, 1, 2. Because the counter lives on the shared ManifestStage, ByteStages that share
        /// one selector never reuse an index. Columns missing from values become empty strings, and
        /// the row's cells follow the order of Columns.
        /// </summary>
        internal WELVORO.Data.Loading.CompactTradeArchive.Row BuildRow(Dictionary<string, string> values)
        {
            ColumnLookup lookup = new()
            {
                Values = values
            };
            long rowIndex = RangeMatcher.Selector.RowCounter++;
            return new WELVORO.Data.Loading.CompactTradeArchive.Row(rowIndex, Columns.Select(lookup.GetValueOrUnknown).ToArray());
        }
    }
    private sealed class ColumnLookup
    {
        public Dictionary<string, string> Values;

        public ColumnLookup()
        {
        }

        internal string GetValueOrUnknown(string column) =>
            Values.GetValueOrDefault(column) ?? "";
    }
    private sealed class KeyIgnoreCaseMatcher
    {
        public KeyValuePair<string, string> Pair;

        public KeyIgnoreCaseMatcher()
        {
        }

        /// <summary>
        /// Compares only the tuple's first item with the pair's key, ignoring case under ordinal
        /// rules, so "Bid" matches "BID".
        /// </summary>
        internal bool MatchesKeyIgnoreCase((string, string) value) =>
            value.Item1.Equals(Pair.Key, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class DictionaryValueLookup
    {
        public Dictionary<string, string> Values;

        public DictionaryValueLookup()
        {
        }

        internal string GetValueOrDefaultText(string column) =>
            Values.GetValueOrDefault(column) ?? "";
    }
    private sealed class BarsWriteState
    {
        public MassiveDataService Service;

        public WELVORO.Core.Models.Symbol Symbol;

        public BarsWriteState()
        {
        }

        /// <summary>
        /// Forwards to the service, binding this state's Symbol and the given path.
        /// </summary>
        internal Task FetchAsync(string path, CancellationToken cancellationToken) =>
            Service.PrepareSecondArchive(Symbol, path, cancellationToken);
    }

    private sealed class SecurityGroupState
    {
        public string Symbol;

        public (DateTime, DateTime) Range;

        public Func<MassiveArchiveSecurityWindow, bool> FilterByAvailability;

        public Func<MassiveArchiveSecurityWindow, bool> FilterByRange;

        public Func<MassiveArchiveSecurityWindow, (DateTime, DateTime, string)> ProjectWindowKey;

        public SecurityGroupState()
        {
        }

        /// <summary>
        /// The ??= assignments create each delegate on the first call and reuse it on later ones.
        /// Distinct merges windows whose clipped start, end and identity are identical. Sorting by
        /// start, then end, then identity in ordinal order makes the output order independent of
        /// the input order.
        /// </summary>
        internal ArchiveSlice[] BuildGroupRecords(IGrouping<string, MassiveArchiveSecurityWindow> group) =>
            group.Where(FilterByAvailability ??= IsAvailable)
                .Where(FilterByRange ??= OverlapsRange)
                .Select(ProjectWindowKey ??= ToKey)
                .Distinct()
                .OrderBy(value => value.Item1)
                .ThenBy(value => value.Item2)
                .ThenBy(value => value.Item3, StringComparer.Ordinal)
                .Select(value => new ArchiveSlice(value.Item1, value.Item2, value.Item3))
                .ToArray();

        internal bool IsAvailable(MassiveArchiveSecurityWindow window)
        {
            // The availability test applies only when Symbol equals this one specific value. Every
            // other symbol passes every window.
            if (Symbol == "KINDFT: fa4937d0fb6e")
            {
                return window.QuoteAvailability == "KINDFU: d667782b689a";
            }
            return true;
        }

        internal bool OverlapsRange(MassiveArchiveSecurityWindow window)
        {
            if (window.FromUtc < Range.Item2)
            {
                return window.ToUtc > Range.Item1;
            }
            return false;
        }

        /// <summary>
        /// Clips the window the same way ManifestStage.ClipToRange does, so both paths produce
        /// identical keys for Distinct to compare.
        /// </summary>
        internal (DateTime, DateTime, string) ToKey(MassiveArchiveSecurityWindow window) =>
            (window.FromUtc > Range.Item1 ? window.FromUtc : Range.Item1, window.ToUtc < Range.Item2 ? window.ToUtc : Range.Item2, window.SecurityIdentity);
    }
}
