using App.Conversion;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// The batch backtest service's store of finished batches: it reads a batch's batch.json, where
/// BatchBacktestResultSerializer wrote it, checks it and brings its history.json up to date.
/// </summary>
public sealed class JobRepository(WelvoroConfiguration configuration, BatchBacktestResultSerializer batchResultSerializer)
{
    /// <summary>The stored batch, or null when no batch of that id was saved.</summary>
    public BatchBacktestManifest? LoadBatchManifest(string batchId)
    {
        NameValidation.ValidateName(batchId, nameof(batchId));
        var path = Path.Combine(configuration.GetResultsFolder(), "batches", batchId, "batch.json");
        if (!File.Exists(path))
            return null;
        var manifest = WelvoroJsonSerializer.Deserialize<BatchBacktestManifest>(File.ReadAllText(path), WelvoroJsonOptions.Create(indented: true))
            ?? throw new InvalidDataException($"Batch '{batchId}' has an empty batch.json.");
        BatchBacktestResultSerializer.ValidateManifest(manifest, batchId);
        batchResultSerializer.VerifyStoredManifest(manifest);
        return manifest;
    }
}
