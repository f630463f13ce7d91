namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Version and history-source labels of the native Client Portal backend (see
/// NativeInteractiveBrokersClient); archives written through it carry NativeHistorySource.
/// </summary>
internal static class InteractiveBrokersNativeAdapter
{
    internal const string SemanticVersion = "1.0.0";

    internal const string NativeHistorySource = NativeInteractiveBrokersClient.NativeBackendName + "-History";
}
