using System.Text.Json.Serialization;

namespace Orders
{
    [JsonSourceGenerationOptions(WriteIndented = false)]
    [JsonSerializable(typeof(TradeStateSnapshot))]
    internal sealed partial class OrderJsonContext : JsonSerializerContext { }
}
