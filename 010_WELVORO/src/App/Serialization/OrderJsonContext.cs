namespace App.Serialization
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::App.Serialization.OrderOwnership), TypeInfoPropertyName = "BinanceOrderOwnership")]
    internal partial class BinanceOrderJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
