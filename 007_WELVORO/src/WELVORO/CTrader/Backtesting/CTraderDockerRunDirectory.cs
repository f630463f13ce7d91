/*
 * Deletes a cTrader Docker run directory and, if deletion fails, throws an IOException that wraps
 * the cause. It also records the failure text in the primary exception's Data under the
 * CTraderCleanupFailure key. FormatFailure later renders the primary exception together with any
 * recorded cleanup failures, so one report shows both.
 */
using System;
using System.Collections;
using System.IO;

namespace WELVORO.CTrader.Backtesting;

public static class CTraderDockerRunDirectory
{
    public static string FormatFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        string primaryFailure = failure.ToString();
        object? cleanupFailure = failure.Data["CTraderCleanupFailure"];
        return cleanupFailure == null
            ? primaryFailure
            : $"{primaryFailure}{Environment.NewLine}{Environment.NewLine}CTraderCleanupFailure: {Environment.NewLine}{cleanupFailure}";
    }

    public static void Delete(string runDirectory, Exception primaryFailure)
    {
        // Uses a recursive Directory.Delete as the deletion step; the internal overload accepts
        // any delegate.
        DeleteDirectoryOrReport(runDirectory, primaryFailure, static path => Directory.Delete(path, recursive: true));
    }

    internal static void DeleteDirectoryOrReport(
        string runDirectory,
        Exception primaryFailure,
        Action<string> deleteDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runDirectory);
        ArgumentNullException.ThrowIfNull(deleteDirectory);

        string fullRunDirectory = Path.GetFullPath(runDirectory);
        // If the directory is already gone, it counts as cleaned up, so nothing is thrown or
        // recorded.
        if (!Directory.Exists(fullRunDirectory))
            return;

        try
        {
            deleteDirectory(fullRunDirectory);
        }
        catch (Exception cleanupFailure)
        {
            var wrapped = new IOException(
                $"Failed to delete cTrader Docker run directory '{fullRunDirectory}'.",
                cleanupFailure);
            if (primaryFailure != null)
                AddCleanupDiagnostic(primaryFailure.Data, wrapped);
            throw wrapped;
        }
    }

    private static void AddCleanupDiagnostic(IDictionary data, Exception cleanupFailure)
    {
        object? current = data["CTraderCleanupFailure"];
        // Repeated cleanup failures are appended on new lines instead of overwriting earlier ones.
        data["CTraderCleanupFailure"] = current == null
            ? cleanupFailure.ToString()
            : $"{current}{Environment.NewLine}{cleanupFailure}";
    }
}
