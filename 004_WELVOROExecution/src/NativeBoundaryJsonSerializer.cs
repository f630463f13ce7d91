/*
 * Converts native boundary objects to and from JSON through a source-generated context, with reads
 * using a separate option set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core.Serialization;

namespace WELVORO.Execution;

/// <summary>
/// Serializes native boundary DTOs with explicit JSON type metadata.
/// </summary>
public static class NativeBoundaryJsonSerializer
{
	private static readonly JsonSerializerOptions Options = new()
	{
		TypeInfoResolver = NativeBoundaryJsonSerializerContext.Default,
	};

	/// <summary>
	/// Built from Options; only Deserialize uses it, while Serialize uses Options directly.
	/// </summary>
	private static readonly JsonSerializerOptions InitializerDeserializeOptions =
		InitializerDefaultsJsonOptions.WithInitializerDefaults(Options);

	public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

	public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, InitializerDeserializeOptions);
}
