using System.Text.Json.Serialization;

namespace Orders
{
    [JsonSourceGenerationOptions(WriteIndented = false)]
    [JsonSerializable(typeof(TradeStateSnapshot), TypeInfoPropertyName = "AlpacaOrderLinkStoreSnapshot")]
    internal sealed partial class AlpacaOrderJsonContext : JsonSerializerContext { }
}
