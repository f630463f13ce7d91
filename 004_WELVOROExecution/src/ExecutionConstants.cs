namespace WELVORO.Execution;

/// <summary>
/// Fixed names used when launching and describing the hidden execution host.
/// </summary>
public static class ExecutionConstants
{
    /// <summary>File extension of a managed assembly that the dotnet host has to start.</summary>
    public const string DotNetAssemblyExtension = ".dll";

    /// <summary>Command of the dotnet host that runs a managed assembly.</summary>
    public const string DotNetHostCommand = "dotnet";

    /// <summary>Display name reported by the hidden strategy host.</summary>
    public const string DefaultHostName = "WELVORO.StrategyHost";

    /// <summary>Health status of a host that is serving requests.</summary>
    public const string HostStatusRunning = "running";
}
