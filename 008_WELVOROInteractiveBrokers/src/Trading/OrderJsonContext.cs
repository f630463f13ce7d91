using System.Text.Json.Serialization;

namespace Trading;

[JsonSerializable(typeof(CloseLedger))]
internal partial class OrderJsonContext : JsonSerializerContext
{
}
