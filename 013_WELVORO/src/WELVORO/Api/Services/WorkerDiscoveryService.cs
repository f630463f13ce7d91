using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The worker profiles installed on the controller: one folder per worker under the profiles
/// folder, holding the build made for that worker's host.
/// </summary>
internal static class WorkerDiscoveryService
{
    private const string WindowsExecutableName = "WELVORO.Api.exe";
    private const string LinuxExecutableName = "WELVORO.Api";
    private static readonly string[] Architectures = ["x64", "arm64"];

    /// <summary>An installed profile; HostArchitecture is the x64 or arm64 folder that holds its build, if any.</summary>
    internal sealed record BladeTemplate(string Name, string? HostArchitecture);

    /// <summary>
    /// Windows when the worker's profile holds WELVORO.Api.exe, Linux when it holds the bare
    /// WELVORO.Api executable, null when there is no profile or no build in it.
    /// </summary>
    public static WorkerHostPlatform? ResolveEffectivePlatform(string profilesRoot, string workerName)
    {
        var profile = Path.Combine(profilesRoot, workerName);
        if (!Directory.Exists(profile))
            return null;
        if (Directory.EnumerateFiles(profile, WindowsExecutableName, SearchOption.AllDirectories).Any())
            return WorkerHostPlatform.Windows;
        if (Directory.EnumerateFiles(profile, LinuxExecutableName, SearchOption.AllDirectories).Any())
            return WorkerHostPlatform.Linux;
        return null;
    }

    public static IReadOnlyList<BladeTemplate> GetInstalledBladeTemplates(string profilesRoot)
    {
        if (!Directory.Exists(profilesRoot))
            return [];
        return Directory.EnumerateDirectories(profilesRoot)
            .Select(profile => new BladeTemplate(
                Path.GetFileName(profile),
                Architectures.FirstOrDefault(architecture => Directory.Exists(Path.Combine(profile, architecture)))))
            .ToList();
    }
}
