/*
 * Extends the worker management service with the operations that edit the configured worker list
 * and that reach a worker's host over SSH. Add and remove change configuration.RemoteWorkers under
 * workersGate and rewrite the whole saved list after each change. Remove (for an enabled worker),
 * restart and deploy first ask CheckWorkerIdleAsync, and return its result when it reports one.
 * Diagnostics and log reads resolve an SSH connection by worker name, then connect and run shell
 * commands on a pool thread, where any exception becomes the result's Error. The private helpers
 * build the remote paths and shell commands those operations use.
 */
using System.Text.Json;
using Renci.SshNet;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

public sealed partial class WorkerManagementService
{
    /// <summary>
    /// Passed to CheckWorkerIdleAsync by remove, restart and deploy respectively.
    /// </summary>
    private const string ActiveJobNameRemove = "removed";
    private const string ActiveJobNameRestart = "restarted";
    private const string ActiveJobNameDeploy = "redeployed";

    /// <summary>
    /// Held while the worker list is changed and written, so each change and its save happen
    /// together.
    /// </summary>
    private readonly object workersGate = new();

    /// <summary>
    /// Adds a worker to the configured list and saves the list to <see cref="CustomerWorkersFileName"/>
    /// in the customer data folder, where <see cref="ApplyCustomerSavedWorkers"/> reads it at the
    /// next start. A name already configured (in any case) is a conflict.
    /// </summary>
    public Task<WorkerOperationResult> AddWorkerAsync(RemoteWorkerConfiguration worker)
    {
        var name = worker.Name.Trim();
        // A trimmed absolute http or https address passes; an ftp address or a relative one is
        // refused before the lock is taken.
        if (!Uri.TryCreate(worker.Url.Trim(), UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
            return Task.FromResult(WorkerOperationResult.Failure($"Worker URL '{worker.Url}' is not an http or https address."));

        lock (workersGate)
        {
            // Creates the list when the configuration has none, so the first added worker starts
            // it.
            var workers = configuration.RemoteWorkers ??= [];
            // FindWorker trims and ignores case, so adding "Alpha" conflicts with an existing
            // "alpha".
            if (FindWorker(name) is not null)
                return Task.FromResult(WorkerOperationResult.Conflict($"Worker '{name}' is already configured."));
            worker.Name = name;
            worker.Url = url.ToString();
            workers.Add(worker);
            // Writes the whole list, replacing the file, while the lock is still held.
            SaveCustomerWorkers(workers);
        }

        logger.LogInformation("Worker {WorkerName} added at {Url}", name, worker.Url);
        return Task.FromResult(WorkerOperationResult.Success($"Worker '{name}' added."));
    }

    /// <summary>Removes a configured worker unless it is running jobs; the saved list follows.</summary>
    public async Task<WorkerOperationResult> RemoveWorkerAsync(string workerId, CancellationToken cancellationToken)
    {
        // The lookup is by worker name: FindWorker compares the given text with each Name.
        var worker = FindWorker(workerId);
        if (worker is null)
            return WorkerOperationResult.Failure($"Worker '{workerId}' is not configured.");

        // A disabled worker is removed without the idle check.
        if (worker.Enabled && await CheckWorkerIdleAsync(worker.Name, cancellationToken, ActiveJobNameRemove).ConfigureAwait(false) is { } busy)
            return busy;

        lock (workersGate)
        {
            // Removes the same instance FindWorker returned; the list is non-null here because
            // that lookup found the worker in it.
            configuration.RemoteWorkers!.Remove(worker);
            SaveCustomerWorkers(configuration.RemoteWorkers);
        }

        return WorkerOperationResult.Success($"Worker '{worker.Name}' removed.");
    }

    /// <summary>Stops and starts an idle worker's process.</summary>
    public async Task<WorkerOperationResult> RestartWorkerAsync(string workerId, CancellationToken cancellationToken = default)
    {
        if (FindWorker(workerId) is not { } worker)
            return WorkerOperationResult.Failure($"Worker '{workerId}' is not configured.");
        if (await CheckWorkerIdleAsync(worker.Name, cancellationToken, ActiveJobNameRestart).ConfigureAwait(false) is { } busy)
            return busy;

        // The stop result is only logged, so a failed stop does not keep the start from running.
        var stopped = await StopAsync(worker.Name, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Worker {WorkerName} stop before restart: {Message}", worker.Name, stopped.Message);
        return await StartAsync(worker.Name, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Copies the worker's template configuration into its profile and runs the deploy script over SSH.</summary>
    public async Task<WorkerOperationResult> DeployToWorkerAsync(string workerId, string? sshConfigPath, CancellationToken cancellationToken = default)
    {
        if (FindWorker(workerId) is not { } worker)
            return WorkerOperationResult.Failure($"Worker '{workerId}' is not configured.");
        if (await CheckWorkerIdleAsync(worker.Name, cancellationToken, ActiveJobNameDeploy).ConfigureAwait(false) is { } busy)
            return busy;

        // The template is copied before SSH is resolved, so a worker without SSH settings still
        // has its profile updated when the deploy fails.
        var copied = CopyLocalTemplateConfigToProfile(worker.Name);
        if (!copied.IsSuccess)
            return copied;

        if (ResolveSshConnection(worker.Name, sshConfigPath) is not { } ssh)
            return WorkerOperationResult.Failure($"Worker '{worker.Name}' has no SSH host and user (settings or ~/.ssh/config).");
        // A connection without an identity file passes an empty string to the script runner.
        return await RunWorkerScriptAsync(ssh.Host, ssh.User, ssh.IdentityFile ?? string.Empty, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Checks the worker's folder, build, configuration, data folder and a test run over SSH.</summary>
    public Task<WorkerDiagnosticsResult> DiagnoseWorkerAsync(string workerId)
    {
        if (FindWorker(workerId) is not { } worker)
            return Task.FromResult(new WorkerDiagnosticsResult { Error = $"Worker '{workerId}' is not configured." });
        if (ResolveSshConnection(worker.Name) is not { } ssh)
            return Task.FromResult(new WorkerDiagnosticsResult { Error = $"Worker '{worker.Name}' has no SSH host and user (settings or ~/.ssh/config)." });

        // Moves the blocking SSH connect and commands off the caller's thread; the try turns every
        // exception, including a failed connection, into Error, so the task itself does not fault.
        return Task.Run(() =>
        {
            try
            {
                using var client = SshDeployClient.Connect(ssh);
                // The detected platform chooses the Windows or Linux paths the checks use.
                return CollectSshDiagnostics(client, worker, DetectHostPlatform(worker.Name));
            }
            catch (Exception ex)
            {
                return new WorkerDiagnosticsResult { Error = ex.Message };
            }
        });
    }

    /// <summary>The last lines of the worker's logs in its data folder, read over SSH.</summary>
    public Task<WorkerLogsResult> GetWorkerLogsAsync(string workerName, int limit)
    {
        if (FindWorker(workerName) is not { } worker)
            return Task.FromResult(new WorkerLogsResult { Error = $"Worker '{workerName}' is not configured." });
        if (ResolveSshConnection(worker.Name) is not { } ssh)
            return Task.FromResult(new WorkerLogsResult { Error = $"Worker '{worker.Name}' has no SSH host and user (settings or ~/.ssh/config)." });

        var logsFolder = GetRemoteDataFolder(worker, DetectHostPlatform(worker.Name)) + "/logs";
        return Task.Run(() =>
        {
            try
            {
                using var client = SshDeployClient.Connect(ssh);
                // The limit is clamped to at least one, so 0 or -5 reads one line per file; -q
                // drops the per-file headers, and the glob stays outside the quotes so the remote
                // shell expands it.
                var tail = client.RunCommand($"tail -q -n {Math.Max(1, limit)} {QuoteForShell(logsFolder)}/*");
                // A nonzero exit, such as when the folder holds no files, gives Error with the
                // exit status and output; otherwise the output is split on newlines with blank
                // lines dropped.
                return tail.ExitStatus == 0
                    ? new WorkerLogsResult { Success = true, Lines = tail.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries) }
                    : new WorkerLogsResult { Error = FormatCommandOutput(tail) };
            }
            catch (Exception ex)
            {
                return new WorkerLogsResult { Error = ex.Message };
            }
        });
    }

    /// <summary>The ~/.ssh/config entry that lets <see cref="ResolveSshConnection"/> reach the worker by its name.</summary>
    public WorkerSshSetupInfo GetSshSetupInfo(string workerId, string host, string user)
    {
        // For workerId "w1", host "blade" and user "ops", the entry reads Host w1, HostName blade,
        // User ops, IdentityFile ~/.ssh/welvoro_w1, and the command makes an ed25519 key there and
        // copies its .pub file to ops@blade.
        var identityFile = "~/.ssh/welvoro_" + workerId;
        return new WorkerSshSetupInfo(
            workerId,
            host,
            user,
            identityFile,
            $"Host {workerId}\n    HostName {host}\n    User {user}\n    IdentityFile {identityFile}\n",
            $"ssh-keygen -t ed25519 -f {identityFile} && ssh-copy-id -i {identityFile}.pub {user}@{host}");
    }

    /// <summary>
    /// Returns null when no list is configured or no name matches after trimming, in any case.
    /// </summary>
    private RemoteWorkerConfiguration? FindWorker(string workerName) =>
        configuration.RemoteWorkers?.FirstOrDefault(worker =>
            string.Equals(worker.Name, workerName.Trim(), StringComparison.OrdinalIgnoreCase));

    private void SaveCustomerWorkers(List<RemoteWorkerConfiguration> workers)
    {
        var root = Security.CustomerReleaseMode.GetCustomerDataRoot();
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, CustomerWorkersFileName),
            JsonSerializer.Serialize(workers, WelvoroJsonSerializerContext.Default.ListRemoteWorkerConfiguration));
    }

    /// <summary>
    /// Only these six statuses count as running work; a worker whose jobs are in any other status
    /// is idle.
    /// </summary>
    private static bool IsActiveJob(WorkerTelemetryJob job) =>
        job.Status is RemoteJobStatus.Pending or RemoteJobStatus.Submitting or RemoteJobStatus.Queued
            or RemoteJobStatus.WaitingForWorker or RemoteJobStatus.Accepted or RemoteJobStatus.Running;

    private static string DescribeJob(WorkerTelemetryJob job) => $"{job.Kind} {job.Id} ({job.Status})";

    /// <summary>Expands a leading ~ to the user's home folder; blank stays null.</summary>
    private static string? NormalizeIdentityFilePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        // "\"~/.ssh/key\"" loses its quotes and becomes the home folder joined with ".ssh/key";
        // "~bob/key" becomes the home folder joined with "bob/key".
        var trimmed = path.Trim().Trim('"');
        return trimmed.StartsWith('~')
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), trimmed[1..].TrimStart('/', '\\'))
            : trimmed;
    }

    /// <summary>An ssh_config Host line: space-separated patterns with * and ?, a leading ! negating.</summary>
    private static bool MatchesHostPattern(string? hostPatterns, string workerName)
    {
        if (string.IsNullOrWhiteSpace(hostPatterns))
            return false;
        var matched = false;
        // With "blade* !blade-old", "blade-1" matches the first pattern and returns true, while
        // "blade-old" also matches the negated one and returns false at once.
        foreach (var pattern in hostPatterns.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var negated = pattern.StartsWith('!');
            // Escaping first keeps dots and other regex characters literal; only the escaped * and
            // ? are turned back into wildcards.
            var regex = "^" + System.Text.RegularExpressions.Regex.Escape(negated ? pattern[1..] : pattern)
                .Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            if (!System.Text.RegularExpressions.Regex.IsMatch(workerName, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                continue;
            if (negated)
                return false;
            matched = true;
        }
        return matched;
    }

    /// <summary>
    /// Windows uses the deploy folder field, backslashes and the .exe name; Linux uses the service
    /// name as the executable.
    /// </summary>
    private string GetRemoteExePath(WorkerHostPlatform platform, string architecture) =>
        platform == WorkerHostPlatform.Windows
            ? $@"{windowsDeployFolder}\{architecture}\{WindowsApiExeName}"
            : $"{LinuxDeployFolder}/{architecture}/{WelvoroApiServiceName}";

    /// <summary>
    /// A configured RemoteDataRoot wins over the platform default.
    /// </summary>
    private static string GetRemoteDataFolder(RemoteWorkerConfiguration worker, WorkerHostPlatform platform) =>
        !string.IsNullOrWhiteSpace(worker.RemoteDataRoot)
            ? worker.RemoteDataRoot!
            : platform == WorkerHostPlatform.Windows
                ? $@"{WindowsMasterDevFolder}\{WelvoroApiApplicationDataFolderName}"
                : $"{LinuxDeployFolder}/{WelvoroApiApplicationDataFolderName}";

    /// <summary>
    /// POSIX single quotes; an embedded quote is closed, escaped and reopened. A leading ~/ stays
    /// outside the quotes so the remote shell still expands it.
    /// </summary>
    private static string QuoteForShell(string value) =>
        value.StartsWith("~/", StringComparison.Ordinal)
            ? "~/" + QuoteForShell(value[2..])
            : "'" + value.Replace("'", @"'\''") + "'";

    /// <summary>
    /// Output and error text are joined with no separator; TrimEnd drops the trailing newline.
    /// </summary>
    private static string FormatCommandOutput(SshCommand command) =>
        $"exit {command.ExitStatus}: {command.Result}{command.Error}".TrimEnd();

    /// <summary>The deployed build, in the deploy folder or one of its architecture folders.</summary>
    private static string FindDeployedExecutable() =>
        $"ls {LinuxDeployFolder}/{WelvoroApiServiceName} {LinuxDeployFolder}/*/{WelvoroApiServiceName} 2>/dev/null | head -n 1";

    /// <summary>
    /// The echoed marker comes from Resources.ProviderCatalog.BVH() and is printed only when the ls
    /// pipeline found a build.
    /// </summary>
    private string BuildExeCheckCommand() =>
        $"test -n \"$({FindDeployedExecutable()})\" && echo {Resources.ProviderCatalog.BVH()}";

    /// <summary>
    /// With a runtime named, grep exits nonzero when no listed runtime matches.
    /// </summary>
    private static string BuildRuntimeCheckCommand(string? runtime) =>
        runtime is null ? "dotnet --list-runtimes" : "dotnet --list-runtimes | grep " + QuoteForShell(runtime);

    /// <summary>
    /// Port 0 lets the OS pick a free port, bound to loopback only.
    /// </summary>
    private static string BuildTestRunCommand() => $"\"$({FindDeployedExecutable()})\" --urls http://127.0.0.1:0";

    /// <summary>Runs the test for ten seconds at most, whatever it prints.</summary>
    private static string WrapTestRunCommand(string command) => "timeout 10 " + command + "; echo exit $?";
}

/// <summary>The tail of a worker's logs, or the reason it could not be read.</summary>
public sealed class WorkerLogsResult
{
    /// <summary>
    /// Success is false unless set, and Lines is an empty list, not null, when no lines were read.
    /// </summary>
    public bool Success { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<string> Lines { get; init; } = [];
}

/// <summary>What to add to ~/.ssh/config, and how to make and install the key, to reach a worker by its name.</summary>
public sealed record WorkerSshSetupInfo(string WorkerName, string Host, string User, string IdentityFile, string SshConfigEntry, string KeySetupCommand);
