namespace WELVORO.Api.Models;

/// <summary>
/// What an SSH diagnosis of a worker host found: its folder, executable, configuration, data
/// folder and a test run of the executable.
/// </summary>
public sealed class WorkerDiagnosticsResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public bool DirectoryExists { get; set; }
    public string? DirectoryListing { get; set; }
    public bool ExeExists { get; set; }
    public bool ConfigExists { get; set; }
    public string? ConfigContent { get; set; }
    public bool DataFolderExists { get; set; }
    public string? TestRunResult { get; set; }
    public string? TestRunStdout { get; set; }
    public string? TestRunStderr { get; set; }
    public string? EventLogEntries { get; set; }
}
