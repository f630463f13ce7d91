namespace WELVORO.Api.Services.DevicePush;

using System.Text.Json;

/// <summary>What the app opens when a push notice is tapped.</summary>
public sealed record DevicePushOpen(
    string Type,
    string? AlertId,
    string? Symbol,
    string? Market,
    string? Timeframe,
    string? SessionId)
{
    /// <summary>An open target set field by field; the type starts empty.</summary>
    public DevicePushOpen() : this(string.Empty, null, null, null, null, null)
    {
    }

    /// <summary>Writes the type and every non-empty target field into the current JSON object.</summary>
    internal void WriteFields(Utf8JsonWriter writer)
    {
        // The type key is always written, even when Type is empty.
        writer.WriteString("type", Type);
        // Null and empty targets are both left out, so the client cannot tell them apart.
        if (!string.IsNullOrEmpty(AlertId))
            writer.WriteString("alert_id", AlertId);
        if (!string.IsNullOrEmpty(Symbol))
            writer.WriteString("symbol", Symbol);
        if (!string.IsNullOrEmpty(Market))
            writer.WriteString("market", Market);
        if (!string.IsNullOrEmpty(Timeframe))
            writer.WriteString("timeframe", Timeframe);
        if (!string.IsNullOrEmpty(SessionId))
            writer.WriteString("session_id", SessionId);
    }
}
