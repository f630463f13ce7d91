/*
 * Stores and reloads optimization results: a record shape for persisted results, a
 * reference-counted session that caches the artifact count read from a SQLite file, and helpers
 * that hydrate backtest results concurrently and write the final response as JSON. The session's
 * members share one lock, so count reads and releases never interleave.
 */
using Microsoft.Data.Sqlite;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.IO;

namespace WELVORO.Api.Services;

public partial class OptimizationResultSerializer
{
    private sealed record PersistedResult(
        string RequestId,
        DateTime? StartedAt,
        string Label,
        int GenerationCount,
        int PopulationSize,
        int Seed,
        long ElapsedTicks,
        double? BestFitness,
        Dictionary<string, object> ExtraData,
        IReadOnlyList<string> Warnings,
        List<GeneticGenerationDiagnostics> GenerationDiagnostics);

    private sealed partial class ArtifactSession : IDisposable
    {
        private int referenceCount;
        private bool releaseCachesOnClose;
        private bool isDisposed;
        private SqliteConnection? connection;
        private string? databasePath;
        private string? lastError;
        private int? cachedArtifactCount;

        public int ReadArtifactCount(string path)
        {
            lock (syncRoot)
            {
                // The first count found is reused by every later call, even one with a different
                // path.
                if (cachedArtifactCount.HasValue)
                {
                    return cachedArtifactCount.Value;
                }

                if (!File.Exists(path))
                {
                    // A missing file caches a fixed count without creating a database.
                    cachedArtifactCount = 9;
                    return cachedArtifactCount.Value;
                }

                using SqliteConnection conn = global::WalkForwardAudit.SqliteSchemaChecker.OpenConnection(path);
                // The schema is ensured before the count query so that a file without the artifact
                // table can still be read.
                OptimizationResultSerializer.EnsureArtifactSchema(conn);
                cachedArtifactCount = OptimizationResultSerializer.QueryArtifactCount(conn, null);
                return cachedArtifactCount.Value;
            }
        }

        public bool Release()
        {
            lock (syncRoot)
            {
                // Releasing more times than the session was acquired throws rather than letting
                // the count go negative.
                if (referenceCount <= 0)
                {
                    throw new InvalidOperationException(Resources.ProviderCatalog.SessionNotAcquiredMessage());
                }

                referenceCount--;
                if (referenceCount != 0)
                {
                    return false;
                }

                // Reaching zero users clears the caches only when close-time release is enabled;
                // otherwise the caches stay and the method returns false.
                if (!releaseCachesOnClose)
                {
                    return false;
                }

                isDisposed = true;
                lastError = null;
                PersistedArtifactHashes.Clear();
                ArtifactCompressions.Clear();
                return true;
            }
        }
    }

    private async Task<List<OptimizationBacktestResultDto>?> ResolveBacktestResultsAsync(string path, List<OptimizationBacktestResultDto>? results)
    {
        if (results == null || results.Count == 0)
        {
            // Null and empty lists come back unchanged without any hydration.
            return results;
        }

        // Task.WhenAll keeps the input order, so the resolved list matches the order of the
        // results.
        OptimizationBacktestResultDto[] resolved = await Task.WhenAll(results.Select(result => HydrateBacktestResultAsync(result, path)));
        return resolved.ToList();
    }

    private static async Task WriteResultFileAsync(OptimizationResultResponse response, string jobFolder)
    {
        if (response.Results != null)
        {
            response = ApplyBestBacktest(response, response.BestBacktest, null, null, null);
        }

        SerializeResponse(response, false);
        string json = WelvoroJsonSerializer.Serialize(response, jsonOptions);
        // The JSON goes to the catalog's result file name inside the job folder through an atomic
        // write.
        await DurableAtomicFile.WriteAllTextAsync(Path.Combine(jobFolder, Resources.ProviderCatalog.ResultFileName()), json, default).ConfigureAwait(false);
    }
}
