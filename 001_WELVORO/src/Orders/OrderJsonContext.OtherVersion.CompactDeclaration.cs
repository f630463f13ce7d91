namespace Orders;
[System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = false)]
[System.Text.Json.Serialization.JsonSerializable(typeof(TradeStateSnapshot))]
internal sealed partial class OrderJsonContext : System.Text.Json.Serialization.JsonSerializerContext { }
