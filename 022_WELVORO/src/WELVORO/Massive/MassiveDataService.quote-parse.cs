using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService
{
    /// <summary>
    /// Every argument is copied into the state before Start. Start runs the body synchronously up
    /// to its first incomplete await. The returned task completes or faults when that body ends.
    /// </summary>
    [AsyncStateMachine(typeof(DownloadArchiveState))]
    internal Task<MassiveQuoteArchive.ArchiveManifest> DownloadQuoteArchive(string symbol, DateTime fromDate, string prefix, DateTime endDate, DateTime anchorDate, bool isFinal, CancellationToken cancellationToken)
    {
        DownloadArchiveState state = default;
        state.Builder = AsyncTaskMethodBuilder<MassiveQuoteArchive.ArchiveManifest>.Create();
        state.Owner = this;
        state.Symbol13 = symbol;
        state.FromDate = fromDate;
        state.Prefix = prefix;
        state.EndDate = endDate;
        state.AnchorDate = anchorDate;
        state.IsFinal = isFinal;
        state.CancelToken = cancellationToken;
        // A state of -1 marks the machine as not yet started. The other wrappers here follow the
        // same pattern.
        state.State = -1;
        state.Builder.Start(ref state);
        return state.Builder.Task;
    }
    [AsyncStateMachine(typeof(ArchiveFetchStateMachine))]
    private Task<MassiveQuoteArchive.ArchiveManifest> ImportArchiveAsync(string root, string key, DateTime date, CancellationToken cancellationToken)
    {
        ArchiveFetchStateMachine state = default;
        state.Builder = AsyncTaskMethodBuilder<MassiveQuoteArchive.ArchiveManifest>.Create();
        state.Owner = this;
        state.Root = root;
        state.Key = key;
        state.Date = date;
        state.Token = cancellationToken;
        state.State = -1;
        state.Builder.Start(ref state);
        return state.Builder.Task;
    }
    [AsyncStateMachine(typeof(LoadSeriesStateMachine))]
    private Task<MassiveQuoteArchive.ArchiveManifest> VerifyArchiveAsync(string directory, string archiveFolder, MassiveQuoteArchive.ArchiveManifest manifest, CancellationToken cancellationToken)
    {
        LoadSeriesStateMachine state = default;
        state.Builder = AsyncTaskMethodBuilder<MassiveQuoteArchive.ArchiveManifest>.Create();
        state.Owner = this;
        state.Directory3 = directory;
        state.ArchiveFolder = archiveFolder;
        state.Manifest6 = manifest;
        state.CancelToken = cancellationToken;
        state.State = -1;
        state.Builder.Start(ref state);
        return state.Builder.Task;
    }
    [AsyncStateMachine(typeof(ArchiveWriteStateMachine))]
    private Task<MassiveQuoteArchive.ArchiveManifest> SaveQuoteArchiveAsync(string key, DateTime timestamp, string filePath, MassiveQuoteStorageMode storageMode, IReadOnlyList<(DateTime Start, DateTime End)> unavailable, Func<MassiveQuoteArchive.ArchiveManifest, bool> filter, CancellationToken cancellationToken)
    {
        ArchiveWriteStateMachine state = default;
        state.Builder = AsyncTaskMethodBuilder<MassiveQuoteArchive.ArchiveManifest>.Create();
        state.Service = this;
        state.Key = key;
        state.Timestamp = timestamp;
        state.FilePath = filePath;
        state.StorageMode = storageMode;
        state.Ranges = unavailable;
        state.Filter = filter;
        state.CancellationToken = cancellationToken;
        state.State = -1;
        state.Builder.Start(ref state);
        return state.Builder.Task;
    }
    [AsyncStateMachine(typeof(ArchiveBuildStateMachine2))]
    internal Task<ArchiveProof> StreamQuoteTicksAsync(string symbol, IReadOnlyList<(DateTime Start, DateTime End)> scopes, Func<MassiveQuoteTick, Task> onTick, CancellationToken cancellationToken)
    {
        ArchiveBuildStateMachine2 state = default;
        state.Builder = AsyncTaskMethodBuilder<ArchiveProof>.Create();
        state.Owner = this;
        state.Symbol4 = symbol;
        state.DateRanges = scopes;
        state.OnTick = onTick;
        state.Cancel = cancellationToken;
        // StepIndex plays the role State has in the other wrappers, and -1 marks the start.
        state.StepIndex = -1;
        state.Builder.Start(ref state);
        return state.Builder.Task;
    }
    [AsyncStateMachine(typeof(ArchiveProofWriter))]
    private static Task PersistQuoteCacheAsync(string directory, ArchiveProof proof, CancellationToken cancellationToken)
    {
        ArchiveProofWriter state = default;
        state.Builder = AsyncTaskMethodBuilder.Create();
        state.Directory4 = directory;
        state.Proof = proof;
        state.Token = cancellationToken;
        state.State = -1;
        state.Builder.Start(ref state);
        return state.Builder.Task;
    }
    [AsyncStateMachine(typeof(FindMissingRangesState))]
    private Task<IReadOnlyList<(DateTime Start, DateTime End)>> FindMissingRangesAsync(string key, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken)
    {
        FindMissingRangesState state = default;
        state.Builder = AsyncTaskMethodBuilder<IReadOnlyList<(DateTime Start, DateTime End)>>.Create();
        state.Service = this;
        state.Key = key;
        state.EndDay = fromUtc;
        state.FromUtc2 = toUtc;
        state.CancelToken = cancellationToken;
        state.State = -1;
        state.Builder.Start(ref state);
        return state.Builder.Task;
    }
    [AsyncStateMachine(typeof(BuildArchiveNameStateMachine))]
    internal Task<string> GetDownloadLinkAsync(string archiveName, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken)
    {
        BuildArchiveNameStateMachine state = default;
        state.Builder = AsyncTaskMethodBuilder<string>.Create();
        state.Owner = this;
        state.ArchiveName = archiveName;
        state.EndTime = fromUtc;
        state.StartTime = toUtc;
        state.CancelToken = cancellationToken;
        state.State = -1;
        state.Builder.Start(ref state);
        return state.Builder.Task;
    }
    [AsyncStateMachine(typeof(CohortFileLoader))]
    private Task<IReadOnlyList<MassiveArchiveSecurityWindow>> GetSecurityWindowsAsync(string archiveRoot, CancellationToken cancellationToken)
    {
        CohortFileLoader state = default;
        state.Builder = AsyncTaskMethodBuilder<IReadOnlyList<MassiveArchiveSecurityWindow>>.Create();
        state.Service = this;
        state.ArchiveRoot = archiveRoot;
        state.CancelToken = cancellationToken;
        state.State = -1;
        state.Builder.Start(ref state);
        return state.Builder.Task;
    }
    [AsyncStateMachine(typeof(AvailableWindowsState))]
    internal Task<IReadOnlyList<(DateTime Start, DateTime End)>> GetAvailableWindowsAsync(string symbol, CancellationToken cancellationToken)
    {
        AvailableWindowsState state = default;
        state.Builder = AsyncTaskMethodBuilder<IReadOnlyList<(DateTime Start, DateTime End)>>.Create();
        state.Service = this;
        state.Symbol11 = symbol;
        state.Token = cancellationToken;
        state.State = -1;
        state.Builder.Start(ref state);
        return state.Builder.Task;
    }
    /// <summary>
    /// Windows from both inputs are pooled, so which list a window came from never matters. Windows
    /// whose start is not before their end are dropped. The rest are sorted by start and folded
    /// into the last kept window while they overlap or touch. For example, (1,3), (2,5), (5,6) and
    /// (8,9) become (1,6) and (8,9).
    /// </summary>
    private static IReadOnlyList<(DateTime Start, DateTime End)> MergeTimeWindows(IEnumerable<(DateTime Start, DateTime End)> left, IEnumerable<(DateTime Start, DateTime End)> right)
    {
        var result = new List<(DateTime Start, DateTime End)>();
        foreach (var item in left.Concat(right).Where(s => s.Start < s.End).OrderBy(s => s.Start))
        {
            // A start equal to the previous end counts as overlapping, so back-to-back windows
            // join into one.
            if (result.Count > 0 && item.Start <= result[^1].End)
                result[^1] = (result[^1].Start, item.End > result[^1].End ? item.End : result[^1].End);
            else
                result.Add(item);
        }
        return result;
    }
    private static void VerifyArchiveBlocks(string directory, MassiveQuoteArchive.ArchiveManifest manifest)
    {
        // Each block must exist under the directory and be exactly its recorded byte length. A
        // manifest with no blocks passes. A missing file and a size mismatch raise the same error.
        foreach (MassiveQuoteArchive.ArchiveBlock block in manifest.Blocks)
        {
            if (!File.Exists(Path.Combine(directory, block.Path))) throw new InvalidDataException(Resources.Messages.dL());
            if (new FileInfo(Path.Combine(directory, block.Path)).Length != block.Bytes) throw new InvalidDataException(Resources.Messages.dL());
        }
    }
    /// <summary>
    /// Both bounds are sent as Unix nanoseconds formatted with the invariant culture, so the query
    /// text does not change with the thread's culture.
    /// </summary>
    private static Dictionary<string, string> BuildQueryParameters(DateTime fromUtc, DateTime toUtc) => new()
    {
        [Resources.Messages.dl()] = MassiveQuoteArchive.ToUnixNanoseconds(fromUtc).ToString(CultureInfo.InvariantCulture),
        [Resources.Messages.dM()] = MassiveQuoteArchive.ToUnixNanoseconds(toUtc).ToString(CultureInfo.InvariantCulture),
        [Resources.Messages.dm()] = Resources.Messages.dN(),
        [Resources.Messages.dn()] = Resources.Messages.dO(),
        [Resources.Messages.@do()] = 50000.ToString(CultureInfo.InvariantCulture)
    };
    /// <summary>
    /// The SIP timestamp must lie in the half-open range [minSipTimestamp, maxSipTimestamp). With a
    /// watermark it must also not fall below it, so a value equal to the watermark is still
    /// accepted.
    /// </summary>
    internal static MassiveQuoteTick ParseQuoteTick(JsonElement quote, string ticker, long minSipTimestamp, long maxSipTimestamp, long? watermark)
    {
        long sip = ReadPositiveLong(quote, Resources.Messages.bx(), ticker);
        if (sip < minSipTimestamp || sip >= maxSipTimestamp) throw new InvalidDataException(Resources.Messages.cM() + ticker + Resources.Messages.Ca());
        if (watermark.HasValue && sip < watermark.Value) throw new InvalidDataException(Resources.Messages.dP());
        (decimal bidPrice, long bidSize) = ReadPriceAndSize(quote, Resources.Messages.dp(), Resources.Messages.dQ(), ticker);
        (decimal askPrice, long askSize) = ReadPriceAndSize(quote, Resources.Messages.dq(), Resources.Messages.dR(), ticker);
        // Properties whose names are not in this list are kept as raw JSON. When there are none,
        // the extra field is null rather than an empty object.
        Dictionary<string, JsonElement> extra = quote.EnumerateObject()
            .Where(p => !new[] { Resources.Messages.ds(), Resources.Messages.dS(), Resources.Messages.dr(), Resources.Messages.CE(), Resources.Messages.bY(), Resources.Messages.dT(), Resources.Messages.Cc(), Resources.Messages.dR(), Resources.Messages.dQ() }.Contains(p.Name))
            .ToDictionary(p => p.Name, p => p.Value);
        // The SIP value is read as nanoseconds and divided by 100 to get DateTime ticks. For
        // example, 1_500_000_000 becomes 15_000_000 ticks, which is 1.5 seconds after the Unix
        // epoch. Any remainder below 100 ns is truncated.
        return new(
            ticker, DateTime.UnixEpoch.AddTicks(sip / 100L), bidPrice, askPrice, bidSize, askSize, sip,
            GetOptionalInt64(quote, Resources.Messages.bY()), GetOptionalInt64(quote, Resources.Messages.CE()),
            GetOptionalInt32(quote, Resources.Messages.dr()), GetOptionalInt32(quote, Resources.Messages.dS()), GetOptionalInt32(quote, Resources.Messages.ds()),
            GetInt32Array(quote, Resources.Messages.Cc()), GetInt32Array(quote, Resources.Messages.dT()),
            extra.Count == 0 ? null : JsonSerializer.Serialize(extra));
    }
    private static (decimal Price, long Size) ReadPriceAndSize(JsonElement quote, string priceName, string sizeName, string ticker)
    {
        decimal price = ReadDecimal(quote, priceName);
        // A positive price without its size property is rejected. A price that is zero or absent
        // may come without a size, and the size then reads as 0.
        if (price > 0m && !quote.TryGetProperty(sizeName, out _))
        {
            throw new InvalidDataException(string.Concat(Resources.Messages.cM(), ticker, Resources.Messages.dt(), sizeName, Resources.Messages.dU(), priceName, Resources.Messages.du()));
        }
        long size = ReadInt64(quote, sizeName, ticker);
        return (price, size);
    }
    private static decimal ReadDecimal(JsonElement quote, string name)
    {
        // An absent property reads as 0. A present one must be a non-negative number that fits in
        // a decimal, or the quote is rejected.
        if (!quote.TryGetProperty(name, out JsonElement property))
            return 0m;
        if (property.ValueKind != JsonValueKind.Number || !property.TryGetDecimal(out decimal value) || value < 0m)
            throw new InvalidDataException(string.Concat(Resources.Messages.dV(), name, Resources.Messages.dv()));
        return value;
    }
    private static long ReadInt64(JsonElement quote, string name, string ticker)
    {
        if (!quote.TryGetProperty(name, out JsonElement property))
            return 0;
        long value = 0;
        // TryGetInt64 fails on integral numbers written with an exponent, such as 1e3. The Float
        // parse of the raw text still reads those as 1000. Numbers in string form accept only
        // plain integer syntax.
        bool ok = property.ValueKind switch
        {
            JsonValueKind.Number => property.TryGetInt64(out value) || long.TryParse(property.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture, out value),
            JsonValueKind.String => long.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value),
            _ => false
        };
        // Negative values are rejected, as are values of any other JSON kind. An absent property
        // reads as 0 instead.
        if (!ok || value < 0)
            throw new InvalidDataException(string.Concat(Resources.Messages.cM(), ticker, Resources.Messages.cP(), name, Resources.Messages.ah()));
        return value;
    }
}
