namespace WELVORO.Api.Services;

/// <summary>
/// The plugin hashes a worker run requires and the sources sent with it; null Payloads means a
/// required source could not be matched to a loaded plugin.
/// </summary>
public sealed record PluginSourceSnapshot(
    IReadOnlyDictionary<string, string>? RequiredHashes,
    IReadOnlyList<LoadedPluginSourcePayload>? Payloads);
