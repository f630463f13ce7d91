/*
 * Reads an HTTP response body into memory and returns it as text, rejecting bodies over 32 MB.
 * When decoding is requested, the stream passes through DecodingStream and PrefetchStream;
 * otherwise raw bytes are read. Invalid text is reported as InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Archive
{
    internal sealed partial class ApiClient : IDisposable
    {
        /// <summary>
        /// Reads the response body as text, capped at 32 MB. When decoding is requested,
        /// a single supported content encoding is unpacked; any other encoding is rejected.
        /// </summary>
        private static async Task<string> ReadContentAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken,
            bool decodeContent)
        {
            const int maxContentBytes = 32 * 1024 * 1024;

            var contentLength = response.Content.Headers.ContentLength;
            // A missing Content-Length makes this false, so only the loop limit applies then.
            if (contentLength > maxContentBytes)
            {
                throw new InvalidDataException(
                    $"{Resources.Messages.ContentTooLargeStart()}{maxContentBytes}{Resources.Messages.ContentTooLargeEnd()}");
            }

            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

            var encodings = response.Content.Headers.ContentEncoding;
            // Decoding happens only when exactly one encoding is listed and it matches the
            // supported name, ignoring case.
            var decode = decodeContent
                && encodings.Count == 1
                && encodings.Contains(Resources.Messages.SupportedEncoding(), StringComparer.OrdinalIgnoreCase);
            // With decoding requested, no listed encoding means raw bytes are read; any other list
            // throws.
            if (decodeContent && encodings.Count != 0 && !decode)
            {
                throw new InvalidDataException(Resources.Messages.UnsupportedEncoding());
            }

            using var decoder = decode ? new DecodingStream(contentStream, contentLength, 0, maxContentBytes) : null;
            using var prefetch = decoder == null ? null : new PrefetchStream(decoder);
            Stream source = prefetch == null ? contentStream : prefetch;
            // The checked cast cannot overflow because a larger length was already rejected.
            using var content = new MemoryStream(contentLength is > 0 ? checked((int)contentLength.Value) : 0);

            var chunk = new byte[65536];
            var total = 0;
            while (true)
            {
                var read = await source.ReadAsync(chunk.AsMemory(), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                total += read;
                // The total counts bytes after decoding, so the cap also bounds decoded size: 512
                // full chunks reach exactly 33,554,432 and pass, while any further byte throws.
                if (total > maxContentBytes)
                {
                    throw new InvalidDataException(
                        $"{Resources.Messages.ContentTooLargeStart()}{maxContentBytes}{Resources.Messages.ContentTooLargeEnd()}");
                }

                content.Write(chunk, 0, read);
            }

            if (prefetch != null)
            {
                // CompleteAsync runs only on the decoding path, after the source is exhausted.
                await prefetch.CompleteAsync(cancellationToken).ConfigureAwait(false);
            }

            try
            {
                // GetBuffer may be longer than the data written, so the total bounds the decoded
                // range.
                return TextEncoding.GetString(content.GetBuffer(), 0, total);
            }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException(Resources.Messages.InvalidTextContent(), exception);
            }
        }
    }
}
