using System.Text.Json.Serialization;

namespace Trading;

/// <summary>
/// Immutable record holding the <c>(CloseOrderId, AllocatedVolume)</c> data for one row.
/// </summary>
internal sealed record CloseOrderAllocation(
    [property: JsonPropertyName("CloseOrderId")]
    long CloseOrderId,
    [property: JsonPropertyName("AllocatedVolume")]
    long AllocatedVolume);
