/*
 * Manages remote worker hosts: it loads a saved worker list into the shared configuration and
 * works out each worker's platform, CPU architecture and SSH connection. It also stages template
 * configs, runs a deployment script, starts and stops workers, gathers diagnostics over SSH and
 * checks whether a worker is idle. The injected configuration's RemoteWorkers list is the shared
 * state, looked up by worker name ignoring case. ApplyCustomerSavedWorkers can replace that list,
 * so it changes what every later lookup returns. Start and stop on Windows hosts first try a
 * service-control call, then an SSH process kill, and finish with a direct client call.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// Manages remote worker blade deployments via SSH.
/// </summary>
public sealed partial class WorkerManagementService
{
    /// <summary>
    /// File name looked up directly under the customer data root by ApplyCustomerSavedWorkers;
    /// public so other code can build the same path.
    /// </summary>
    public const string CustomerWorkersFileName = "remote-workers.json";

    private readonly ILogger<WorkerManagementService> logger;
    private readonly WelvoroConfiguration configuration;
    private readonly RemoteWorkerClientFactory workerClientFactory;
    /// <summary>
    /// Set once in the constructor to C:\welvoro\WELVORO_Workers. Every profile, template and
    /// script path in this class is built under it.
    /// </summary>
    private readonly string profilesRoot;
    private readonly string localApiExePath;
    private readonly string windowsDeployFolder;
    private readonly WELVORO.Api.Security.IProfessionalTierGate professionalGate;

    /// <summary>
    /// Fixed controller root on the Windows control host; profilesRoot and windowsDeployFolder both
    /// derive from it.
    /// </summary>
    private const string WindowsMasterDevFolder = @"C:\welvoro";
    private const string WindowsApiExeName = "WELVORO.Api.exe";
    /// <summary>
    /// Only used as a substring test when guessing a worker's platform from its working directory;
    /// it is not expanded or resolved.
    /// </summary>
    private const string LinuxDeployFolder = "~/welvoro";
    private const string WelvoroApiServiceName = "WELVORO.Api";
    private const string WelvoroApiApplicationDataFolderName = "WELVORO_Worker";

    private static readonly JsonDocumentOptions ConfigDocumentOptions;

    /// <summary>
    /// Override installed <see cref="WelvoroConfiguration.RemoteWorkers"/> from <see cref="CustomerWorkersFileName"/> when present.
    /// Empty JSON array clears workers by design; malformed or unreadable files log and keep existing configuration.
    /// </summary>
    /// <returns><c>true</c> when the file existed and was applied.</returns>
    public static bool ApplyCustomerSavedWorkers(
        WelvoroConfiguration config,
        string? customerDataRootOverride = null,
        ILogger? logger = null)
    {
        // A null config throws at once, before any file access, so callers never get false for a
        // programming error.
        ArgumentNullException.ThrowIfNull(config);

        // An explicit override is trimmed and wins; a null or whitespace override falls back to
        // the customer release data root.
        var root = string.IsNullOrWhiteSpace(customerDataRootOverride)
            ? Security.CustomerReleaseMode.GetCustomerDataRoot()
            : customerDataRootOverride.Trim();

        // No usable root means nothing to apply; the existing RemoteWorkers list is left
        // untouched.
        if (string.IsNullOrWhiteSpace(root))
            return false;

        var customerWorkersPath = Path.Combine(root, CustomerWorkersFileName);
        if (!File.Exists(customerWorkersPath))
            return false;

        try
        {
            // Uses the source-generated serializer context, so only the
            // List<RemoteWorkerConfiguration> shape is accepted. An empty array yields an empty
            // list, and that list replaces the configured workers.
            var workers = JsonSerializer.Deserialize(
                File.ReadAllText(customerWorkersPath),
                WelvoroJsonSerializerContext.Default.ListRemoteWorkerConfiguration);

            // The JSON literal null deserializes to null; that case returns false and keeps the
            // current workers instead of clearing them.
            if (workers is null)
                return false;

            // Replaces the whole list rather than merging, so any worker missing from the file
            // disappears from the configuration.
            config.RemoteWorkers = workers;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are caught and logged, and only when a logger was
            // passed; any other exception reaches the caller.
            logger?.LogWarning(ex, "Customer remote workers not applied from {Path}", customerWorkersPath);
            return false;
        }
    }

    public WorkerManagementService(
        ILogger<WorkerManagementService> logger,
        WelvoroConfiguration configuration,
        RemoteWorkerClientFactory workerClientFactory,
        WELVORO.Api.Security.IProfessionalTierGate professionalGate)
    {
        this.logger = logger;
        this.configuration = configuration;
        this.workerClientFactory = workerClientFactory;
        this.professionalGate = professionalGate;

        // Controller runs on Windows: profiles at C:\welvoro\WELVORO_Workers\
        this.profilesRoot = Path.Combine(WindowsMasterDevFolder, "WELVORO_Workers");
        this.windowsDeployFolder = WindowsMasterDevFolder;

        // Same-architecture host build — publish output is never shipped to blades.
        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Trailing separators are trimmed from the base directory first, so the result is the API
        // executable next to the running host build.
        this.localApiExePath = Path.Combine(baseDir, WindowsApiExeName);
    }

    #region Host Platform & Architecture Detection

    /// <summary>
    /// Platform is decided in a fixed order, and the first source that answers wins: the discovered
    /// profile, then the configured Platform string, then hints in the working directory, then
    /// Windows.
    /// </summary>
    internal WorkerHostPlatform DetectHostPlatform(string remoteWorkerName)
    {
        // 1. Check profiles folder
        var platform = WorkerDiscoveryService.ResolveEffectivePlatform(profilesRoot, remoteWorkerName);
        if (platform.HasValue)
            return platform.GetValueOrDefault();

        // 2. Check configured workers for explicit platform
        var workerConfig = configuration.RemoteWorkers?.FirstOrDefault(w =>
            string.Equals(w.Name, remoteWorkerName, StringComparison.OrdinalIgnoreCase));
        // Parsing ignores case, so "linux" or "LINUX" both give Linux; a missing worker or a null
        // or unknown Platform falls through.
        if (Enum.TryParse<WorkerHostPlatform>(workerConfig?.Platform, ignoreCase: true, out var configured))
            return configured;

        // 3. Infer from deploy folder path
        var deployFolder = workerConfig?.WorkingDirectory;
        if (!string.IsNullOrWhiteSpace(deployFolder))
        {
            // Windows test runs before the Linux one. The folder needs "WELVORO" plus either a
            // backslash or an uppercase letter among its first two non-whitespace characters; the
            // stable OrderBy moves whitespace to the end. "WELVORO_Worker/x" starts with 'A','M', so
            // it is Windows. "~/WELVORO" starts with '~','/', so it falls through and the Linux test
            // matches it.
            if (deployFolder.Contains("WELVORO", StringComparison.OrdinalIgnoreCase) &&
                (deployFolder.Contains(@"\", StringComparison.Ordinal) ||
                 deployFolder.OrderBy(char.IsWhiteSpace).Take(2).Any(char.IsUpper)))
                return WorkerHostPlatform.Windows;

            // Checked only after the Windows test fails. For "/opt/WELVORO" neither test matches:
            // it has no backslash, '/','o' has no uppercase, and there is no '~', "~/welvoro" or
            // "/home/", so the Windows default applies.
            if (deployFolder.StartsWith("~", StringComparison.Ordinal) ||
                deployFolder.Contains(LinuxDeployFolder, StringComparison.OrdinalIgnoreCase) ||
                deployFolder.Contains("/home/", StringComparison.OrdinalIgnoreCase))
                return WorkerHostPlatform.Linux;
        }

        // Default: Windows (control plane is C:\welvoro on Windows)
        return WorkerHostPlatform.Windows;
    }

    /// <summary>
    /// Architecture comes from the configured Architecture first, then the installed blade
    /// template's HostArchitecture; both go through NormalizeArchitecture.
    /// </summary>
    private string DetectHostArchitecture(string remoteWorkerName, WorkerHostPlatform platform)
    {
        var workerConfig = configuration.RemoteWorkers?.FirstOrDefault(w =>
            string.Equals(w.Name, remoteWorkerName, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(workerConfig?.Architecture))
            return NormalizeArchitecture(workerConfig.Architecture!);

        // Reads installed templates from profilesRoot on every call; nothing is cached between
        // calls.
        var profiles = WorkerDiscoveryService.GetInstalledBladeTemplates(profilesRoot);
        var existing = profiles.FirstOrDefault(w =>
            string.Equals(w.Name, remoteWorkerName, StringComparison.OrdinalIgnoreCase));

        if (existing is not null && !string.IsNullOrWhiteSpace(existing.HostArchitecture))
            return NormalizeArchitecture(existing.HostArchitecture);

        // With neither source set, the result is "x64" for every platform.
        return platform == WorkerHostPlatform.Linux ? "x64" : "x64";
    }

    /// <summary>
    /// Maps any free-form value to one of two labels. " X86_64 " trims and lowercases to "x86_64",
    /// giving "x64"; "AArch64" gives "arm64"; anything unrecognised, such as "x86", gives "x64".
    /// </summary>
    internal static string NormalizeArchitecture(string architecture)
    {
        if (string.IsNullOrWhiteSpace(architecture))
            return "x64";

        var normalized = architecture.Trim().ToLowerInvariant();

        return normalized switch
        {
            "x86_64" => "x64",
            "aarch64" or "arm64" => "arm64",
            _ => "x64"
        };
    }

    #endregion

    #region Paths & Deployment Helpers

    /// <summary>
    /// Resolves the blade template config.json: an environment override first,
    /// then known locations on the controller.
    /// </summary>
    private string? ResolveDeployTemplateConfigPath(string remoteWorkerName)
    {
        // An environment-variable override is used only when it names an existing file; a value
        // pointing nowhere falls through to the candidate list.
        var overridePath = Environment.GetEnvironmentVariable(Resources.ProviderCatalog.Bvv());
        if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
            return overridePath;

        // Candidates are tried in this order, and the first one that exists wins. The first is the
        // same path CopyLocalTemplateConfigToProfile writes to, so an already staged profile
        // config is preferred over copies next to the executable.
        var candidates = new[]
        {
            Path.Combine(
                profilesRoot,
                Resources.ProviderCatalog.asm(),
                "WELVORO_Workers",
                remoteWorkerName,
                Resources.ProviderCatalog.BvT(),
                "config.json"),
            Path.Combine(
                AppContext.BaseDirectory,
                Resources.ProviderCatalog.asm(),
                "WELVORO_Workers",
                remoteWorkerName,
                Resources.ProviderCatalog.BvT(),
                "config.json"),
            Path.Combine(AppContext.BaseDirectory, "WELVORO_Workers", remoteWorkerName, "config.json"),
            Path.Combine(
                AppContext.BaseDirectory,
                Resources.ProviderCatalog.BvW(),
                remoteWorkerName,
                "WELVORO_Workers",
                "config.json")
        };

        // Returns null when no candidate exists; callers treat that as a failed deployment step.
        return candidates.FirstOrDefault(File.Exists);
    }

    #endregion

    #region SSH Connection Helpers

    /// <summary>
    /// A configured worker with both SshHost and SshUser wins outright, and the SSH config file is
    /// then not read. If either value is blank, the file is parsed instead.
    /// </summary>
    internal SshConnectionInfo? ResolveSshConnection(string workerName, string? sshConfigPath = null)
    {
        var remoteWorkerConfig = configuration.RemoteWorkers?.FirstOrDefault(w =>
            string.Equals(w.Name, workerName, StringComparison.OrdinalIgnoreCase));

        if (remoteWorkerConfig is not null &&
            !string.IsNullOrWhiteSpace(remoteWorkerConfig.SshHost) &&
            !string.IsNullOrWhiteSpace(remoteWorkerConfig.SshUser))
        {
            return new SshConnectionInfo
            {
                Host = remoteWorkerConfig.SshHost!,
                User = remoteWorkerConfig.SshUser!,
                IdentityFile = NormalizeIdentityFilePath(remoteWorkerConfig.SshKeyPath)
            };
        }

        // With no explicit path, the per-user ~/.ssh/config is read; a missing file returns null
        // without logging.
        var configPath = sshConfigPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".ssh",
            "config");

        if (!File.Exists(configPath))
            return null;

        try
        {
            var lines = File.ReadAllLines(configPath);
            string? currentHost = null;
            string? hostName = null;
            string? user = null;
            string? identityFile = null;

            // Parses the file as a series of blocks. Each "Host " line closes the previous block,
            // and that block is returned if its pattern matches the worker and it had a HostName.
            // The first matching block is used.
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                // "HostName " does not pass this check, because its fifth character is 'N' rather
                // than a space. That is why block starts and HostName lines can be told apart by
                // prefix.
                if (line.StartsWith("Host ", StringComparison.OrdinalIgnoreCase))
                {
                    if (MatchesHostPattern(currentHost, workerName) && hostName is not null)
                    {
                        // User falls back to the local account name when the block has no User
                        // line; IdentityFile goes through the same normalization as configured key
                        // paths.
                        return new SshConnectionInfo
                        {
                            Host = hostName,
                            User = user ?? Environment.UserName,
                            IdentityFile = NormalizeIdentityFilePath(identityFile)
                        };
                    }

                    // "Host build-01" becomes "build-01". The per-block values are reset so
                    // nothing leaks from the previous block into this one.
                    currentHost = line[5..].Trim();
                    hostName = null;
                    user = null;
                    identityFile = null;
                    continue;
                }

                if (line.StartsWith("HostName ", StringComparison.OrdinalIgnoreCase))
                    hostName = line[9..].Trim();
                else if (line.StartsWith("User ", StringComparison.OrdinalIgnoreCase))
                    user = line[5..].Trim();
                else if (line.StartsWith("IdentityFile ", StringComparison.OrdinalIgnoreCase))
                    identityFile = line[13..].Trim();
            }

            // The last block in the file has no following "Host " line to close it, so it is
            // checked here after the loop.
            if (MatchesHostPattern(currentHost, workerName) && hostName is not null)
            {
                return new SshConnectionInfo
                {
                    Host = hostName,
                    User = user ?? Environment.UserName,
                    IdentityFile = NormalizeIdentityFilePath(identityFile)
                };
            }
        }
        catch (Exception ex)
        {
            // Any read or parse error is logged and turned into null, the same result as no match.
            logger.LogWarning(ex, "Failed to parse SSH config");
        }

        return null;
    }

    #endregion

    /// <inheritdoc cref="IWorkerHostOperationsService.RegisterAsync"/>
    public Task<WorkerOperationResult> RegisterAsync(
        string workerName,
        string? executablePath = null,
        CancellationToken cancellationToken = default)
        => WorkerBladeInstallBridge.RegisterAsync(professionalGate, workerName, executablePath, cancellationToken);

    /// <inheritdoc cref="IWorkerHostOperationsService.UnregisterAsync"/>
    public Task<WorkerOperationResult> UnregisterAsync(
        string workerName,
        string? executablePath = null,
        CancellationToken cancellationToken = default)
        => WorkerBladeInstallBridge.UnregisterAsync(professionalGate, workerName, executablePath, cancellationToken);

    #region File Copy & Deployment

    /// <summary>
    /// Makes sure the template config sits at the fixed profile location for this worker and
    /// returns that path in the success message.
    /// </summary>
    private WorkerOperationResult CopyLocalTemplateConfigToProfile(string remoteWorkerName)
    {
        var profileConfigPath = Path.Combine(
            profilesRoot,
            Resources.ProviderCatalog.asm(),
            "WELVORO_Workers",
            remoteWorkerName,
            Resources.ProviderCatalog.BvT(),
            "config.json");

        var sourceConfigPath = ResolveDeployTemplateConfigPath(remoteWorkerName);
        if (sourceConfigPath is null)
        {
            return WorkerOperationResult.Failure(
                Resources.ProviderCatalog.BvU() + remoteWorkerName + Resources.ProviderCatalog.Bvu());
        }

        // Compares full paths ignoring case; when the resolved source already is the profile file,
        // copying it onto itself is skipped.
        if (!string.Equals(
                Path.GetFullPath(sourceConfigPath),
                Path.GetFullPath(profileConfigPath),
                StringComparison.OrdinalIgnoreCase))
        {
            // Creates the profile folder tree if needed; an existing file there is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(profileConfigPath)!);
            File.Copy(sourceConfigPath, profileConfigPath, overwrite: true);
        }

        return WorkerOperationResult.Success(Resources.ProviderCatalog.BvV() + profileConfigPath);
    }

    private async Task<WorkerOperationResult> RunWorkerScriptAsync(
        string host,
        string user,
        string keyPath,
        CancellationToken cancellationToken)
    {
        try
        {
            // The script path is built under profilesRoot from catalog segments; a missing script
            // fails before any process starts.
            var scriptPath = Path.Combine(
                profilesRoot,
                Resources.ProviderCatalog.BWR(),
                Resources.ProviderCatalog.BVO(),
                Resources.ProviderCatalog.ERb());

            if (!File.Exists(scriptPath))
                return WorkerOperationResult.Failure(Resources.ProviderCatalog.ERC() + scriptPath);

            var startInfo = new ProcessStartInfo
            {
                FileName = Resources.ProviderCatalog.DQz(),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // ArgumentList passes each value as its own argument, so host, user and key path need
            // no manual quoting even when they contain spaces.
            startInfo.ArgumentList.Add(Resources.ProviderCatalog.aIx());
            startInfo.ArgumentList.Add(scriptPath);
            startInfo.ArgumentList.Add(Resources.ProviderCatalog.ERc());
            startInfo.ArgumentList.Add(Resources.ProviderCatalog.BvT());
            startInfo.ArgumentList.Add(Resources.ProviderCatalog.ERD());
            startInfo.ArgumentList.Add(host);
            startInfo.ArgumentList.Add(Resources.ProviderCatalog.ERd());
            startInfo.ArgumentList.Add(Resources.ProviderCatalog.NU());
            startInfo.ArgumentList.Add(Resources.ProviderCatalog.ERE() + user);
            startInfo.ArgumentList.Add(Resources.ProviderCatalog.ERe());
            startInfo.ArgumentList.Add(keyPath);
            startInfo.ArgumentList.Add(Resources.ProviderCatalog.ERF());
            startInfo.ArgumentList.Add(Resources.ProviderCatalog.dMk());

            using var process = Process.Start(startInfo);
            if (process is null)
                return WorkerOperationResult.Failure(Resources.ProviderCatalog.ERf());

            // Both streams are drained at the same time, before waiting for exit, so the child
            // cannot stall on a full output pipe.
            var standardOutputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var standardErrorTask = process.StandardError.ReadToEndAsync(cancellationToken);

            await process.WaitForExitAsync(cancellationToken);

            // Only the exit code decides success; on failure the stderr text is appended to the
            // message, and stdout is never used.
            if (process.ExitCode != 0)
            {
                var standardError = await standardErrorTask;
                return WorkerOperationResult.Failure(Resources.ProviderCatalog.ERG() + standardError);
            }

            return WorkerOperationResult.Success(Resources.ProviderCatalog.ERg());
        }
        catch (Exception ex)
        {
            // Every exception is turned into a failure result, including cancellation during the
            // wait.
            return WorkerOperationResult.Failure(Resources.ProviderCatalog.ERH() + ex.Message);
        }
    }

    #endregion

    #region Start/Stop/Status/Diagnostics/Telemetry

    /// <summary>
    /// The remote path is the caller's executablePath when given; otherwise it is derived from the
    /// detected platform and architecture.
    /// </summary>
    public async Task<WorkerOperationResult> StartAsync(
        string remoteWorkerName,
        string? executablePath = null,
        CancellationToken cancellationToken = default)
    {
        var platform = DetectHostPlatform(remoteWorkerName);
        var architecture = DetectHostArchitecture(remoteWorkerName, platform);
        var remotePath = executablePath ?? GetRemoteExePath(platform, architecture);

        var workerConfig = configuration.RemoteWorkers?.FirstOrDefault(w =>
            string.Equals(w.Name, remoteWorkerName, StringComparison.OrdinalIgnoreCase));

        var client = workerClientFactory.CreateClient(remoteWorkerName, true);

        if (platform == WorkerHostPlatform.Windows)
        {
            // On Windows, the service-control start result is not used. Any running WELVORO.Api is
            // then killed over SSH, and the start always goes through the client.
            await SendServiceControlOrNullAsync(
                    remoteWorkerName,
                    workerConfig,
                    client,
                    false,
                    cancellationToken)
                .ConfigureAwait(false);

            // The kill and the 1.5 s pause run only when SSH details resolve; without them the
            // client start is sent straight away.
            var killSsh = ResolveSshConnection(remoteWorkerName);
            if (killSsh is not null)
            {
                await SshDeployClient.KillRemoteProcessAsync(killSsh, "WELVORO.Api", cancellationToken).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(1.5), cancellationToken).ConfigureAwait(false);
            }
        }

        return await client.StartAsync(remotePath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// On Windows a successful service stop ends the call. Otherwise a process kill over SSH is
    /// tried, and then a client stop is sent. Other platforms go straight to the client stop.
    /// </summary>
    public async Task<WorkerOperationResult> StopAsync(
        string remoteWorkerName,
        CancellationToken cancellationToken = default)
    {
        var platform = DetectHostPlatform(remoteWorkerName);

        var workerConfig = configuration.RemoteWorkers?.FirstOrDefault(w =>
            string.Equals(w.Name, remoteWorkerName, StringComparison.OrdinalIgnoreCase));

        var client = workerClientFactory.CreateClient(remoteWorkerName, true);

        if (platform == WorkerHostPlatform.Windows)
        {
            var serviceResult = await SendServiceControlOrNullAsync(
                    remoteWorkerName,
                    workerConfig,
                    client,
                    true,
                    cancellationToken)
                .ConfigureAwait(false);

            if (serviceResult is { IsSuccess: true })
                return serviceResult;

            var killSsh = ResolveSshConnection(remoteWorkerName);
            if (killSsh is not null)
                await SshDeployClient.KillRemoteProcessAsync(killSsh, "WELVORO.Api", cancellationToken).ConfigureAwait(false);
        }

        return await client.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the result only when it succeeded, and null for a failed result or a "no control
    /// channel" error, so callers can treat null as "try another way". Other exceptions propagate.
    /// </summary>
    private async Task<WorkerOperationResult?> SendServiceControlOrNullAsync(
        string remoteWorkerName,
        RemoteWorkerConfiguration? workerConfig,
        RemoteWorkerClient client,
        bool stop,
        CancellationToken cancellationToken)
    {
        try
        {
            // With no worker config the policy is Optional. Only a Required policy makes the call
            // wait on the service operation.
            var policy = workerConfig?.ServiceInstall ?? ServiceInstallPolicy.Optional;
            var wait = policy == ServiceInstallPolicy.Required;
            var result = stop
                ? await client.StopWindowsServiceAsync(cancellationToken, wait).ConfigureAwait(false)
                : await client.StartWindowsServiceAsync(cancellationToken, wait).ConfigureAwait(false);

            return result.IsSuccess ? result : null;
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("no control channel", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
    }

    /// <summary>
    /// Runs each check as a blocking SSH command in sequence. Existence flags are set by searching
    /// command output for one shared catalog marker, not by exit status, except for the directory
    /// listing.
    /// </summary>
    private WorkerDiagnosticsResult CollectSshDiagnostics(
        SshClient sshClient,
        RemoteWorkerConfiguration workerConfig,
        WorkerHostPlatform platform)
    {
        var result = new WorkerDiagnosticsResult();

        var listing = sshClient.RunCommand(Resources.ProviderCatalog.BVh());
        result.DirectoryListing = FormatCommandOutput(listing);
        result.DirectoryExists = listing.ExitStatus == 0;

        var exeCheck = sshClient.RunCommand(BuildExeCheckCommand());
        result.ExeExists = exeCheck.Result.Contains(Resources.ProviderCatalog.BVH(), StringComparison.OrdinalIgnoreCase);
        var configCheck = sshClient.RunCommand(Resources.ProviderCatalog.BVI());
        result.ConfigExists = configCheck.Result.Contains(Resources.ProviderCatalog.BVH(), StringComparison.OrdinalIgnoreCase);

        // The config content is read only after the existence check found the marker; otherwise
        // ConfigContent stays unset.
        if (result.ConfigExists)
        {
            var configRead = sshClient.RunCommand(Resources.ProviderCatalog.BVi());
            result.ConfigContent = configRead.Result;
        }

        var dataFolder = GetRemoteDataFolder(workerConfig, platform);
        // The data folder path is quoted for the remote shell before being placed between the
        // catalog prefix and suffix.
        var dataFolderCheck = sshClient.RunCommand(
            Resources.ProviderCatalog.BVJ() + QuoteForShell(dataFolder) + Resources.ProviderCatalog.BVj());
        result.DataFolderExists = dataFolderCheck.Result.Contains(Resources.ProviderCatalog.BVH(), StringComparison.OrdinalIgnoreCase);

        var runtimeCheck = sshClient.RunCommand(BuildRuntimeCheckCommand(null));
        if (runtimeCheck.ExitStatus == 0 && !string.IsNullOrWhiteSpace(runtimeCheck.Result))
            result.TestRunResult = Resources.ProviderCatalog.BVK() + runtimeCheck.Result.Trim();

        // The test run and the reads of its stdout and stderr happen only when the executable was
        // found; a final command then runs and its output is discarded.
        if (result.ExeExists)
        {
            var testCommand = BuildTestRunCommand();
            var testRun = sshClient.RunCommand(WrapTestRunCommand(testCommand));
            result.TestRunResult = FormatCommandOutput(testRun);

            var standardOutput = sshClient.RunCommand(Resources.ProviderCatalog.BVk());
            result.TestRunStdout = standardOutput.Result;

            var standardError = sshClient.RunCommand(Resources.ProviderCatalog.BVL());
            result.TestRunStderr = standardError.Result;

            sshClient.RunCommand(Resources.ProviderCatalog.BVl());
        }
        else
        {
            result.TestRunResult = Resources.ProviderCatalog.BVM();
        }

        // The event log field holds only the platform name and fixed catalog text; no remote log
        // is read.
        result.EventLogEntries = $"{platform}{Resources.ProviderCatalog.BVm()}";
        // Success is set whatever the individual checks found; the per-check flags carry the
        // findings.
        result.Success = true;
        return result;
    }

    /// <summary>
    /// Always returns a failure, used to block an operation on a busy worker. At most five active
    /// jobs are described, while the message still reports the full ActiveJobCount, for example 8
    /// jobs with 5 listed.
    /// </summary>
    internal static WorkerOperationResult SummarizeTelemetry(
        string remoteWorkerName,
        string displayName,
        WorkerTelemetryResponse telemetry)
    {
        var activeJobs = telemetry.Jobs
            .Where(IsActiveJob)
            .Take(5)
            .Select(DescribeJob)
            .ToArray();

        // With no active jobs in the list, the job section is left out entirely rather than shown
        // empty.
        var jobList = activeJobs.Length == 0
            ? string.Empty
            : Resources.ProviderCatalog.Bvm() + string.Join(Resources.ProviderCatalog.BC(), activeJobs) + Resources.ProviderCatalog.Bc();

        return WorkerOperationResult.Failure(
            $"{Resources.ProviderCatalog.BvN()}{displayName}{Resources.ProviderCatalog.Bvn()}{remoteWorkerName}{Resources.ProviderCatalog.BvO()}{telemetry.ActiveJobCount}{Resources.ProviderCatalog.Bvo()}{jobList}");
    }

    /// <summary>
    /// Returns null when the worker is idle, has no client, or is unreachable. It returns a failure
    /// when telemetry shows active jobs, or when telemetry is missing but a ping still succeeds.
    /// </summary>
    private async Task<WorkerOperationResult?> CheckWorkerIdleAsync(
        string remoteWorkerName,
        CancellationToken cancellationToken,
        string displayName)
    {
        using var client = workerClientFactory.CreateClient(remoteWorkerName, true);
        if (client is null)
            return null;

        var telemetry = await client.GetWorkerTelemetryAsync(cancellationToken);
        if (telemetry is not null)
        {
            // Telemetry is trusted when present: zero active jobs means idle, and no ping is made.
            return telemetry.ActiveJobCount > 0
                ? SummarizeTelemetry(remoteWorkerName, displayName, telemetry)
                : null;
        }

        // Without telemetry a healthy ping is treated as "may be busy" and blocks, while an
        // unhealthy ping lets the caller go ahead.
        var (healthy, _) = await client.PingAsync(cancellationToken);
        return healthy
            ? WorkerOperationResult.Failure(
                $"{Resources.ProviderCatalog.BvN()}{displayName}{Resources.ProviderCatalog.Bvn()}{remoteWorkerName}{Resources.ProviderCatalog.ErV()}")
            : null;
    }

    #endregion
}
