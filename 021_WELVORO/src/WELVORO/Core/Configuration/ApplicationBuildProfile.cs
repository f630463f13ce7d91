namespace WELVORO.Core.Configuration;

/// <summary>The build's channel and the name of its build manifest, the licensing defaults.</summary>
public static class ApplicationBuildProfile
{
    /// <summary>The channel a customer build runs on, as the licence's allowed channel names it.</summary>
    public const string BuildChannel = "customer";

    public const string BuildManifestFileName = "build-manifest.json";
}
