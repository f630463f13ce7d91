/*
 * Downloads objects from an S3-style bucket over HTTP. Every request is built by BuildUri, signed
 * with an HMAC-SHA256 header scheme in SendAsync, and sent through one shared HttpClient whose
 * base address is the resolved endpoint. Listing walks paged ListObjectsV2 XML responses,
 * following continuation tokens until a page is not truncated, with an optional strict mode that
 * rejects malformed pages. A download either streams the whole object with one GET or, when a HEAD
 * size exceeds the chunk size and more than one parallel download is allowed, preallocates the
 * destination file and fills it with concurrent range GETs. Body copies go through
 * CopyResponseStreamAsync, which enforces a per-read stall timeout and an exact byte count.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using WELVORO.Core.Configuration;
using Archive;

namespace WELVORO.Massive;

/// <summary>Minimal S3-compatible client for the MASSIVE flat-file bucket. Uses SigV4, ListObjectsV2, and parallel HTTP range GETs.</summary>
public sealed class MassiveFlatFileClient : IDisposable
{
    /// <summary>
    /// Built-in defaults. When the configuration still holds either value, a non-blank endpoint or
    /// bucket from the credential bundle replaces it.
    /// </summary>
    private const string DefaultEndpoint = "https://files.massive.com";
    private const string DefaultBucket = "flatfiles";
    /// <summary>
    /// Number of parallel range requests on the filtered-archive fast path, used regardless of the
    /// configured parallelism.
    /// </summary>
    private const int FilteredArchiveChunkConcurrency = 32;
    /// <summary>
    /// Range size on that fast path is 16 MiB, so a 100 MiB object becomes seven ranges and the
    /// last one is 4 MiB.
    /// </summary>
    private const long FilteredArchiveSegmentSizeBytes = 16L * 1024 * 1024;
    private readonly HttpClient httpClient;
    private readonly AccessCredentials credentials;
    private readonly Uri endpoint;
    private readonly string bucketName;
    private readonly string region;
    private readonly int parallelism;
    private readonly long chunkSizeBytes;
    private readonly bool filteredArchiveFastTransfer;
    /// <summary>
    /// Seconds a single network read may wait for data before the copy is abandoned as stalled.
    /// </summary>
    private readonly int downloadStallTimeoutSeconds;
    /// <summary>
    /// Set once by Dispose and checked at the start of listing and of every download.
    /// </summary>
    private bool isDisposed;

    /// <summary>Initializes a flat-file client from validated application configuration.</summary>
    public MassiveFlatFileClient(MassiveApiConfiguration configuration, HttpMessageHandler? handler = null)
        : this(configuration, handler, CredentialsLoader.LoadFromFile, Environment.GetEnvironmentVariable)
    {
    }

    /// <summary>Initializes a flat-file client using explicit source seams.</summary>
    internal MassiveFlatFileClient(
        MassiveApiConfiguration configuration,
        HttpMessageHandler? handler,
        Func<string, StorageCredentials> credentialBundleReader,
        Func<string, string?> environmentVariableReader)
    {
        // The configured URL, bucket and region must be non-blank and the three numeric limits
        // positive before any credential file is read. Failures throw ArgumentException or
        // ArgumentOutOfRangeException naming the configuration argument.
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(credentialBundleReader);
        ArgumentNullException.ThrowIfNull(environmentVariableReader);
        if (string.IsNullOrWhiteSpace(configuration.FlatFilesBaseUrl))
        {
            throw new ArgumentException("Flat-file base URL is required.", nameof(configuration));
        }

        if (string.IsNullOrWhiteSpace(configuration.FlatFilesBucketName))
        {
            throw new ArgumentException("Flat-file bucket name is required.", nameof(configuration));
        }

        if (string.IsNullOrWhiteSpace(configuration.FlatFilesRegion))
        {
            throw new ArgumentException("Flat-file region is required.", nameof(configuration));
        }

        if (configuration.FlatFilesMaxParallelDownloads <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(configuration), "Flat-file parallelism must be positive.");
        }

        if (configuration.FlatFilesDownloadChunkSizeBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(configuration), "Flat-file chunk size must be positive.");
        }

        if (configuration.FlatFilesDownloadStallTimeoutSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(configuration), "Flat-file stall timeout must be positive.");
        }

        parallelism = configuration.FlatFilesMaxParallelDownloads;
        chunkSizeBytes = configuration.FlatFilesDownloadChunkSizeBytes;
        filteredArchiveFastTransfer = configuration.FilteredArchiveFastTransfer;
        downloadStallTimeoutSeconds = configuration.FlatFilesDownloadStallTimeoutSeconds;
        // The legacy bundle is read only when its path is configured, and it is used only when it
        // carries both an access key id and a secret. Otherwise the bundle at ApiKeyFilePath is
        // read and used, even when the legacy one existed but was incomplete.
        var legacyBundle = string.IsNullOrWhiteSpace(configuration.LegacyFlatFilesBundlePath)
            ? null
            : credentialBundleReader(configuration.LegacyFlatFilesBundlePath);
        var settingSpecificBundle = legacyBundle is { FlatFilesAccessKeyId: not null, FlatFilesSecretAccessKey: not null }
            ? legacyBundle
            : credentialBundleReader(configuration.ApiKeyFilePath);
        // The chosen bundle and the environment reader are passed on to credential resolution. The
        // resulting key id and secret feed every signature.
        credentials = CredentialLoader.Load(configuration, settingSpecificBundle, environmentVariableReader);
        // The configured URL was already required to be non-blank, so it is what FirstNonEmpty
        // returns here. The bundle's endpoint only takes over through the check below.
        var baseUrl = FirstNonEmpty(configuration.FlatFilesBaseUrl, settingSpecificBundle?.FlatFilesEndpointUrl)
            ?? throw new ArgumentException("Flat-file base URL is required.", nameof(configuration));
        // A bundle endpoint replaces the configured URL only when the configured one equals the
        // built-in default, compared case-insensitively, so an explicitly configured URL always
        // wins.
        if (string.Equals(
            configuration.FlatFilesBaseUrl,
            DefaultEndpoint,
            StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(settingSpecificBundle?.FlatFilesEndpointUrl))
        {
            baseUrl = settingSpecificBundle.FlatFilesEndpointUrl;
        }

        // The bucket follows the same precedence: a bundle bucket name overrides only the built-in
        // default name.
        var resolvedBucketName = FirstNonEmpty(configuration.FlatFilesBucketName, settingSpecificBundle?.FlatFilesBucketName)
            ?? throw new ArgumentException("Flat-file bucket name is required.", nameof(configuration));
        if (string.Equals(
            configuration.FlatFilesBucketName,
            DefaultBucket,
            StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(settingSpecificBundle?.FlatFilesBucketName))
        {
            resolvedBucketName = settingSpecificBundle.FlatFilesBucketName;
        }

        // Trailing slashes are trimmed and exactly one is appended, so a base written with or
        // without trailing slashes yields the same endpoint.
        endpoint = Archive.UriParser.ParseWebUri(baseUrl.TrimEnd('/') + '/', "Flat-file endpoint");
        bucketName = resolvedBucketName.Trim();
        this.region = configuration.FlatFilesRegion.Trim();
        // The endpoint is set as the client's base address, but every request still passes an
        // absolute URI built by BuildUri.
        httpClient = HttpClientFactory.CreateHttpClient(handler);
        httpClient.BaseAddress = endpoint;
    }

    /// <summary>Lists all object keys under a prefix.</summary>
    public async Task<IReadOnlyList<string>> ListKeysAsync(string prefix, CancellationToken cancellationToken = default)
    {
        // Sizes are not required here, so entries without a parseable Size element are still
        // returned. Outside strict mode, blank keys are skipped.
        var objects = await ListObjectEntriesAsync(prefix, false, cancellationToken, false).ConfigureAwait(false);
        return objects.Select(static item => item.Key).ToArray();
    }

    /// <summary>Lists all objects and their sizes under a prefix.</summary>
    public async Task<IReadOnlyList<MassiveFlatFileObject>> ListObjectsAsync(string prefix, CancellationToken cancellationToken = default)
    {
        var objects = await ListObjectEntriesAsync(prefix, true, cancellationToken, false).ConfigureAwait(false);
        // Because requireSizes is true, every returned entry has a size and the null-forgiving
        // Value cannot fail. A missing or non-numeric size throws InvalidDataException during
        // listing instead.
        return objects.Select(static item => new MassiveFlatFileObject(item.Key, item.SizeBytes!.Value)).ToArray();
    }

    /// <summary>Decides from a failed request's status whether the object is missing, listing the key when access was forbidden.</summary>
    internal async Task<bool> ShouldRetryAsync(string key, HttpStatusCode? statusCode, CancellationToken cancellationToken)
    {
        // A 404 counts as missing at once, without another request.
        if (statusCode == HttpStatusCode.NotFound)
        {
            return true;
        }

        // Any status other than 403, including null, reports not missing.
        if (statusCode != HttpStatusCode.Forbidden)
        {
            return false;
        }

        try
        {
            // On 403 the key itself is used as a strict-mode listing prefix, and the object counts
            // as missing only when no listed key equals it exactly. For example, asking about
            // a/b.csv when the listing holds only a/b.csv.gz returns true.
            var objects = await ListObjectEntriesAsync(key, false, cancellationToken, true).ConfigureAwait(false);
            return objects.All(item => !string.Equals(item.Key, key, StringComparison.Ordinal));
        }
        catch (Exception exception) when (exception is MassiveFlatFileException or HttpRequestException or IOException or InvalidDataException or XmlException or OperationCanceledException)
        {
            // A failed or malformed listing reports not missing. Caller cancellation is rethrown
            // rather than swallowed.
            cancellationToken.ThrowIfCancellationRequested();
            return false;
        }
    }

    /// <summary>
    /// Pages through ListObjectsV2 results for a prefix and collects keys, with optional sizes, in
    /// listing order. With strictValidation, a non-200 page, a malformed payload, a key outside the
    /// prefix or a duplicated Key element throws InvalidDataException instead of being tolerated.
    /// </summary>
    private async Task<List<(string Key, long? SizeBytes)>> ListObjectEntriesAsync(
        string prefix,
        bool requireSizes,
        CancellationToken cancellationToken,
        bool strictValidation = false)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        var keys = new List<(string Key, long? SizeBytes)>();
        string? continuationToken = null;
        // Holds the tokens already seen. Without it, a repeated token would make the loop fetch
        // the same pages forever.
        var seenContinuationTokens = new HashSet<string>(StringComparer.Ordinal);
        do
        {
            // On the first page continuationToken is null, and BuildCanonicalQuery drops null
            // values, so the request carries only list-type=2 and prefix.
            var query = new Dictionary<string, string>
            {
                ["list-type"] = "2",
                ["prefix"] = prefix,
                ["continuation-token"] = continuationToken,
            };
            // SendAsync already throws for non-success statuses, so only other 2xx codes can reach
            // the strict HTTP 200 check below.
            using var response = await SendAsync(HttpMethod.Get, bucketName, null, query, null, cancellationToken).ConfigureAwait(false);
            if (strictValidation && response.StatusCode != HttpStatusCode.OK)
            {
                throw new InvalidDataException("Flat-file listing did not return HTTP 200.");
            }

            // The whole page body is read into memory and parsed. Invalid XML surfaces as
            // XmlException.
            var document = XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var root = document.Root ?? throw new MassiveFlatFileException("Flat-file listing did not include an XML root element.");
            // Elements are looked up in the root's own namespace, so both namespaced and
            // unqualified responses parse.
            var ns = root.Name.Namespace;
            var contents = root.Elements(ns + "Contents");
            var truncatedText = root.Element(ns + "IsTruncated")?.Value;
            var nextToken = root.Element(ns + "NextContinuationToken")?.Value;
            // A missing or unparseable IsTruncated leaves isTruncated false, which ends paging
            // after this page. Strict mode rejects that case instead.
            var hasTruncationFlag = bool.TryParse(truncatedText, out var isTruncated);
            if (strictValidation)
            {
                ValidateListObjectsPayload(root, prefix, continuationToken, contents, hasTruncationFlag, isTruncated);
            }

            foreach (var content in contents)
            {
                var key = content.Element(ns + "Key")?.Value;
                if (strictValidation)
                {
                    // Strict mode rejects a blank key, a key not starting with the requested
                    // prefix under ordinal comparison, and a Contents entry with more than one Key
                    // element.
                    if (string.IsNullOrWhiteSpace(key)
                        || !key.StartsWith(prefix, StringComparison.Ordinal)
                        || content.Elements(ns + "Key").Skip(1).Any())
                    {
                        throw new InvalidDataException("Flat-file listing contained an unsafe object key.");
                    }
                }
                else if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                if (!requireSizes)
                {
                    keys.Add((key, null));
                    continue;
                }

                // NumberStyles.None accepts plain digits only, so a sign, whitespace, separators
                // or a missing Size all throw. A value above long.MaxValue also fails to parse.
                if (!long.TryParse(content.Element(ns + "Size")?.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var sizeBytes)
                    || sizeBytes < 0)
                {
                    throw new InvalidDataException("Flat-file listing did not include one safe canonical object size.");
                }

                keys.Add((key, sizeBytes));
            }

            // A truncated page must supply a non-blank token not seen before. An untruncated page
            // ends the loop even if it carries a token.
            continuationToken = nextToken;
            if (isTruncated)
            {
                if (string.IsNullOrWhiteSpace(continuationToken) || !seenContinuationTokens.Add(continuationToken))
                {
                    throw new InvalidDataException("Flat-file listing page had an invalid explicit continuation-token state.");
                }
            }
            else
            {
                continuationToken = null;
            }
        }
        while (!string.IsNullOrWhiteSpace(continuationToken));

        return keys;
    }

    /// <summary>
    /// Checks one page against the shape of a plain prefix listing. The root must be
    /// ListBucketResult in no namespace or the standard S3 namespace, with every child in that same
    /// namespace. It needs one parseable IsTruncated and at most one NextContinuationToken, with
    /// none when not truncated. Prefix and ContinuationToken must echo the request, and on the
    /// first page an empty ContinuationToken is allowed. Name must match the bucket. Delimiter,
    /// StartAfter and CommonPrefixes must be absent, and KeyCount, if present, must equal the
    /// Contents count.
    /// </summary>
    private void ValidateListObjectsPayload(
        XElement root,
        string prefix,
        string? continuationToken,
        IEnumerable<XElement> contents,
        bool hasTruncationFlag,
        bool isTruncated)
    {
        var ns = root.Name.Namespace;
        var nameElement = root.Element(ns + "Name");
        var prefixElement = root.Element(ns + "Prefix");
        var continuationElement = root.Element(ns + "ContinuationToken");
        var keyCountElement = root.Element(ns + "KeyCount");
        if (root.Name.LocalName != "ListBucketResult"
            || !hasTruncationFlag
            || ns.NamespaceName is not ("" or "http://s3.amazonaws.com/doc/2006-03-01/")
            || root.Elements().Any(item => item.Name.Namespace != ns)
            || root.Elements(ns + "IsTruncated").Skip(1).Any()
            || root.Elements(ns + "NextContinuationToken").Skip(1).Any()
            || (!isTruncated && root.Element(ns + "NextContinuationToken") is not null)
            || (prefixElement is not null && prefixElement.Value != prefix)
            || nameElement is null
            || !IsExpectedBucketName(nameElement.Value)
            || (continuationElement is not null && continuationElement.Value != (continuationToken ?? string.Empty))
            || !string.IsNullOrEmpty(root.Element(ns + "Delimiter")?.Value)
            || !string.IsNullOrEmpty(root.Element(ns + "StartAfter")?.Value)
            || root.Elements(ns + "CommonPrefixes").Any()
            || (keyCountElement is not null
                && (!int.TryParse(keyCountElement.Value, out var keyCount) || keyCount != contents.Count())))
        {
            throw new InvalidDataException("Flat-file listing was malformed or contained a mixed XML namespace.");
        }
    }

    /// <summary>
    /// A listed bucket name is accepted only when it matches the configured one exactly, using
    /// case-sensitive ordinal comparison.
    /// </summary>
    private bool IsExpectedBucketName(string name)
    {
        if (string.Equals(name, bucketName, StringComparison.Ordinal))
        {
            return true;
        }

        return string.Equals(bucketName, DefaultBucket, StringComparison.Ordinal)
            && string.Equals(name, DefaultBucket, StringComparison.Ordinal);
    }

    /// <summary>Downloads one object to a destination path, checking available storage when a minimum is requested.</summary>
    public Task DownloadObjectAsync(string key, string destinationPath, CancellationToken cancellationToken = default, long minimumFreeSpaceBytes = 0)
        => DownloadObjectAsync(key, destinationPath, parallelism, chunkSizeBytes, cancellationToken, minimumFreeSpaceBytes);

    /// <summary>
    /// This is true exactly when DownloadFilteredArchiveAsync would run with more than one parallel
    /// download: 32 on the fast path, otherwise the configured count. Only under that setting can a
    /// HEAD request and ranged writes into a preallocated file happen.
    /// </summary>
    internal bool UsesFilteredArchiveWorkingFile => filteredArchiveFastTransfer || parallelism > 1;

    /// <summary>
    /// With fast transfer on, the archive is fetched with the fixed 32-way, 16 MiB plan. Otherwise
    /// it uses the configured parallelism and chunk size, like the public overload.
    /// </summary>
    internal Task DownloadFilteredArchiveAsync(string key, string destinationPath, CancellationToken cancellationToken, long minimumFreeSpaceBytes)
        => filteredArchiveFastTransfer
            ? DownloadObjectAsync(key, destinationPath, FilteredArchiveChunkConcurrency, FilteredArchiveSegmentSizeBytes, cancellationToken, minimumFreeSpaceBytes)
            : DownloadObjectAsync(key, destinationPath, cancellationToken, minimumFreeSpaceBytes);

    /// <summary>
    /// Chooses between one streaming GET and concurrent ranged GETs. The size is requested with a
    /// HEAD only when more than one parallel download is allowed. Without a size, or when the size
    /// is zero or fits in one chunk, the object is fetched whole.
    /// </summary>
    private async Task DownloadObjectAsync(string key, string destinationPath, int maxParallelDownloads, long chunkSizeBytes, CancellationToken cancellationToken, long minimumFreeSpaceBytes)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // destinationPath must include a directory part, because CreateDirectory throws for the
        // empty or null value GetDirectoryName returns otherwise.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        long? size = null;
        if (maxParallelDownloads > 1)
        {
            size = await GetObjectSizeAsync(key, cancellationToken).ConfigureAwait(false);
        }

        // The check needs the minimum plus the object size, or one chunk when the size is unknown.
        // For example, a 1 GiB minimum with 16 MiB chunks and no HEAD requires 1 GiB + 16 MiB
        // available. The sum is checked, so overflow throws instead of wrapping.
        if (minimumFreeSpaceBytes > 0
            && StorageVolume.ForPath(destinationPath).AvailableBytes < checked(minimumFreeSpaceBytes + size.GetValueOrDefault(chunkSizeBytes)))
        {
            throw new IOException("Destination disk does not have enough free space for this flat-file download.");
        }

        // A HEAD without Content-Length yields null, so such objects also take the single-GET
        // path.
        if (size is null || size.Value <= 0 || size.Value <= chunkSizeBytes)
        {
            await DownloadFileAsync(key, destinationPath, cancellationToken).ConfigureAwait(false);
            return;
        }

        await DownloadChunksAsync(key, destinationPath, size.Value, maxParallelDownloads, chunkSizeBytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Streams the full body into a file that FileMode.Create creates or truncates. The response's
    /// Content-Length, when present, becomes the exact byte count the copy must reach.
    /// </summary>
    private async Task DownloadFileAsync(string key, string destinationPath, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, bucketName, key, null, null, cancellationToken).ConfigureAwait(false);
        var contentLength = response.Content.Headers.ContentLength;
        await using var file = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        await CopyResponseStreamAsync(response, file, cancellationToken, contentLength).ConfigureAwait(false);
    }

    private async Task DownloadChunksAsync(string key, string destinationPath, long size, int maxParallelDownloads, long chunkSizeBytes, CancellationToken cancellationToken)
    {
        // One downloader instance is shared by all workers. Its fields are set here and only read
        // afterward.
        var downloader = new ChunkDownloader
        {
            Owner = this,
            Key = key,
            DestinationPath = destinationPath,
            ObjectSize = size,
        };
        // The file is created at its final length before any range is written, so each range
        // writer can open it with FileMode.Open and seek to its own offset. This handle is closed
        // again before the ranges start.
        await using (var file = new FileStream(downloader.DestinationPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            file.SetLength(downloader.ObjectSize);
        }

        // Ranges are inclusive. For a 40 MiB object with 16 MiB chunks this yields 0-16777215,
        // 16777216-33554431 and 33554432-41943039, with the last one clipped to size - 1.
        var chunks = new List<(long Start, long End)>();
        for (long rangeStart = 0; rangeStart < size; rangeStart += chunkSizeBytes)
        {
            chunks.Add((rangeStart, Math.Min(rangeStart + chunkSizeBytes - 1, size - 1)));
        }

        // The first range is fetched alone and must come back as 206 Partial Content before any
        // other range is requested. Any other success status throws with that status attached.
        var firstStatus = await DownloadRangeToFileAsync(key, destinationPath, chunks[0].Start, chunks[0].End, size, cancellationToken).ConfigureAwait(false);
        if (firstStatus != HttpStatusCode.PartialContent)
        {
            throw new MassiveFlatFileException($"Flat-file object {key} returned HTTP {(int)firstStatus} for its first range.", firstStatus);
        }

        // The remaining ranges run with at most maxParallelDownloads in flight. The first failure
        // cancels the rest and surfaces from this await, and the partly written file stays on
        // disk.
        await Parallel.ForEachAsync(
            chunks.Skip(1),
            new ParallelOptions { MaxDegreeOfParallelism = maxParallelDownloads, CancellationToken = cancellationToken },
            downloader.DownloadChunkAsync).ConfigureAwait(false);

        // The length on disk must equal the size from the HEAD request, or an IOException is
        // thrown.
        var finalSize = new FileInfo(destinationPath).Length;
        if (finalSize != size)
        {
            throw new IOException($"Flat-file object {key} is {finalSize} bytes but the provider object size is {size} bytes.");
        }
    }

    /// <summary>
    /// Writes one inclusive range at its own offset through a separate file handle, and
    /// FileShare.Write lets concurrent workers keep the file open together. The copy must produce
    /// exactly rangeEnd - rangeStart + 1 bytes. The status is returned only after the body has been
    /// copied.
    /// </summary>
    private async Task<HttpStatusCode> DownloadRangeToFileAsync(string key, string destinationPath, long rangeStart, long rangeEnd, long objectSize, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, bucketName, key, null, new RangeHeaderValue(rangeStart, rangeEnd), cancellationToken).ConfigureAwait(false);
        await using var file = new FileStream(destinationPath, FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        file.Position = rangeStart;
        await CopyResponseStreamAsync(response, file, cancellationToken, rangeEnd - rangeStart + 1).ConfigureAwait(false);
        return response.StatusCode;
    }

    /// <summary>
    /// Holds the per-download arguments as fields so that DownloadChunkAsync matches the (item,
    /// token) delegate shape Parallel.ForEachAsync expects.
    /// </summary>
    private sealed class ChunkDownloader
    {
        public MassiveFlatFileClient Owner = null!;
        public string Key = null!;
        public string DestinationPath = null!;
        public long ObjectSize;

        public async ValueTask DownloadChunkAsync((long Start, long End) chunk, CancellationToken cancellationToken)
        {
            await Owner.DownloadRangeToFileAsync(Key, DestinationPath, chunk.Start, chunk.End, ObjectSize, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Returns the object size in bytes using an HTTP HEAD request.</summary>
    private async Task<long?> GetObjectSizeAsync(string key, CancellationToken cancellationToken)
    {
        // Returns null when the HEAD response has no Content-Length, which sends the caller down
        // the single-GET path.
        using var response = await SendAsync(HttpMethod.Head, bucketName, key, null, null, cancellationToken).ConfigureAwait(false);
        return response.Content.Headers.ContentLength;
    }

    /// <summary>
    /// Copies a response body in 256 KiB reads. Each read gets its own timeout linked to the
    /// caller's token, so a silent connection fails after the stall timeout while a steady but slow
    /// one does not. With expectedBytes, receiving more throws InvalidDataException as soon as the
    /// excess arrives, and receiving fewer throws IOException after the stream ends.
    /// </summary>
    private async Task CopyResponseStreamAsync(HttpResponseMessage response, Stream destination, CancellationToken cancellationToken, long? expectedBytes = null)
    {
        Stream? networkStream = null;

        var stallTimeout = TimeSpan.FromSeconds(downloadStallTimeoutSeconds);
        byte[] buffer = new byte[262144];
        long bytesCopiedForAttempt = 0;
        try
        {
            networkStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            while (true)
            {
                int bytesRead;
                // A new linked source is created for every read, which restarts the stall timer
                // after each successful read.
                using (var stallCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    stallCancellation.CancelAfter(stallTimeout);
                    try
                    {
                        bytesRead = await networkStream.ReadAsync(buffer, stallCancellation.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        // A cancellation that did not come from the caller's token can only be the
                        // stall timer, so it is reported as an IOException. Caller cancellation
                        // propagates unchanged.
                        throw new IOException(
                            $"Flat-file download made no progress for {downloadStallTimeoutSeconds} seconds and will be retried.");
                    }
                }

                if (bytesRead == 0)
                {
                    break;
                }

                // Bytes are counted before writing, so the read that pushes an over-long body past
                // the expected size is never written to the destination.
                bytesCopiedForAttempt = checked(bytesCopiedForAttempt + bytesRead);
                if (expectedBytes.HasValue && bytesCopiedForAttempt > expectedBytes.Value)
                {
                    throw new InvalidDataException("Flat-file download returned more bytes than expected.");
                }

                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // The body stream is disposed even when the copy fails. The response itself stays
            // owned by the caller.
            if (networkStream is not null) await networkStream.DisposeAsync();
        }

        if (expectedBytes.HasValue && bytesCopiedForAttempt != expectedBytes.Value)
        {
            throw new IOException("Flat-file download ended before the expected byte count.");
        }
    }

    private static bool IsTransientFailure(Exception exception)
    {
        if (exception is IOException || exception is HttpRequestException || exception is TaskCanceledException)
        {
            return true;
        }

        if (exception is MassiveFlatFileException { StatusCode: { } statusCode })
        {
            return (int)statusCode >= 500
                || statusCode == HttpStatusCode.RequestTimeout
                || statusCode == HttpStatusCode.TooManyRequests;
        }

        return false;
    }

    /// <summary>
    /// Builds, signs and sends one request, then returns the response once its headers are read,
    /// with the body still streaming. The caller owns the response and must dispose it. The payload
    /// is declared unsigned, and the signature covers only the host, x-amz-content-sha256 and
    /// x-amz-date headers, so the Range header is sent outside the signature.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string bucket,
        string? objectKey,
        IReadOnlyDictionary<string, string>? query,
        RangeHeaderValue? range,
        CancellationToken cancellationToken)
    {
        var uri = BuildUri(bucket, objectKey, query);
        // One instant feeds both the x-amz-date header and the date stamp in the credential scope,
        // so the two always agree.
        var now = DateTimeOffset.UtcNow;
        var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var dateStamp = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        using var request = new HttpRequestMessage(method, uri);
        if (range is not null)
        {
            request.Headers.Range = range;
        }

        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", "UNSIGNED-PAYLOAD");
        request.Headers.TryAddWithoutValidation("x-amz-date", amzDate);
        var credentialScope = dateStamp + '/' + region + "/s3/aws4_request";
        var canonicalRequest = BuildCanonicalRequest(method.Method, uri, "UNSIGNED-PAYLOAD", amzDate);
        var stringToSign = BuildStringToSign(amzDate, credentialScope, canonicalRequest);
        var signature = Sign(dateStamp, stringToSign);
        request.Headers.TryAddWithoutValidation("Authorization", $"AWS4-HMAC-SHA256 Credential={credentials.AccessKeyId}/{credentialScope}, SignedHeaders=host;x-amz-content-sha256;x-amz-date, Signature={signature}");
        var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // A failed response is disposed before throwing. A caller cancellation that raced with it
        // is rethrown as cancellation; otherwise the status travels in MassiveFlatFileException.
        if (!response.IsSuccessStatusCode)
        {
            var statusCode = response.StatusCode;
            response.Dispose();
            cancellationToken.ThrowIfCancellationRequested();
            throw new MassiveFlatFileException($"Flat-file download failed with HTTP {(int)statusCode}.", statusCode);
        }

        return response;
    }

    /// <summary>
    /// Builds /bucket/segment/... from the key, escaping the bucket and each segment separately so
    /// that slashes stay path separators. Empty segments are dropped, so the key a//b/ becomes
    /// /bucket/a/b.
    /// </summary>
    private Uri BuildUri(string bucket, string? objectKey, IReadOnlyDictionary<string, string>? query)
    {
        var path = new StringBuilder();
        path.Append('/');
        path.Append(Uri.EscapeDataString(bucket));
        if (!string.IsNullOrWhiteSpace(objectKey))
        {
            foreach (var segment in objectKey.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                path.Append('/');
                path.Append(Uri.EscapeDataString(segment));
            }
        }

        // The path starts with a slash, so it resolves from the endpoint's root.
        var builder = new UriBuilder(new Uri(endpoint, path.ToString()));
        if (query is not null)
        {
            builder.Query = BuildCanonicalQuery(query);
        }

        return builder.Uri;
    }

    private static string BuildCanonicalRequest(string method, Uri uri, string payloadHash, string amzDate)
    {
        var canonicalUri = string.IsNullOrWhiteSpace(uri.AbsolutePath) ? "/" : uri.AbsolutePath;
        // The query is re-read from the final URI rather than taken from the dictionary, so the
        // signed form matches what UriBuilder actually emitted.
        var canonicalQuery = ParseQuery(uri.Query);
        var canonicalHeaders = $"host:{uri.Authority}\nx-amz-content-sha256:{payloadHash}\nx-amz-date:{amzDate}\n";
        // The parts are joined by newlines: method, path, sorted query, the three signed headers
        // each ending in a newline, the signed header names, and the payload marker.
        return string.Join('\n', method, canonicalUri, canonicalQuery, canonicalHeaders, "host;x-amz-content-sha256;x-amz-date", payloadHash);
    }

    private static string BuildStringToSign(string amzDate, string credentialScope, string canonicalRequest)
    {
        // The canonical request is hashed with SHA-256 and hex-encoded in lower case before it
        // goes into the string to sign.
        var hashedCanonicalRequest = ToLowerHex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)));
        return string.Join('\n', "AWS4-HMAC-SHA256", amzDate, credentialScope, hashedCanonicalRequest);
    }

    private string Sign(string dateStamp, string stringToSign)
    {
        return HmacHex(DeriveSigningKey(credentials.SecretAccessKey, dateStamp), stringToSign);
    }

    /// <summary>
    /// The signing key comes from a chain of four HMAC-SHA256 steps. The secret prefixed with AWS4
    /// keys the date stamp, that result keys the region, and two fixed strings follow. The last
    /// output signs the string to sign, so the key changes with the date stamp.
    /// </summary>
    private byte[] DeriveSigningKey(string secretAccessKey, string dateStamp)
    {
        var kDate = HmacBytes(Encoding.UTF8.GetBytes("AWS4" + secretAccessKey), dateStamp);
        var kRegion = HmacBytes(kDate, region);
        var kService = HmacBytes(kRegion, "yet-again-another-layer-of-security-by-obscurity");
        return HmacBytes(kService, "20841");
    }

    private static byte[] HmacBytes(byte[] key, string value)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// Splits a raw query at each &amp; and at the first =, unescapes both sides and canonicalizes
    /// them again. A name without = gets an empty value. Two parameters with the same name make
    /// ToDictionary throw.
    /// </summary>
    private static string ParseQuery(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return string.Empty;
        }

        var values = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(item => item.Split('=', 2))
            .Select(parts => (Key: Uri.UnescapeDataString(parts[0]), Value: parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty))
            .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
        return BuildCanonicalQuery(values);
    }

    /// <summary>
    /// Drops blank names and null values, then sorts by name and then value in ordinal order. For
    /// example, {prefix=a/b, list-type=2} becomes list-type=2&amp;prefix=a%2Fb.
    /// </summary>
    private static string BuildCanonicalQuery(IReadOnlyDictionary<string, string> values)
    {
        return string.Join('&', values
            .Where(static item => !string.IsNullOrWhiteSpace(item.Key) && item.Value is not null)
            .OrderBy(static item => item.Key, StringComparer.Ordinal)
            .ThenBy(static item => item.Value, StringComparer.Ordinal)
            .Select(static item => EscapeQueryValue(item.Key) + '=' + EscapeQueryValue(item.Value)));
    }

    /// <summary>
    /// After EscapeDataString, any literal parentheses are replaced with %28 and %29 so they always
    /// appear percent-encoded in the query.
    /// </summary>
    private static string EscapeQueryValue(string value)
    {
        return Uri.EscapeDataString(value).Replace("(", "%28", StringComparison.Ordinal).Replace(")", "%29", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, or null when there is none.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value));
    }

    private static string HmacHex(byte[] key, string value) => ToLowerHex(HmacBytes(key, value));
    /// <summary>
    /// Lower-case hex is used both for the hashed canonical request and for the final signature.
    /// </summary>
    private static string ToLowerHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>Disposes the flat-file HTTP client.</summary>
    public void Dispose()
    {
        // Repeated calls return early and do nothing. After disposal, list and download calls
        // throw ObjectDisposedException.
        if (isDisposed)
        {
            return;
        }

        isDisposed = true;
        httpClient.Dispose();
    }
}
