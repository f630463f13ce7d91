namespace Trading
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Trading.OrderRequest))]
    internal partial class OrderJsonContext2 : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
