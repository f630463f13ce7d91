using System.Text.Json;
using System.Text.Json.Serialization;

namespace Orders
{
    using global::System;
    using global::System.Text.Json.Serialization;
    using global::System.Collections.Generic;

    /// <summary>
    /// Source-generation context that serializes/deserializes Alpaca order persistence DTOs.
    /// </summary>
    [JsonSourceGenerationOptions(WriteIndented = false)]
    [JsonSerializable(typeof(TradeStateSnapshot))]
    internal sealed partial class OrderJsonContext : JsonSerializerContext
    {
    }
}
