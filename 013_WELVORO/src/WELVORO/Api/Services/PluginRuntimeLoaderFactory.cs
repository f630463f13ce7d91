/*
 * Finds the startup configuration file by precedence: an explicit argument, then the
 * WELVORO_CONFIG_FILE environment variable, then the current directory, then the application base
 * directory and each of its parents. An explicit or environment path must exist or
 * FileNotFoundException is thrown. The discovered locations are only probed, and null comes back
 * when none of them holds the file.
 */
using WELVORO.Core.Licensing;
using WELVORO.Core.Plugins;
using WELVORO.Engine.Native;
using WELVORO.Optimization;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// Creates the runtime loader used by the REST and WebSocket services.
/// </summary>
public static class PluginRuntimeLoaderFactory
{
    private const string DefaultConfigFileName = "welvoro.config.json";
    private const string EnvironmentConfigPathVariableName = "WELVORO_CONFIG_FILE";

    /// <summary>
    /// Resolves the configuration file path from process startup input only.
    /// </summary>
    public static string? ResolveStartupConfigurationPath(string? configurationPath = null)
    {
        // A given path is strict. If its file is missing, the method throws instead of falling
        // back to the later sources.
        if (!string.IsNullOrWhiteSpace(configurationPath))
        {
            var resolvedCliPath = Path.GetFullPath(configurationPath);
            if (!File.Exists(resolvedCliPath))
                throw new FileNotFoundException("The specified WELVORO configuration file was not found.", resolvedCliPath);

            return resolvedCliPath;
        }

        var environmentPath = Environment.GetEnvironmentVariable(EnvironmentConfigPathVariableName);
        if (!string.IsNullOrWhiteSpace(environmentPath))
        {
            var resolvedEnvironmentPath = Path.GetFullPath(environmentPath);
            if (!File.Exists(resolvedEnvironmentPath))
                throw new FileNotFoundException("The environment WELVORO configuration file was not found.", resolvedEnvironmentPath);

            return resolvedEnvironmentPath;
        }

        var currentDirectoryCandidate = Path.Combine(Environment.CurrentDirectory, DefaultConfigFileName);
        if (File.Exists(currentDirectoryCandidate))
            return Path.GetFullPath(currentDirectoryCandidate);

        // The search climbs until Parent is null. A base of C:\app\bin checks C:\app\bin, then
        // C:\app, then C:\.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null)
        {
            var candidatePath = Path.Combine(directory.FullName, DefaultConfigFileName);
            if (File.Exists(candidatePath))
                return Path.GetFullPath(candidatePath);

            directory = directory.Parent;
        }

        return null;
    }
}
