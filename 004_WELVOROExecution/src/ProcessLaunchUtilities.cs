using System;
using System.Diagnostics;
using System.IO;

namespace WELVORO.Execution;

/// <summary>
/// Helper utilities for constructing hidden child-process launch metadata.
/// </summary>
public static class ProcessLaunchUtilities
{
    /// <summary>
    /// Creates a standardized process start-info instance for hidden host launches.
    /// </summary>
    /// <param name="executablePath">Absolute executable path.</param>
    /// <param name="arguments">Pre-formatted process arguments.</param>
    /// <param name="workingDirectory">Optional working directory override.</param>
    public static ProcessStartInfo CreateStartInfo(
        string executablePath,
        string arguments,
        string? workingDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

        // A whitespace-only override counts as unset, so the child runs from the executable's own
        // folder.
        var resolvedWorkingDirectory = string.IsNullOrWhiteSpace(workingDirectory)
            ? Path.GetDirectoryName(executablePath) ?? Environment.CurrentDirectory
            : workingDirectory;

        // A .dll cannot be started directly, so the dotnet host runs it and the assembly path
        // becomes its first argument.
        if (executablePath.EndsWith(ExecutionConstants.DotNetAssemblyExtension, StringComparison.OrdinalIgnoreCase))
        {
            // The path is quoted so spaces survive, and empty arguments add no trailing space.
            var hostedArguments = string.IsNullOrWhiteSpace(arguments)
                ? $"\"{executablePath}\""
                : $"\"{executablePath}\" {arguments}";

            // CreateNoWindow only takes effect when UseShellExecute is false.
            return new ProcessStartInfo
            {
                FileName = ExecutionConstants.DotNetHostCommand,
                Arguments = hostedArguments,
                WorkingDirectory = resolvedWorkingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
        }

        return new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = arguments,
            WorkingDirectory = resolvedWorkingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
    }
}
