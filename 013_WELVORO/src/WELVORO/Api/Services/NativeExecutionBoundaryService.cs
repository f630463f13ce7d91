/*
 * Builds the command line for the native host process and finds its executable on disk, and
 * reports native license status without letting a failed query throw. ArgumentsFor turns the
 * native execution settings and the engine path helpers into one argument string.
 * ResolveNativeHostExecutable checks a fixed set of candidate locations in a set order of
 * directories. GetLicenseStatusAsync hands the query to the license service and turns any
 * exception into an "unavailable" response.
 */
using System.Diagnostics;
using WELVORO.Core.Configuration;
using WELVORO.Engine.Native;
using WELVORO.Execution;
using WELVORO.Licensing.Client;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class NativeExecutionBoundaryService
{
    private const string NativeDisabled = "Native execution is disabled in configuration.";
    /// <summary>
    /// Seven capability flags ORed into one mask, so a check against it needs every one of these
    /// bits set.
    /// </summary>
    private const NativeEngineCapabilities RequiredRealCapabilities =
        NativeEngineCapabilities.RegimeEngine |
        NativeEngineCapabilities.ExecutionOrchestration |
        NativeEngineCapabilities.RustBacktestDriver |
        NativeEngineCapabilities.NativePluginHost |
        NativeEngineCapabilities.StrategyHostSupervision |
        NativeEngineCapabilities.BrokerPackExecutionRouting |
        NativeEngineCapabilities.StrategyProcessBridge;

    private readonly WelvoroConfiguration _configuration;
    private readonly NativeExecutionConfiguration _native;
    private readonly PluginSettingsStore _pluginSettings;
    private readonly NativeLicenseService _licenseService;
    private readonly ILogger<NativeExecutionBoundaryService> _logger;
    private Process? _process;

    public async Task<NativeLicenseStatusResponse> GetLicenseStatusAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _licenseService.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Any exception is caught here, cancellation included, so a cancelled query also comes
            // back as the "unavailable" response rather than throwing.
            _logger.LogWarning(exception, "Native license status query failed.");
            return new NativeLicenseStatusResponse
            {
                Enabled = (_configuration.Licensing ?? new LicensingConfiguration()).Enabled,
                Status = "unavailable",
                IntegrityStatus = "unavailable",
                ErrorCode = "native_license_status_failed",
                Error = exception.Message,
            };
        }
    }

    private string ArgumentsFor()
    {
        var arguments = new List<string>
        {
            "--endpoint \"" + _native.PipeName + "\"",
            "--strategy-host-endpoint \"" + _native.StrategyHostPipeName + "\"",
        };
        // The flag always takes an explicit lowercase "true" or "false" value rather than being
        // present or absent.
        arguments.Add("--auto-start-strategy-host " + (_native.AutoStartStrategyHost ? "true" : "false"));
        arguments.Add($"--strategy-host-timeout-seconds {_native.StrategyHostStartTimeoutSeconds}");
        arguments.Add($"--request-timeout-seconds {_native.RequestTimeoutSeconds}");

        // Each engine option is added only when its path is non-blank, and always in the order
        // executable, project, binary.
        var engineExecutablePath = EngineExecutablePathFor();
        if (!string.IsNullOrWhiteSpace(engineExecutablePath))
        {
            arguments.Add("--engine-executable \"" + engineExecutablePath + "\"");
        }

        var engineProjectPath = EngineProjectPathFor();
        if (!string.IsNullOrWhiteSpace(engineProjectPath))
        {
            arguments.Add("--engine-project \"" + engineProjectPath + "\"");
        }

        var engineBinaryFile = EngineBinaryFileFor();
        if (!string.IsNullOrWhiteSpace(engineBinaryFile))
        {
            arguments.Add("--engine-binary \"" + engineBinaryFile + "\"");
        }

        // The flag is repeated once per OAuth argument, with each value quoted on its own.
        foreach (var argument in OauthArgumentsFor())
        {
            arguments.Add("--oauth-argument \"" + argument + "\"");
        }

        // Single-space join, e.g. --endpoint "p" --strategy-host-endpoint "s"
        // --auto-start-strategy-host true --strategy-host-timeout-seconds 30 and so on.
        return string.Join(' ', arguments);
    }

    private string? ResolveNativeHostExecutable()
    {
        // The directory of the engine binary is searched before the application base directory, so
        // a host next to the engine wins.
        var searchDirectories = new List<string>();
        AddSearchDirectory(searchDirectories, Path.GetDirectoryName(EngineBinaryPathFor()));
        AddSearchDirectory(searchDirectories, AppContext.BaseDirectory);

        foreach (var directory in searchDirectories)
        {
            foreach (var candidate in CandidatePaths(directory))
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        // If no candidate exists, a default path under the first search directory is returned even
        // though that file may not exist; null comes back only when no search directory was added.
        if (searchDirectories.Count != 0)
        {
            return DefaultNativeHostPathFor(searchDirectories[0]);
        }

        return null;
    }

    private static IEnumerable<string> CandidatePaths(string directory)
    {
        // Parent is null when the directory is a root, and then the two parent-based candidates
        // are skipped.
        var parent = Directory.GetParent(directory)?.FullName;
        // The ".exe" name is tried before the bare name at every location: the directory itself,
        // its "native" subfolder, then the parent's "native" folder.
        yield return Path.Combine(directory, "welvoro-native-host.exe");
        yield return Path.Combine(directory, "welvoro-native-host");
        yield return Path.Combine(directory, "native", "welvoro-native-host.exe");
        yield return Path.Combine(directory, "native", "welvoro-native-host");
        if (!string.IsNullOrWhiteSpace(parent))
        {
            yield return Path.Combine(parent, "native", "welvoro-native-host.exe");
            yield return Path.Combine(parent, "native", "welvoro-native-host");
        }
    }
}
