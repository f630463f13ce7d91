/*
 * Serializes each record as one JSON document followed by a newline byte, straight into the
 * caller's stream, checking cancellation before each record and flushing once after the last.
 */
using System.Text.Json;

namespace WELVORO.Massive;

/// <summary>Writes records as JSON Lines: one JSON document a line.</summary>
internal static class JsonFileIO
{
    internal static async Task WriteJsonlAsync<T>(Stream stream, IEnumerable<T> records, CancellationToken cancellationToken)
    {
        foreach (T record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await JsonSerializer.SerializeAsync(stream, record, cancellationToken: cancellationToken).ConfigureAwait(false);
            stream.WriteByte((byte)'\n');
        }
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
