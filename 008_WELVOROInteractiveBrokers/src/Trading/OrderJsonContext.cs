using System.Text.Json.Serialization;

namespace Trading;

[JsonSerializable(typeof(CloseLedger), TypeInfoPropertyName = "OrderLinkStoreSnapshot")]
internal partial class OrderJsonContext : JsonSerializerContext
{
}
