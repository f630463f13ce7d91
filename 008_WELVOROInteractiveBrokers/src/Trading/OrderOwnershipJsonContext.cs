namespace Trading
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Trading.OrderOwnership), TypeInfoPropertyName = "InteractiveBrokersOrderOwnership")]
    internal partial class OrderOwnershipJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
