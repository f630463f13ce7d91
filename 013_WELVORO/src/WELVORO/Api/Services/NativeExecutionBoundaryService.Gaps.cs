/*
 * Reports on and controls a single native host process held in _process. GetStatusAsync,
 * StartAsync and StopAsync each read the licence status and finish through BuildStatus, which
 * resolves the executable again and derives the status text from the enabled flag, the process
 * state and any error. Start and stop both take _processGate, so only one of them inspects or
 * replaces _process at a time. The executable comes from the configured boundary path or else from
 * ResolveNativeHostExecutable, and its arguments come from ArgumentsFor. The small static helpers
 * build the platform-specific library and host file names and the list of search folders.
 */
using System.Diagnostics;
using WELVORO.Core.Configuration;
using WELVORO.Execution;
using WELVORO.Licensing.Client;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The native execution boundary's process: its status (settings, host executable, licence), and
/// starting and stopping the welvoro-native-host process with the settings' pipe names.
/// </summary>
public sealed partial class NativeExecutionBoundaryService
{
    /// <summary>
    /// Base library name only; EngineBinaryPathFor adds the platform prefix and extension, so on
    /// Linux this becomes libWELVORO.NativeEngine.so.
    /// </summary>
    private const string NativeEngineLibrary = "WELVORO.NativeEngine";
    /// <summary>
    /// A semaphore with one slot acts as a lock that can be held across awaits, which start and
    /// stop both need.
    /// </summary>
    private readonly SemaphoreSlim _processGate = new(1, 1);

    public NativeExecutionBoundaryService(
        WelvoroConfiguration configuration,
        PluginSettingsStore pluginSettings,
        NativeLicenseService licenseService,
        ILogger<NativeExecutionBoundaryService> logger)
    {
        _configuration = configuration;
        // When the NativeExecution section is missing, defaults are used so that later reads of
        // _native never meet null.
        _native = configuration.NativeExecution ?? new NativeExecutionConfiguration();
        _pluginSettings = pluginSettings;
        _licenseService = licenseService;
        _logger = logger;
    }

    public async Task<NativeExecutionBoundaryStatusResponse> GetStatusAsync(CancellationToken cancellationToken)
    {
        var license = await GetLicenseStatusAsync(cancellationToken).ConfigureAwait(false);
        // No error is passed here, so the status reads disabled, running or stopped, and never
        // failed.
        return BuildStatus(license, null);
    }

    /// <summary>
    /// Starts the host unless it runs already; a disabled boundary or a missing host executable is
    /// reported in the status instead of thrown.
    /// </summary>
    public async Task<NativeExecutionBoundaryStatusResponse> StartAsync(CancellationToken cancellationToken)
    {
        var license = await GetLicenseStatusAsync(cancellationToken).ConfigureAwait(false);
        // Checked before the gate is taken: a disabled boundary returns at once with the
        // NativeDisabled error, and the process is never touched.
        if (!_native.Enabled)
            return BuildStatus(license, NativeDisabled);

        // The running check and the launch happen under one gate, so two concurrent calls cannot
        // both start a host.
        await _processGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A host that is already running is reported as running rather than started a second
            // time.
            if (IsRunning)
                return BuildStatus(license, null);
            var executable = ResolveExecutable();
            // A null path means no search folder produced a candidate, and the message then ends
            // with "no search folder".
            if (executable is null || !File.Exists(executable))
                return BuildStatus(license, "Native execution host was not found: " + (executable ?? "no search folder"));

            // The host runs with no shell and no window, and its working directory is its own
            // folder, so relative paths it uses resolve there.
            _process = Process.Start(new ProcessStartInfo(executable, ArgumentsFor())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(executable)!
            });
            _logger.LogInformation("Native execution host started from {Executable}.", executable);
            return BuildStatus(license, null);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // Only launch errors of the three caught kinds become the status error, which makes
            // Status read failed. Any other exception propagates, and the gate is still released
            // in finally.
            _logger.LogWarning(exception, "Native execution host failed to start.");
            return BuildStatus(license, exception.Message);
        }
        finally
        {
            _processGate.Release();
        }
    }

    public async Task<NativeExecutionBoundaryStatusResponse> StopAsync(CancellationToken cancellationToken)
    {
        await _processGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A host that has already exited is not killed. In either case the Process object is
            // disposed and cleared below.
            if (IsRunning)
            {
                // Kills the whole process tree so that children of the host do not outlive it,
                // then waits for the exit before the handle is disposed.
                _process!.Kill(entireProcessTree: true);
                await _process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }

            _process?.Dispose();
            _process = null;
        }
        finally
        {
            _processGate.Release();
        }

        // The licence is read after the gate is released, so a slow licence check does not hold up
        // other start or stop callers.
        return BuildStatus(await GetLicenseStatusAsync(cancellationToken).ConfigureAwait(false), null);
    }

    /// <summary>
    /// False when no process was started, after StopAsync has cleared it, or once the started
    /// process has exited.
    /// </summary>
    private bool IsRunning => _process is { HasExited: false };

    private NativeExecutionBoundaryStatusResponse BuildStatus(NativeLicenseStatusResponse license, string? error)
    {
        var executable = ResolveExecutable();
        var running = IsRunning;
        // Status is chosen in priority order: disabled, then running, then stopped when there is
        // no error, otherwise failed. For example, an enabled boundary with no running host and
        // the error "not found" gives failed. A disabled boundary always carries the
        // NativeDisabled error, whatever error was passed in.
        return new NativeExecutionBoundaryStatusResponse
        {
            Enabled = _native.Enabled,
            AutoStartBoundary = _native.AutoStartBoundary,
            PipeName = _native.PipeName,
            ExecutablePath = executable ?? string.Empty,
            ExecutableExists = executable is not null && File.Exists(executable),
            Status = !_native.Enabled ? "disabled" : running ? "running" : error is null ? "stopped" : "failed",
            Error = !_native.Enabled ? NativeDisabled : error,
            CheckedAtUtc = DateTime.UtcNow,
            WorkerStartedAtUtc = running ? _process!.StartTime.ToUniversalTime() : null,
            LicenseStatus = license
        };
    }

    /// <summary>The configured boundary executable wins; otherwise the host is searched for.</summary>
    private string? ResolveExecutable() =>
        string.IsNullOrWhiteSpace(_native.BoundaryExecutablePath)
            ? ResolveNativeHostExecutable()
            : Path.GetFullPath(_native.BoundaryExecutablePath);

    /// <summary>The native engine library beside the application, as the engine's interop loads it.</summary>
    private static string EngineBinaryPathFor() =>
        Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? NativeEngineLibrary + ".dll"
            : OperatingSystem.IsMacOS() ? "lib" + NativeEngineLibrary + ".dylib"
            : "lib" + NativeEngineLibrary + ".so");

    /// <summary>
    /// Null when the platform library is not present next to the application.
    /// </summary>
    private static string? EngineBinaryFileFor()
    {
        var path = EngineBinaryPathFor();
        return File.Exists(path) ? path : null;
    }

    /// <summary>The strategy host executable the settings name, for the host to start.</summary>
    private string? EngineExecutablePathFor() =>
        string.IsNullOrWhiteSpace(_native.StrategyHostExecutablePath) ? null : Path.GetFullPath(_native.StrategyHostExecutablePath);

    /// <summary>No engine project is built from source by this API.</summary>
    private static string? EngineProjectPathFor() => null;

    /// <summary>The licensing OAuth client the host signs in with, when one is configured.</summary>
    private IEnumerable<string> OauthArgumentsFor()
    {
        // A missing Licensing section counts as no client id. The id is trimmed, and nothing is
        // yielded when it is blank.
        var clientId = (_configuration.Licensing ?? new LicensingConfiguration()).OAuthClientId;
        if (!string.IsNullOrWhiteSpace(clientId))
            yield return "client_id=" + clientId.Trim();
    }

    /// <summary>
    /// Blank entries are skipped. Paths are made absolute before the duplicate check, so two
    /// spellings of one folder are added once; the comparison is ordinal, though, so folders
    /// differing only in letter case stay separate. Insertion order is kept.
    /// </summary>
    private static void AddSearchDirectory(List<string> directories, string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return;
        var full = Path.GetFullPath(directory);
        if (!directories.Contains(full, StringComparer.Ordinal))
            directories.Add(full);
    }

    /// <summary>
    /// Windows looks for the .exe name; other platforms look for the bare name.
    /// </summary>
    private static string DefaultNativeHostPathFor(string directory) =>
        Path.Combine(directory, OperatingSystem.IsWindows() ? "welvoro-native-host.exe" : "welvoro-native-host");
}
