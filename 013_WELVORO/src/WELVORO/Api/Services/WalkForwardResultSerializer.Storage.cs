using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// Where and how walk-forward results are stored: one folder per job under the data folder's
/// walk-forward folder, its result.json written whole through a temporary file, and the leases
/// that keep two processes off the same job.
/// </summary>
public sealed partial class WalkForwardResultSerializer
{
    private static readonly JsonSerializerOptions SerializerOptions = WelvoroJsonSerializer.Options;

    public WalkForwardResultSerializer(string dataFolder, ILogger<WalkForwardResultSerializer> logger)
    {
        _jobsDirectory = Path.Combine(dataFolder, "walkforward");
        _executionLeaseDirectory = Path.Combine(dataFolder, "locks", "walkforward");
        _logger = logger;
        Directory.CreateDirectory(_executionLeaseDirectory);
    }

    /// <summary>The folder of the cross-process leases that walk-forward jobs hold while they run.</summary>
    public string ExecutionLeaseFolder => _executionLeaseDirectory;

    /// <summary>Writes the job's result, replacing the stored one in a single move.</summary>
    public async Task SaveAsync(WalkForwardResultResponse result)
    {
        ArgumentNullException.ThrowIfNull(result);
        App.Conversion.NameValidation.ValidateName(result.Id, nameof(result));
        var directory = Path.Combine(_jobsDirectory, result.Id);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "result.json");
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, WelvoroJsonSerializer.Serialize(result, SerializerOptions)).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>The stored result of a job, or null when none is stored; a corrupt file throws InvalidDataException.</summary>
    public async Task<WalkForwardResultResponse?> LoadAsync(string jobId)
    {
        App.Conversion.NameValidation.ValidateName(jobId, nameof(jobId));
        var path = Path.Combine(_jobsDirectory, jobId, "result.json");
        if (!File.Exists(path))
            return null;
        return Load(await File.ReadAllTextAsync(path).ConfigureAwait(false), jobId, path);
    }

    /// <summary>A result that says Completed must show a completed window with its validation run.</summary>
    private static void ValidateEvidence(WalkForwardResultResponse result)
    {
        if (result.Status != nameof(WalkForwardJobStatus.Completed))
            return;
        if (!result.Windows.Any(window => window.Status == "Completed" && !string.IsNullOrEmpty(window.ValidationBacktestId)))
            throw new InvalidDataException($"Walk-Forward result '{result.Id}' is completed but holds no validated window.");
    }

    /// <summary>The windows are the job's windows, numbered from 1 in order, their periods in order.</summary>
    private static void ValidateWindows(WalkForwardResultResponse result)
    {
        if (result.Windows.Count != result.TotalWindows)
            throw new InvalidDataException($"Walk-Forward result '{result.Id}' holds {result.Windows.Count} windows instead of {result.TotalWindows}.");
        for (var index = 0; index < result.Windows.Count; index++)
        {
            var window = result.Windows[index];
            if (window.WindowNumber != index + 1)
                throw new InvalidDataException($"Walk-Forward result '{result.Id}' has window {window.WindowNumber} at position {index + 1}.");
            if (window.InSampleStart > window.InSampleEnd || window.InSampleEnd >= window.OutOfSampleStart || window.OutOfSampleStart > window.OutOfSampleEnd)
                throw new InvalidDataException($"Walk-Forward result '{result.Id}' window {window.WindowNumber} has its periods out of order.");
        }
    }
}

/// <summary>The lease-key prefixes of the walk-forward jobs, shared by the service and its storage.</summary>
internal static class WelvoroDomainLocks
{
    internal const string WalkForwardJobPrefix = "walkforward-";
}
