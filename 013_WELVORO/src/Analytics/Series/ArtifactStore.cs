/*
 * Stores grouped bar series in SQLite as an artifact header row keyed by a content hash, one row
 * per stream, and compressed JSON chunk rows per stream, and reads them back with strict
 * consistency checks. SaveArtifact writes every row inside the caller's transaction, or, when the
 * hash already exists, confirms the stored header matches and re-verifies the stored rows instead
 * of inserting. Readers start with Lookup to validate the header, then use Streams or FindStream
 * for stream rows, then ChunkBars to decode each chunk against its stored checksum, count and
 * boundary timestamps. ReadStreamIdentities also recomputes the manifest hash from all chunk
 * checksums and compares it with the key. ChunkBuilder accepts one stream's bars in time order and
 * groups them into chunks of at most ChunkSize.
 */
using System.Linq;


using System.IO;

using System.Security.Cryptography;

using System.Text;

using System.Text.Json;

using Microsoft.Data.Sqlite;

using WELVORO.Api.Models;

using WELVORO.Core.Models;

using WELVORO.Api.Serialization;

using WalkForwardAudit;



namespace Analytics.Series;



internal static partial class ArtifactStore

{

    /// <summary>
    /// Upper bound on bars per chunk. ChunkBuilder.AddBar calls Flush before appending once 2048
    /// bars are pending, so no chunk holds more than this.
    /// </summary>
    internal const int ChunkSize = 2048;

    /// <summary>
    /// ValidateKindProjection pairs these values: market only with raw, and signal only with
    /// heikinAshi or renko.
    /// </summary>
    internal const string KindMarket = "market";

    internal const string KindSignal = "signal";

    internal const string ProjectionRaw = "raw";

    internal const string ProjectionHeikinAshi = "heikinAshi";

    internal const string ProjectionRenko = "renko";



    /// <summary>
    /// The artifact hash is its identity. A new hash inserts the header, then each stream row
    /// followed by that stream's chunk rows. An existing hash goes to the reuse path. Every command
    /// is bound to the given transaction, so the caller controls commit or rollback.
    /// </summary>
    internal static void SaveArtifact(SqliteConnection connection, SqliteTransaction transaction, SeriesGroup artifact)

    {

        var reuse = false;

        using (var existing = connection.CreateCommand())

        {

            existing.Transaction = transaction;

            existing.CommandText = "SELECT Kind, Projection, StreamCount, BarCount FROM Artifacts WHERE Hash=$hash";

            existing.Parameters.AddWithValue("$hash", artifact.Hash);

            using var reader = existing.ExecuteReader();

            if (reader.Read())

            {

                // The same hash with a different kind, projection, stream count or bar count means
                // different content under one key. It throws rather than overwrite or silently
                // reuse the stored artifact.
                if (!string.Equals(reader.GetString(0), artifact.Kind, StringComparison.Ordinal)

                    || !string.Equals(reader.GetString(1), artifact.Projection, StringComparison.Ordinal)

                    || reader.GetInt32(2) != artifact.Streams.Count

                    || reader.GetInt32(3) != artifact.BarCount)

                    throw new InvalidDataException("Artifact hash collision at " + artifact.Hash + '.');

                reuse = true;

            }
        }

        if (reuse)

        {

            // A matching header alone is not trusted. EnsureComplete checks that the stream rows
            // and every chunk are actually present and consistent before reuse is accepted.
            EnsureComplete(connection, transaction, artifact);

            return;

        }

        using (var insert = connection.CreateCommand())

        {

            insert.Transaction = transaction;

            insert.CommandText =

                "INSERT INTO Artifacts (Hash, Kind, Projection, StreamCount, BarCount) VALUES ($hash,$kind,$projection,$streams,$bars)";

            insert.Parameters.AddWithValue("$hash", artifact.Hash);

            insert.Parameters.AddWithValue("$kind", artifact.Kind);

            insert.Parameters.AddWithValue("$projection", artifact.Projection);

            insert.Parameters.AddWithValue("$streams", artifact.Streams.Count);

            insert.Parameters.AddWithValue("$bars", artifact.BarCount);

            insert.ExecuteNonQuery();
        }
        foreach (var stream in artifact.Streams)

        {

            using (var streamCommand = connection.CreateCommand())

            {

                streamCommand.Transaction = transaction;

                streamCommand.CommandText =

                    "INSERT INTO ArtifactStreams (Hash, InstrumentId, Symbol, Timeframe, BarCount, StartUtcTicks, EndUtcTicks, SourceEndUtcTicks, ChunkCount) VALUES ($hash,$instrument,$symbol,$timeframe,$bars,$start,$end,$source,$chunks)";

                streamCommand.Parameters.AddWithValue("$hash", artifact.Hash);

                streamCommand.Parameters.AddWithValue("$instrument", stream.Identity.InstrumentId);

                streamCommand.Parameters.AddWithValue("$symbol", stream.Identity.Symbol);

                streamCommand.Parameters.AddWithValue("$timeframe", stream.Identity.Timeframe);

                streamCommand.Parameters.AddWithValue("$bars", stream.BarCount);

                // Start, end and source-end ticks are stored as NULL when absent.
                // AssertStreamShape later requires them to be NULL exactly when the stream has
                // zero bars.
                streamCommand.Parameters.AddWithValue("$start", (object?)stream.StartUtcTicks ?? DBNull.Value);

                streamCommand.Parameters.AddWithValue("$end", (object?)stream.EndUtcTicks ?? DBNull.Value);

                streamCommand.Parameters.AddWithValue("$source", (object?)stream.SourceEndUtcTicks ?? DBNull.Value);

                streamCommand.Parameters.AddWithValue("$chunks", stream.Chunks.Count);

                streamCommand.ExecuteNonQuery();

            }

            foreach (var chunk in stream.Chunks)

            {

                using var chunkCommand = connection.CreateCommand();

                chunkCommand.Transaction = transaction;

                chunkCommand.CommandText =

                    "INSERT INTO ArtifactStreamChunks (Hash, InstrumentId, Timeframe, ChunkIndex, StartOffset, BarCount, StartUtcTicks, EndUtcTicks, ChunkSha256, JsonGz) VALUES ($hash,$instrument,$timeframe,$index,$offset,$bars,$start,$end,$sha,$json)";

                chunkCommand.Parameters.AddWithValue("$hash", artifact.Hash);

                chunkCommand.Parameters.AddWithValue("$instrument", stream.Identity.InstrumentId);

                chunkCommand.Parameters.AddWithValue("$timeframe", stream.Identity.Timeframe);

                chunkCommand.Parameters.AddWithValue("$index", chunk.Index);

                chunkCommand.Parameters.AddWithValue("$offset", chunk.StartOffset);

                chunkCommand.Parameters.AddWithValue("$bars", chunk.BarCount);

                chunkCommand.Parameters.AddWithValue("$start", chunk.StartUtcTicks);

                chunkCommand.Parameters.AddWithValue("$end", chunk.EndUtcTicks);

                chunkCommand.Parameters.AddWithValue("$sha", chunk.ChunkSha256);

                // The compressed JSON blob is bound through SqliteSchemaChecker.Parameter rather
                // than AddWithValue like the other columns.
                chunkCommand.Parameters.Add(SqliteSchemaChecker.Parameter("$json", chunk.JsonGz));

                chunkCommand.ExecuteNonQuery();
            }
        }
    }



    /// <summary>
    /// Returns bars offset through offset+limit-1 of one stream, plus the stream's total bar count
    /// so callers can page. The limit must be between 1 and 10000, and the offset must not be
    /// negative.
    /// </summary>
    internal static BarBatch LoadBarPage(

        SqliteConnection connection,

        string hash,

        string kind,

        string instrumentId,

        string timeframe,

        int offset,

        int limit)

    {

        if (offset < 0)

            throw new ArgumentOutOfRangeException(nameof(offset));

        if (limit <= 0 || limit > 10000)

            throw new ArgumentOutOfRangeException(nameof(limit));

        // The requested timeframe is parsed and re-rendered so it matches the stored text exactly
        // in the SQL equality lookup.
        var normalizedTimeframe = WELVORO.Core.Models.Timeframe.Parse(timeframe).ToString();

        // Only market artifacts must contain every requested stream. For signal artifacts a
        // missing stream yields an empty batch with total 0 instead of an error.
        var allowMissing = kind != KindMarket;

        var lookup = Lookup(connection, hash, kind);

        var stream = FindStream(connection, lookup, instrumentId, normalizedTimeframe);

        if (stream is null)

        {

            if (allowMissing)

                return new BarBatch(

                    0,

                    [],

                    lookup.Projection,

                    null,

                    null);

            throw new InvalidDataException($"Artifact {hash} has no stream {instrumentId} at {normalizedTimeframe}.");

        }

        var chunks = StreamChunks(connection, lookup, stream, offset, limit);

        // Capacity is the number of bars the page can hold. For BarCount 5000, offset 4500 and
        // limit 1000 it is min(1000, 500) = 500, and an offset past the end gives 0.
        var bars = new List<BarDto>(Math.Min(limit, Math.Max(0, stream.BarCount - offset)));

        foreach (var chunk in chunks)

        {

            var chunkBars = ChunkBars(connection, lookup, stream, chunk);

            // Each chunk is fully decoded and verified, then only its PageOffset/PageCount slice
            // that falls inside the requested window is kept.
            bars.AddRange(chunkBars.Skip(chunk.PageOffset).Take(chunk.PageCount));
        }

        AssertPageContinuity(bars, stream);

        // The first value is the whole stream's BarCount, not the page length.
        return new BarBatch(stream.BarCount, bars, lookup.Projection, stream.SourceEndUtcTicks, stream.Symbol);

    }



    /// <summary>
    /// Loads every bar of the artifact by concatenating streams in the order Streams returns them
    /// (InstrumentId, then Timeframe), with each stream's chunks in turn. It throws if the final
    /// total differs from the header's BarCount.
    /// </summary>
    internal static List<BarDto> LoadArtifactBars(

        SqliteConnection connection,

        string hash,

        string kind)

    {

        var lookup = Lookup(connection, hash, kind);

        var bars = new List<BarDto>(lookup.BarCount);

        foreach (var stream in Streams(connection, lookup))

        {

            foreach (var chunk in StreamChunks(connection, lookup, stream, 0, int.MaxValue))

            {

                bars.AddRange(ChunkBars(connection, lookup, stream, chunk));

            }
        }

        if (bars.Count != lookup.BarCount)

            throw new InvalidDataException("Artifact " + hash + " loaded bar count does not match.");

        return bars;
    }



    /// <summary>
    /// Performs a full verification pass. It decodes every chunk, which runs all of ChunkBars'
    /// checks, rebuilds the manifest, and recomputes its hash against the key. It returns
    /// identities only for streams that contain bars.
    /// </summary>
    internal static IReadOnlyList<StreamIdentity> ReadStreamIdentities(

        SqliteConnection connection,

        string hash,

        string kind)

    {

        var lookup = Lookup(connection, hash, kind);

        var streams = Streams(connection, lookup);

        var items = new List<SeriesItem>(streams.Count);

        var total = 0;

        foreach (var stream in streams)

        {

            var chunks = StreamChunks(connection, lookup, stream, 0, int.MaxValue);

            var samples = new List<SeriesSample>(chunks.Count);

            foreach (var chunk in chunks)

            {

                // checked makes an overflowing total throw OverflowException instead of wrapping
                // to a negative count.
                total = checked(total + ChunkBars(connection, lookup, stream, chunk).Count);

                // The sample payload is left as an empty array because ManifestHash reads only
                // each chunk's checksum, not its bytes.
                samples.Add(new SeriesSample(

                    chunk.Index,

                    chunk.StartOffset,

                    chunk.StartUtcTicks,

                    chunk.EndUtcTicks,

                    chunk.BarCount,

                    chunk.ChunkSha256,

                    Array.Empty<byte>()));

            }

            items.Add(new SeriesItem(

                new StreamIdentity(stream.InstrumentId, stream.Symbol, stream.Timeframe),

                stream.BarCount,

                stream.StartUtcTicks,

                stream.EndUtcTicks,

                stream.SourceEndUtcTicks,

                samples));

        }

        // This binds the stored content to its key. Any change to a stream row, chunk count or
        // chunk checksum produces a different hash and fails here.
        if (!string.Equals(ManifestHash(lookup.Kind, lookup.Projection, lookup.BarCount, items), hash, StringComparison.Ordinal))

            throw new InvalidDataException("Artifact " + hash + " does not match the artifact hash.");

        if (total != lookup.BarCount)

            throw new InvalidDataException("Artifact " + hash + " bar count does not match its chunks.");

        // Streams with zero bars stay in the manifest hash but are left out of the returned
        // identities.
        return items.Where(item => item.BarCount > 0).Select(item => item.Identity).ToArray();
    }



    /// <summary>
    /// SHA-256 over a fixed version tag, the kind, projection, total bars and stream count, then,
    /// for each stream in list order, its identity, bar count, source end, chunk count and raw
    /// chunk digest bytes. Reordering streams or chunks, or changing any Append argument type,
    /// changes every hash.
    /// </summary>
    private static string ManifestHash(

        string kind,

        string projection,

        int barCount,

        IReadOnlyList<SeriesItem> streams)

    {

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        Append(hash, "series-artifact-v1");

        Append(hash, kind);

        Append(hash, projection);

        // The cast picks the long overload of Append, unlike the int counts that follow, so the
        // byte layout being hashed depends on it.
        Append(hash, (long)barCount);

        Append(hash, streams.Count);

        foreach (var stream in streams)

        {

            Append(hash, stream.Identity.InstrumentId);

            Append(hash, stream.Identity.Symbol);

            Append(hash, stream.Identity.Timeframe);

            Append(hash, stream.BarCount);

            // An empty stream has no source end, so long.MinValue is hashed in its place to keep
            // the layout fixed.
            Append(hash, stream.SourceEndUtcTicks ?? long.MinValue);

            Append(hash, stream.Chunks.Count);

            // Each stored hex checksum is decoded to its 32 raw bytes. Convert.FromHexString
            // throws FormatException on non-hex text.
            foreach (var chunk in stream.Chunks)

                hash.AppendData(Convert.FromHexString(chunk.ChunkSha256));
        }
        // Lowercased because stored hashes are compared ordinally against this lowercase hex form.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }



    /// <summary>
    /// Reads and validates the artifact header. An absent hash throws. The stored kind must equal
    /// the requested kind, so a signal artifact cannot be read as market data or the other way
    /// round.
    /// </summary>
    private static ArtifactRecord Lookup(SqliteConnection connection, string hash, string kind)

    {

        using var command = connection.CreateCommand();

        command.CommandText = "SELECT Kind, Projection, StreamCount, BarCount FROM Artifacts WHERE Hash=$hash";

        command.Parameters.AddWithValue("$hash", hash);

        using var reader = command.ExecuteReader();

        if (!reader.Read())

            throw new InvalidDataException("Artifact " + hash + " is not present.");

        var lookup = new ArtifactRecord(

            hash,

            reader.GetString(0),

            reader.GetString(1),

            reader.GetInt32(2),

            reader.GetInt32(3));

        ValidateKindProjection(lookup.Kind, lookup.Projection);

        if (!string.Equals(lookup.Kind, kind, StringComparison.Ordinal) || !IsValidHash(lookup.Hash)

            || lookup.StreamCount < 0 || lookup.BarCount < 0)

            throw new InvalidDataException("Artifact " + hash + " has an invalid header.");

        return lookup;
    }



    /// <summary>
    /// Matches the stream by hash, instrument and normalized timeframe, and reads only the first
    /// row. It returns null when nothing matches so the caller can decide whether that is an error.
    /// </summary>
    private static StreamRecord? FindStream(SqliteConnection connection, ArtifactRecord lookup, string instrumentId, string timeframe)

    {

        using var command = connection.CreateCommand();

        command.CommandText = @"SELECT InstrumentId, Symbol, Timeframe, BarCount,

            ChunkCount, StartUtcTicks, EndUtcTicks, SourceEndUtcTicks

            FROM ArtifactStreams

            WHERE Hash=$hash AND InstrumentId=$instrument AND Timeframe=$timeframe";

        command.Parameters.AddWithValue("$hash", lookup.Hash);

        command.Parameters.AddWithValue("$instrument", instrumentId);

        command.Parameters.AddWithValue("$timeframe", timeframe);

        using var reader = command.ExecuteReader();

        if (!reader.Read())

            return null;

        return ReadStream(reader, lookup, instrumentId, timeframe);
    }



    /// <summary>
    /// Loads all stream rows of the artifact in a fixed order, which ManifestHash depends on. The
    /// row count and bar sum must match the header, and each stream's shape is then checked.
    /// </summary>
    private static List<StreamRecord> Streams(SqliteConnection connection, ArtifactRecord lookup)

    {

        using var command = connection.CreateCommand();

        command.CommandText = @"SELECT InstrumentId, Symbol, Timeframe, BarCount,

            ChunkCount, StartUtcTicks, EndUtcTicks, SourceEndUtcTicks

            FROM ArtifactStreams

            WHERE Hash=$hash

            ORDER BY InstrumentId, Timeframe";

        command.Parameters.AddWithValue("$hash", lookup.Hash);

        using var reader = command.ExecuteReader();

        var streams = new List<StreamRecord>(lookup.StreamCount);

        while (reader.Read())

            streams.Add(new StreamRecord(

                reader.GetString(0),

                reader.GetString(1),

                reader.GetString(2),

                reader.GetInt32(3),

                reader.GetInt32(4),

                reader.IsDBNull(5) ? null : reader.GetInt64(5),

                reader.IsDBNull(6) ? null : reader.GetInt64(6),

                reader.IsDBNull(7) ? null : reader.GetInt64(7)));

        // Enumerable.Sum over ints is checked, so a corrupt bar total throws OverflowException
        // rather than wrapping.
        if (streams.Count != lookup.StreamCount || streams.Sum(s => s.BarCount) != lookup.BarCount)

            throw new InvalidDataException("Artifact " + lookup.Hash + " stream index mismatch.");

        foreach (var stream in streams)

            AssertStreamShape(lookup, stream);
        return streams;
    }



    /// <summary>
    /// A stream with zero bars must have zero chunks and NULL start, end and source end. A
    /// non-empty stream must have all three with start ≤ end ≤ source end. For raw and heikinAshi,
    /// end must equal source end, while renko may stop earlier: end 100 with source end 120 passes
    /// for renko but fails for heikinAshi.
    /// </summary>
    private static void AssertStreamShape(ArtifactRecord? artifact, StreamRecord stream)

    {

        var empty = stream.BarCount == 0;

        if (string.IsNullOrWhiteSpace(stream.InstrumentId) || string.IsNullOrWhiteSpace(stream.Symbol)

            || string.IsNullOrWhiteSpace(stream.Timeframe) || stream.BarCount < 0 || stream.ChunkCount < 0

            || empty != (stream.ChunkCount == 0)

            || empty != !stream.StartUtcTicks.HasValue

            || empty != !stream.EndUtcTicks.HasValue

            || empty != !stream.SourceEndUtcTicks.HasValue

            || (!empty && (stream.EndUtcTicks < stream.StartUtcTicks || stream.EndUtcTicks > stream.SourceEndUtcTicks))

            || (artifact is not null && !empty

                && (artifact.Projection == ProjectionRaw || artifact.Projection == ProjectionHeikinAshi)

                && stream.SourceEndUtcTicks != stream.EndUtcTicks))

            throw new InvalidDataException("Artifact " + (artifact?.Hash ?? "<unknown>") + " stream shape mismatch.");

        // Parsed only so an unparsable stored timeframe throws; the result is discarded.
        _ = WELVORO.Core.Models.Timeframe.Parse(stream.Timeframe);
    }



    /// <summary>
    /// Reuse check for an already stored hash. COALESCE makes the sum 0 when no stream rows exist,
    /// so a header without streams fails the comparison. ReadStreamIdentities then re-verifies
    /// every chunk and the manifest hash.
    /// </summary>
    private static void EnsureComplete(SqliteConnection connection, SqliteTransaction transaction, SeriesGroup artifact)

    {

        int streamCount;

        int barCount;

        using var existing = connection.CreateCommand();

        existing.Transaction = transaction;

        existing.CommandText = "SELECT COUNT(*), COALESCE(SUM(BarCount), 0) FROM ArtifactStreams WHERE Hash=$hash";

        existing.Parameters.AddWithValue("$hash", artifact.Hash);

        using (var reader = existing.ExecuteReader())

        {

            if (!reader.Read())

                throw new InvalidDataException("Artifact " + artifact.Hash + " reuse index mismatch.");

            streamCount = reader.GetInt32(0);

            barCount = reader.GetInt32(1);
        }

        if (streamCount != artifact.Streams.Count || barCount != artifact.Streams.Sum(stream => stream.BarCount))

            throw new InvalidDataException("Artifact " + artifact.Hash + " reuse index mismatch.");

        ReadStreamIdentities(connection, artifact.Hash, artifact.Kind);
    }



    /// <summary>
    /// Fetches one chunk blob by hash, instrument, timeframe and index. A row that is absent or not
    /// a byte array counts as missing. Decompression failures are rethrown as InvalidDataException.
    /// The checksum is taken over the decompressed JSON bytes, not the stored compressed ones.
    /// </summary>
    private static List<BarDto> ChunkBars(

        SqliteConnection connection,

        ArtifactRecord artifact,

        StreamRecord stream,

        ChunkRecord header)

    {

        using var command = connection.CreateCommand();

        command.CommandText = @"SELECT JsonGz FROM ArtifactStreamChunks

            WHERE Hash=$hash AND InstrumentId=$instrument AND Timeframe=$timeframe AND ChunkIndex=$index";

        command.Parameters.AddWithValue("$hash", artifact.Hash);

        command.Parameters.AddWithValue("$instrument", stream.InstrumentId);

        command.Parameters.AddWithValue("$timeframe", stream.Timeframe);

        command.Parameters.AddWithValue("$index", header.Index);

        var value = command.ExecuteScalar();

        if (value is not byte[] compressed)

            throw new InvalidDataException($"Artifact {artifact.Hash} chunk missing at position {header.Index}.");

        byte[] raw;

        try { raw = SqliteSchemaChecker.Decompress(compressed); }

        catch (Exception exception) when (exception is InvalidDataException or IOException)

        { throw new InvalidDataException("Artifact " + artifact.Hash + " chunk is corrupt.", exception); }

        if (!string.Equals(

                Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant(),

                header.ChunkSha256,

                StringComparison.Ordinal))

            throw new InvalidDataException("Artifact " + artifact.Hash + " bar checksum does not match manifest.");

        var bars = JsonSerializer.Deserialize(

            raw,

            WelvoroJsonSerializer.GetRequiredTypeInfo<List<BarDto>>(JsonOptions))

            ?? throw new InvalidDataException("Artifact " + artifact.Hash + " bars were empty.");

        // A chunk must hold exactly the header's count of bars, at least one, and its first and
        // last bar ticks must equal the header's start and end.
        if (bars.Count != header.BarCount

            || bars.Count == 0

            || bars[0].Timestamp.Ticks != header.StartUtcTicks

            || bars[^1].Timestamp.Ticks != header.EndUtcTicks)

            throw new InvalidDataException("Artifact " + artifact.Hash + " chunk does not match manifest.");

        ValidateBars(bars, artifact.Kind, stream.Timeframe);

        AssertPageContinuity(bars, stream);

        return bars;
    }



    /// <summary>
    /// Examples: ("market", "raw") and ("signal", "renko") pass, while ("market", "renko") and
    /// ("signal", "raw") throw.
    /// </summary>
    private static void ValidateKindProjection(string kind, string projection)

    {

        var valid = kind == KindMarket

            ? projection == ProjectionRaw

            : kind == KindSignal && projection is ProjectionHeikinAshi or ProjectionRenko;

        if (!valid)

            throw new InvalidDataException($"Artifact kind {kind} does not support projection {projection}.");
    }



    private sealed partial class ChunkBuilder

    {

        private string _kind;

        private string _projection;

        private readonly List<SeriesSample> _samples;

        /// <summary>
        /// Bars gathered for the chunk being built, never more than ChunkSize.
        /// </summary>
        private List<BarDto> _pending;

        /// <summary>
        /// Timestamp of the last bar accepted, used only for the ordering check.
        /// </summary>
        private DateTime? _lastTimestamp;

        /// <summary>
        /// For renko, the timestamp of the run of equal timestamps before the current one. It is
        /// null until a second distinct timestamp appears.
        /// </summary>
        private DateTime? _previousTimestamp;

        private DateTime? _currentTimestamp;

        private int _barCount;

        private readonly StreamIdentity _identity;



        /// <summary>
        /// Market bars on a non-tick timeframe must be strictly increasing in time, while tick
        /// timeframes and signal artifacts allow equal timestamps. For renko, each stored bar
        /// carries the timestamp of the previous distinct run. With t1, t1, t2, t2 the first two
        /// bars are stored unchanged, and both t2 bars get t1.
        /// </summary>
        internal void AddBar(BarDto bar)

        {

            if (_lastTimestamp.HasValue)

            {

                var comparison = bar.Timestamp.CompareTo(_lastTimestamp.Value);

                var strict = _kind == KindMarket && !WELVORO.Core.Models.Timeframe.Parse(Identity.Timeframe).IsTick;

                if (strict ? comparison <= 0 : comparison < 0)

                    throw new InvalidDataException("Artifact bars are not time ordered.");
            }

            var stored = bar;

            if (_projection == ProjectionRenko)

            {

                if (!_currentTimestamp.HasValue || _currentTimestamp.Value != bar.Timestamp)

                {

                    _previousTimestamp = _currentTimestamp;

                    _currentTimestamp = bar.Timestamp;
                }

                if (_previousTimestamp.HasValue)

                    stored = WithPreviousTimestamp(bar, _previousTimestamp.Value);
            }

            _lastTimestamp = bar.Timestamp;

            // The check runs before appending, so a full chunk is flushed only when another bar
            // arrives.
            if (_pending.Count == ChunkSize)

                Flush();

            _pending.Add(stored);

            _barCount++;
        }
    }



    private sealed record ArtifactRecord(string Hash, string Kind, string Projection, int StreamCount, int BarCount);



    /// <summary>
    /// The tick fields are nullable because empty streams store NULL for them, as AssertStreamShape
    /// requires.
    /// </summary>
    private sealed record StreamRecord(

        string InstrumentId,

        string Symbol,

        string Timeframe,

        int BarCount,

        int ChunkCount,

        long? StartUtcTicks,

        long? EndUtcTicks,

        long? SourceEndUtcTicks);



    /// <summary>
    /// PageOffset and PageCount give the slice of this chunk that LoadBarPage keeps for the
    /// requested window.
    /// </summary>
    private sealed record ChunkRecord(

        int Index,

        int StartOffset,

        long StartUtcTicks,

        long EndUtcTicks,

        int BarCount,

        string ChunkSha256,

        int PageOffset,

        int PageCount);
}
