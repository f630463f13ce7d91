namespace WELVORO.Api.Services;

/// <summary>
/// The plug-in hashes a worker must hold and the sources sent with them. Null hashes ask for
/// none; null sources mean a requested hash matched no loaded plug-in.
/// </summary>
internal sealed record PluginSourceSnapshot(
    IReadOnlyDictionary<string, string>? RequiredHashes,
    IReadOnlyList<LoadedPluginSourcePayload>? Sources);
