namespace WELVORO.Api.Models;

/// <summary>The operating system of a remote worker's host.</summary>
public enum WorkerHostPlatform
{
    Windows,
    Linux
}
