namespace WELVORO.Core.Configuration;

public sealed class RemoteWorkerConfiguration
{
    /// <summary>
    /// Name and Url default to empty, never null, so emptiness is the unset case.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string? AccessTokenFilePath { get; set; }

    public string? Description { get; set; }

    public bool Enabled { get; set; } = true;

    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Null leaves the cap unset; otherwise a count of bytes.
    /// </summary>
    public long? MaximumBacktestArtifactBytes { get; set; }

    public bool SkipAlgorithmSync { get; set; }

    public string? Platform { get; set; }

    public string? Architecture { get; set; }

    public string? LifecycleMode { get; set; }

    public string? SshHost { get; set; }

    public string? SshUser { get; set; }

    public string? SshKeyPath { get; set; }

    public string? RemoteDataRoot { get; set; }
}
