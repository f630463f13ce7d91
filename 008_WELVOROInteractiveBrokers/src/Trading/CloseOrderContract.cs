using System.Text.Json.Serialization;

namespace Trading;

/// <summary>
/// Immutable record holding the <c>(CloseOrderId, Conid)</c> data for one row.
/// </summary>
internal sealed record CloseOrderContract(
    [property: JsonPropertyName("CloseOrderId")]
    long CloseOrderId,
    [property: JsonPropertyName("Conid")]
    long Conid);
