/*
 * Runs a Docker-hosted backtest as a child process and turns its HTML report into a JSON report.
 * RunAsync starts the docker client with the caller's arguments and reads both output streams at
 * once. It then polls until the client exits, the deadline passes or the caller cancels. After a
 * zero exit it checks that the HTML report holds extractable JSON before writing the JSON file. If
 * RunAsync leaves while the client is still running, StopDockerClientAsync stops the named
 * container and then kills the client's process tree. FormatFailure turns the captured output into
 * error messages.
 */
using System.Diagnostics;
using System.Text.Json;

namespace WELVORO.CTrader.Backtesting;

public static class CTraderDockerBacktestProcess
{
    /// <summary>
    /// Upper bound on the `docker stop` helper process; after this it is killed and a
    /// TimeoutException is raised.
    /// </summary>
    private static readonly TimeSpan ContainerStopTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// How long to wait for the docker client to exit after it has been killed.
    /// </summary>
    private static readonly TimeSpan ProcessDrainTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// How long to wait for both output readers to finish once a process has exited.
    /// </summary>
    private static readonly TimeSpan OutputDrainTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Returns absolute paths to the JSON and HTML reports plus the captured output. It throws if
    /// the exit code is non-zero, the report is missing or unparsable, the deadline passes, or the
    /// token is cancelled.
    /// </summary>
    public static async Task<CTraderDockerBacktestProcessResult> RunAsync(
        string dockerExecutable,
        IReadOnlyList<string> dockerArguments,
        string containerName,
        string nativeHtmlReportPath,
        string reportJsonPath,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dockerExecutable);
        ArgumentNullException.ThrowIfNull(dockerArguments);
        ArgumentException.ThrowIfNullOrWhiteSpace(containerName);
        ArgumentException.ThrowIfNullOrWhiteSpace(nativeHtmlReportPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(reportJsonPath);
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = dockerExecutable,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            },
        };
        foreach (var argument in dockerArguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        if (!process.Start())
        {
            throw new InvalidOperationException("Docker process could not be started.");
        }

        // Both streams are drained from the start so a full pipe buffer cannot stall the client
        // while it is still running.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        // The deadline uses the wall clock and is checked every 250 ms, so exit or timeout is
        // noticed up to about 250 ms late. A 10-minute timeout means roughly 2400 polls.
        var deadline = DateTime.UtcNow + timeout;
        Exception? primaryFailure = null;
        try
        {
            try
            {
                while (DateTime.UtcNow < deadline)
                {
                    // Cancellation is seen here or inside Task.Delay below; either way it leaves
                    // the client running, so the finally block stops it.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (process.HasExited)
                    {
                        var (stdout, stderr) = await WaitForOutputTasksAsync(stdoutTask, stderrTask).ConfigureAwait(false);
                        if (process.ExitCode != 0)
                        {
                            throw new InvalidOperationException(FormatFailure(
                                process.ExitCode,
                                stdout,
                                stderr));
                        }

                        // A zero exit code alone is not taken as success. A missing HTML report,
                        // or one without extractable JSON, fails with the same formatted output.
                        if (!HasMaterializedJsonReport(nativeHtmlReportPath))
                        {
                            throw new InvalidOperationException(FormatFailure(
                                process.ExitCode,
                                stdout,
                                stderr));
                        }

                        await CTraderBacktestReportArtifact
                            .MaterializeJsonAsync(nativeHtmlReportPath, reportJsonPath, cancellationToken)
                            .ConfigureAwait(false);
                        // Both paths are made absolute against the current working directory
                        // before being returned.
                        return new CTraderDockerBacktestProcessResult(
                            Path.GetFullPath(reportJsonPath),
                            CTraderDockerReportSource.EmbeddedHtml,
                            Path.GetFullPath(nativeHtmlReportPath),
                            stdout,
                            stderr);
                    }

                    await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                }

                // This is reached only when the deadline passes with the client still running. The
                // message rounds the timeout, so 90.4 seconds reads "90".
                throw new TimeoutException($"The Docker backtest timed out after {timeout.TotalSeconds:0} seconds.");
            }
            catch (Exception exception)
            {
                // The exception is kept so that the finally block can attach cleanup errors to it
                // while the original is rethrown unchanged.
                primaryFailure = exception;
                throw;
            }
        }
        finally
        {
            // After a normal exit, including a non-zero one, nothing is stopped. Only timeout,
            // cancellation or an unexpected error with a live client leads to cleanup.
            if (!process.HasExited)
            {
                try
                {
                    await StopDockerClientAsync(dockerExecutable, containerName, process).ConfigureAwait(false);
                }
                catch (Exception cleanupError) when (primaryFailure is not null)
                {
                    // A cleanup error is stored under "docker-drain" so the primary exception
                    // keeps its type. Without a primary failure, the filter lets the cleanup error
                    // propagate.
                    primaryFailure.Data["docker-drain"] = cleanupError.ToString();
                }
            }
        }
    }

    /// <summary>
    /// Returns true only when the file exists and embedded JSON extraction succeeds. I/O,
    /// invalid-data and JSON errors become false, while other exception types propagate.
    /// </summary>
    private static bool HasMaterializedJsonReport(string htmlReportPath)
    {
        if (!File.Exists(htmlReportPath))
        {
            return false;
        }

        try
        {
            CTraderBacktestReportArtifact.ExtractJson(File.ReadAllText(htmlReportPath));
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (InvalidDataException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs `docker stop` on the container first, then kills the client. Each phase records its own
    /// failure, so the kill still runs when the stop fails.
    /// </summary>
    private static async Task StopDockerClientAsync(
        string dockerExecutable,
        string containerName,
        Process process)
    {
        Exception? stopFailure = null;
        try
        {
            using var stop = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = dockerExecutable,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
            };
            stop.StartInfo.ArgumentList.Add("stop");
            // `--time=0` removes the grace period, so docker kills the container without waiting.
            stop.StartInfo.ArgumentList.Add("--time=0");
            stop.StartInfo.ArgumentList.Add(containerName);
            if (!stop.Start())
            {
                throw new InvalidOperationException("Docker stop process could not be started.");
            }

            var stdoutTask = stop.StandardOutput.ReadToEndAsync();
            var stderrTask = stop.StandardError.ReadToEndAsync();
            using (var stopTimeout = new CancellationTokenSource(ContainerStopTimeout))
            {
                try
                {
                    await stop.WaitForExitAsync(stopTimeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stopTimeout.IsCancellationRequested)
                {
                    // The helper's whole process tree is killed so that a hung `docker stop` does
                    // not outlive this method.
                    if (!stop.HasExited)
                    {
                        stop.Kill(true);
                    }

                    throw new TimeoutException(
                        $"Failed to stop Docker container {containerName}: docker stop did not exit within {ContainerStopTimeout.TotalSeconds:0} seconds.");
                }
            }

            // The helper's output is read only to build a message if it exits with a non-zero
            // code.
            var (stdout, stderr) = await WaitForOutputTasksAsync(stdoutTask, stderrTask).ConfigureAwait(false);
            if (stop.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    "Failed to stop Docker container " + containerName + ": " + FormatFailure(stop.ExitCode, stdout, stderr));
            }
        }
        catch (Exception exception)
        {
            stopFailure = exception;
        }

        Exception? killFailure = null;
        try
        {
            if (!process.HasExited)
            {
                // Kill(true) also ends any children of the docker client.
                process.Kill(true);
            }
        }
        catch (Exception exception)
        {
            killFailure = exception;
        }

        // A kill is not instant, so this waits a bounded time. A timeout here replaces any earlier
        // kill error.
        if (!process.HasExited)
        {
            using var exitTimeout = new CancellationTokenSource(ProcessDrainTimeout);
            try
            {
                await process.WaitForExitAsync(exitTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (exitTimeout.IsCancellationRequested)
            {
                killFailure = new TimeoutException(
                    $"The Docker client did not exit within {ProcessDrainTimeout.TotalSeconds:0} seconds after being killed.");
            }
        }

        // When both phases fail, both errors are reported together; otherwise the single failure
        // is rethrown.
        if (stopFailure is not null && killFailure is not null)
        {
            throw new AggregateException(stopFailure, killFailure);
        }

        if (stopFailure is not null)
        {
            throw stopFailure;
        }

        if (killFailure is not null)
        {
            throw killFailure;
        }
    }

    /// <summary>
    /// Waits up to OutputDrainTimeout for both readers. On timeout it keeps whichever text finished
    /// and uses empty text for the other. Any other failure, such as a faulted reader, yields two
    /// empty strings.
    /// </summary>
    private static async Task<(string Stdout, string Stderr)> WaitForOutputTasksAsync(
        Task<string> stdoutTask,
        Task<string> stderrTask)
    {
        try
        {
            await Task.WhenAll(stdoutTask, stderrTask)
                .WaitAsync(OutputDrainTimeout)
                .ConfigureAwait(false);
            return (stdoutTask.Result, stderrTask.Result);
        }
        catch (TimeoutException)
        {
            return (
                stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result : string.Empty,
                stderrTask.IsCompletedSuccessfully ? stderrTask.Result : string.Empty);
        }
        catch
        {
            return (string.Empty, string.Empty);
        }
    }

    private static string FormatFailure(int exitCode, string stdout, string stderr)
    {
        // Standard error is preferred, and standard output is used only when stderr is blank or
        // whitespace.
        var output = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
        var combined = string.Join(
            Environment.NewLine,
            output
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .TakeLast(20));
        // If no text is left, only the code is shown, for example "Docker exited with code 1."
        return string.IsNullOrWhiteSpace(combined)
            ? $"Docker exited with code {exitCode}."
            : $"Docker exited with code {exitCode}: {Environment.NewLine}{combined}";
    }
}
