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

    /// <summary>The folder the worker's build is deployed to on its host; null leaves the platform's default.</summary>
    public string? WorkingDirectory { get; set; }

    /// <summary>Whether the worker runs as an installed service; null counts as <see cref="ServiceInstallPolicy.Optional"/>.</summary>
    public ServiceInstallPolicy? ServiceInstall { get; set; }
}

/// <summary>How a worker's service control is used: tried when present, or waited for.</summary>
public enum ServiceInstallPolicy
{
    Optional,
    Required
}
