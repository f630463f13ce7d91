using System.Text.RegularExpressions;

namespace WELVORO.Api.Services;

/// <summary>The service's members that the cTrader comparison calls.</summary>
public sealed partial class PortfolioCTraderOptimizationService
{
    /// <summary>A report's manifest sits beside it under the report's name with this suffix.</summary>
    public const string ReportManifestSuffix = ".manifest.json";

    private static readonly Regex DockerImageReference = new(
        "^[a-z0-9]+(?:[._-][a-z0-9]+)*(?:/[a-z0-9]+(?:[._-][a-z0-9]+)*)*(?::[A-Za-z0-9_][A-Za-z0-9_.-]{0,127})?(?:@sha256:[0-9a-f]{64})?$",
        RegexOptions.CultureInvariant);

    private static readonly Regex RegistryReference = new(
        "^(?<host>[A-Za-z0-9.-]+(?::[0-9]+)?)/(?<path>.+)$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// An image reference that names a local image (no registry host), or one from a registry
    /// pinned by its sha256 digest; anything with white space, options or an unpinned registry
    /// image is refused.
    /// </summary>
    public static bool IsSafeDockerImageReference(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference) || reference.Length > 512 || reference.Any(char.IsWhiteSpace))
            return false;
        var pinned = reference.Contains("@sha256:", StringComparison.Ordinal);
        var registry = RegistryReference.Match(reference);
        if (registry.Success && (registry.Groups["host"].Value.Contains('.') || registry.Groups["host"].Value.Contains(':') || registry.Groups["host"].Value == "localhost"))
            return pinned && DockerImageReference.IsMatch(registry.Groups["path"].Value);
        return DockerImageReference.IsMatch(reference);
    }
}
