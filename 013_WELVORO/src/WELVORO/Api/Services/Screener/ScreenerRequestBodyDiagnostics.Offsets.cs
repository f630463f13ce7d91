using System.Text;
using System.Text.Json;

namespace WELVORO.Api.Services.Screener;

public static partial class ScreenerRequestBodyDiagnostics
{
    /// <summary>
    /// Byte offset of the error in the body, from the exception's line number and byte position in
    /// that line. Without a position the offset is 0.
    /// </summary>
    private static long ErrorOffset(ReadOnlySpan<byte> body, JsonException ex)
    {
        if (ex.LineNumber is not { } line || ex.BytePositionInLine is not { } position) return 0;
        long offset = 0;
        for (long current = 0; current < line && offset < body.Length; offset++)
        {
            if (body[(int)offset] == (byte)'\n') current++;
        }
        return Math.Min(body.Length, offset + position);
    }

    /// <summary>The message on one line, control characters escaped as in the snippet.</summary>
    private static string SanitiseMessage(string message) => SanitiseBytes(Encoding.UTF8.GetBytes(message));
}
