namespace Trading
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Trading.OrderRequest), TypeInfoPropertyName = "InteractiveBrokersOrderOwnership")]
    internal partial class OrderOwnershipJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
