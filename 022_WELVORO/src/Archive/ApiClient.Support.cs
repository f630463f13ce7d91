/*
 * Builds request URIs and turns Massive responses into MassiveApiException errors for ApiClient.
 * BuildUri combines three query sources: whatever a path or next-page link already carries, the
 * caller's entries, and the API key. Each pair is escaped through DelegateCache. Error details
 * come from two places: failed responses through CreateException, and 2xx bodies whose status
 * field reports a problem through TryParseError. Both share CreateError for the message and flags.
 * The nested streams bound a response body: DecodingStream counts unzipped bytes against a limit,
 * and PrefetchStream serves reads from a block and can confirm that nothing follows the body.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using WELVORO.Massive;

namespace Archive;

internal sealed partial class ApiClient : IDisposable
{
    /// <summary>
    /// The request URI: a relative path resolves against the base address, a next-page link is
    /// used as given; the query entries and the key follow.
    /// </summary>
    private Uri BuildUri(string path, IReadOnlyDictionary<string, string>? query)
    {
        // An absolute path, such as a next-page link, is used whole. A relative path is joined to
        // the base address with its leading slashes removed, because a path starting with '/'
        // would replace the base address's own path instead of extending it.
        var builder = new UriBuilder(Uri.TryCreate(path, UriKind.Absolute, out var absolute)
            ? absolute
            : new Uri(httpClient.BaseAddress!, path.TrimStart('/')));
        // Keeps any query that the path already carries, such as one a next-page link brings with
        // it.
        var values = ParseQuery(builder.Query);
        if (query is not null)
        {
            // Caller entries overwrite same-named ones from the path. With a path query of
            // limit=10 and a caller entry of limit=50, the request sends limit=50.
            foreach (var (key, value) in query)
                values[key] = value;
        }

        // The key is set last, so it replaces any same-named value from the path or from the
        // caller.
        values[Resources.Messages.Gv()] = apiKey;
        // Each name and value is escaped on its own, so '&', '=' or spaces inside a value cannot
        // split a pair. The pairs appear in the dictionary's enumeration order.
        builder.Query = string.Join('&', values.Select(DelegateCache.Instance.FormatQueryPair));
        return builder.Uri;
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // The leading '?' is stripped, and the empty segments left by doubled or trailing '&' are
        // dropped. Later duplicates win: a=1&b&a=2 yields a with value 2 and b with an empty
        // value.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first '=' splits a pair, so in x=1=2 the name is x and the value is 1=2.
            var separator = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(separator < 0 ? pair : pair[..separator]);
            values[key] = separator < 0 ? string.Empty : Uri.UnescapeDataString(pair[(separator + 1)..]);
        }

        return values;
    }

    /// <summary>The link to the next page of a listing, or null on the last page.</summary>
    internal static string? ReadStringValue(JsonElement root) =>
        root.TryGetProperty("next_url", out var next) && next.ValueKind == JsonValueKind.String
            ? next.GetString()
            : null;

    /// <summary>A listing without results still succeeds when the provider reports it as OK.</summary>
    private static bool IsSuccessCode(JsonElement root, JsonElement results) =>
        results.ValueKind != JsonValueKind.Array
        && root.TryGetProperty("status", out var status)
        && status.ValueKind == JsonValueKind.String
        && status.GetString() is "OK" or "DELAYED";

    /// <summary>True, with the error, when a 2xx payload reports a provider error.</summary>
    private static bool TryParseError(JsonElement root, HttpStatusCode statusCode, out MassiveApiException error)
    {
        error = null!;
        // Only an object whose status is ERROR, NOT_AUTHORIZED or NOT_FOUND counts as an error.
        // Any other status leaves the payload to normal handling, and the out value stays the
        // placeholder set above.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("status", out var status)
            || status.GetString() is not ("ERROR" or "NOT_AUTHORIZED" or "NOT_FOUND"))
            return false;
        error = CreateError(root, statusCode, null);
        return true;
    }

    /// <summary>An error payload is handed back only when it still carries the results asked for.</summary>
    private static bool HasErrorDetails(MassiveApiException error, JsonElement root, bool requireResults) =>
        !error.IsEntitlementError
        && (!requireResults || (root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array));

    private static MassiveApiException CreateException(HttpStatusCode statusCode, string content, TimeSpan? retryAfter)
    {
        try
        {
            // An empty or whitespace body is parsed as an empty object. CreateError then finds no
            // fields and falls back to the generic message with the HTTP status code.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(content) ? "{}" : content);
            return CreateError(document.RootElement, statusCode, retryAfter);
        }
        catch (JsonException)
        {
            // This path runs when the body is not JSON. The message holds only the numeric status,
            // and both flags come from the HTTP status alone: 401 or 403 sets the entitlement
            // flag, and 429 sets the rate-limit flag.
            return new MassiveApiException(
                $"Massive responded with {(int)statusCode}.",
                statusCode,
                isEntitlementError: statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden,
                isRateLimitError: statusCode == HttpStatusCode.TooManyRequests) { RetryAfter = retryAfter };
        }
    }

    private static MassiveApiException CreateError(JsonElement root, HttpStatusCode statusCode, TimeSpan? retryAfter)
    {
        // Returns a field only when the root is an object and the field is a JSON string; any
        // other kind counts as absent.
        string? Read(string name) =>
            root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        var providerStatus = Read("status");
        // The message prefers error, then message, then the generic text. A 2xx body with status
        // NOT_AUTHORIZED is still marked as an entitlement error, which makes HasErrorDetails
        // reject it.
        return new MassiveApiException(
            Read("error") ?? Read("message") ?? $"Massive responded with {(int)statusCode}.",
            statusCode,
            providerStatus,
            Read("request_id"),
            statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden || providerStatus == "NOT_AUTHORIZED",
            statusCode == HttpStatusCode.TooManyRequests) { RetryAfter = retryAfter };
    }

    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();

        internal RequestThrottle CreateUsage(string credentialFingerprint, MassiveRestUsage.UsageTracker usage) => new(usage);

        internal string FormatQueryPair(KeyValuePair<string, string> pair) =>
            $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}";
    }

    /// <summary>Unpacks a gzip body, refusing more than the allowed number of bytes.</summary>
    private sealed class DecodingStream(Stream inner, long? contentLength, long offset, long maxBytes) : Stream
    {
        /// <summary>
        /// leaveOpen keeps inner open when this stream is disposed, so inner stays owned by whoever
        /// supplied it.
        /// </summary>
        private readonly GZipStream gzip = new(inner, CompressionMode.Decompress, leaveOpen: true);
        /// <summary>
        /// The count starts at offset, so bytes counted before this stream was made share the same
        /// limit. With offset 90 and maxBytes 100, a read returning 20 bytes brings the count to
        /// 110 and throws.
        /// </summary>
        private long produced = offset;

        public long? ContentLength => contentLength;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => produced; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => Count(gzip.Read(buffer, offset, count));
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            Count(await gzip.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        private int Count(int read)
        {
            // The count is updated before the check, so a total of exactly maxBytes is still
            // allowed. When the check fails, the bytes are already in the caller's buffer.
            produced += read;
            if (produced > maxBytes)
                throw new InvalidDataException($"Massive response body exceeds {maxBytes} bytes once decoded.");
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                gzip.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Reads its source in 64 KiB blocks, so small reads do not each reach the decoder.</summary>
    private sealed class PrefetchStream(Stream inner) : Stream
    {
        /// <summary>
        /// One reusable block holds the buffered bytes. start and end mark the unread part of it,
        /// and start == end means it is empty.
        /// </summary>
        private readonly byte[] block = new byte[65536];
        private int start;
        private int end;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        /// <summary>
        /// The synchronous Read blocks on the asynchronous path, so both kinds of read share one
        /// buffer state.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // The source is read again only after every buffered byte has been handed out. A
            // zero-byte read at that point means the source has ended, and 0 is returned.
            if (start == end)
            {
                start = 0;
                end = await inner.ReadAsync(block, cancellationToken).ConfigureAwait(false);
                if (end == 0)
                    return 0;
            }

            // A caller asking for 4096 bytes from a full 65536-byte block gets 4096. Sixteen such
            // reads are then served by one source read.
            var count = Math.Min(buffer.Length, end - start);
            block.AsMemory(start, count).CopyTo(buffer);
            start += count;
            return count;
        }

        /// <summary>Checks that the body was read to its end, with nothing left behind.</summary>
        public async Task CompleteAsync(CancellationToken cancellationToken)
        {
            // Fails if buffered bytes are still unread or if one more read of the source returns
            // data. That extra read consumes from the source, and the body counts as complete only
            // when both checks find nothing.
            if (start != end || await inner.ReadAsync(block, cancellationToken).ConfigureAwait(false) != 0)
                throw new InvalidDataException("Massive response body has unread data after its end.");
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
