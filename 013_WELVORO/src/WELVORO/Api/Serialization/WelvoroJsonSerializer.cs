/*
 * Sends every JSON read and write through one shared options instance unless the caller passes its
 * own options. This includes HttpClient posts and puts and HttpContent reads. The shared options
 * use the web defaults (camelCase names, case-insensitive property matching, numbers readable from
 * strings) and write enums as strings.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace WELVORO.Api.Serialization;

/// <summary>
/// The API's one JSON entry point: camelCase web defaults with enums as strings, used wherever a
/// caller passes no options of its own.
/// </summary>
public static class WelvoroJsonSerializer
{
    /// <summary>
    /// A single instance for the process. System.Text.Json caches metadata on an options instance,
    /// so reusing it avoids rebuilding that metadata. The options lock on first use, after which
    /// adding converters throws InvalidOperationException.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Serialize<T>(T value, JsonSerializerOptions? options = null) =>
        JsonSerializer.Serialize(value, options ?? Options);

    public static byte[] SerializeToUtf8Bytes<T>(T value, JsonSerializerOptions? options = null) =>
        JsonSerializer.SerializeToUtf8Bytes(value, options ?? Options);

    public static Task SerializeAsync<T>(Stream stream, T value, JsonSerializerOptions? options = null, CancellationToken cancellationToken = default) =>
        JsonSerializer.SerializeAsync(stream, value, options ?? Options, cancellationToken);

    public static T? Deserialize<T>(string json, JsonSerializerOptions? options = null) =>
        JsonSerializer.Deserialize<T>(json, options ?? Options);

    public static ValueTask<T?> DeserializeAsync<T>(Stream stream, JsonSerializerOptions? options = null, CancellationToken cancellationToken = default) =>
        JsonSerializer.DeserializeAsync<T>(stream, options ?? Options, cancellationToken);

    /// <summary>
    /// Returns the metadata for T from the given or shared options. The options are locked
    /// afterwards, so a caller's own options can no longer be edited once they pass through here.
    /// </summary>
    public static JsonTypeInfo<T> GetRequiredTypeInfo<T>(JsonSerializerOptions? options = null)
    {
        var resolved = options ?? Options;
        // MakeReadOnly throws when no resolver is set, so the default reflection resolver is
        // attached first. This sets it on the caller's options object, not on a copy.
        resolved.TypeInfoResolver ??= new DefaultJsonTypeInfoResolver();
        resolved.MakeReadOnly();
        return (JsonTypeInfo<T>)resolved.GetTypeInfo(typeof(T));
    }

    public static Task<T?> ReadFromJsonAsync<T>(HttpContent content, JsonSerializerOptions? options = null, CancellationToken cancellationToken = default) =>
        content.ReadFromJsonAsync<T>(options ?? Options, cancellationToken);

    public static Task<HttpResponseMessage> PostAsJsonAsync<T>(HttpClient client, string? requestUri, T value, JsonSerializerOptions? options = null, CancellationToken cancellationToken = default) =>
        client.PostAsJsonAsync(requestUri, value, options ?? Options, cancellationToken);

    public static Task<HttpResponseMessage> PutAsJsonAsync<T>(HttpClient client, string? requestUri, T value, JsonSerializerOptions? options = null, CancellationToken cancellationToken = default) =>
        client.PutAsJsonAsync(requestUri, value, options ?? Options, cancellationToken);
}
