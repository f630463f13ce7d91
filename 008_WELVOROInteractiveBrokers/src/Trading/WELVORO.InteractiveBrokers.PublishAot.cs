namespace Trading
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Trading.OrderRequest), TypeInfoPropertyName = "InteractiveBrokersOrderOwnership")]
    internal partial class OrderJsonContext2 : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
