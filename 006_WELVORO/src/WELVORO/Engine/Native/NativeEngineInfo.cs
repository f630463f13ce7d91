/*
 * Immutable record grouping the native engine's ABI version, version text, build flavor and
 * capabilities.
 */
namespace WELVORO.Engine.Native;

public sealed record NativeEngineInfo(
    uint AbiVersion,
    string VersionText,
    NativeEngineBuildFlavor BuildFlavor,
    NativeEngineCapabilities Capabilities);
