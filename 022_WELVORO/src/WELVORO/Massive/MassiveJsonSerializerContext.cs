using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace WELVORO.Massive;

/// <summary>
/// Source generated JSON serialization context for the corporate-actions cache models.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(global::WELVORO.Massive.Models.MassiveCorporateActionsSnapshot))]
[JsonSerializable(typeof(global::WELVORO.Massive.Models.MassiveSplitRecord))]
[JsonSerializable(typeof(global::WELVORO.Massive.Models.MassiveDividendRecord))]
[JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyList<global::WELVORO.Massive.Models.MassiveSplitRecord>))]
[JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyList<global::WELVORO.Massive.Models.MassiveDividendRecord>))]
public partial class MassiveJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
{
}
