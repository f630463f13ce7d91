/*
 * These helpers persist a backtest's summary metadata and describe the artifact store file it
 * refers to. WriteMetadataJsonAsync copies a result response and an artifact descriptor (length
 * and SHA-256) into a history entry, serializes it and writes it atomically under the root folder.
 * ReadArtifactStoreMetadataAsync builds such a descriptor from the file on disk. EnumerateChunks
 * is a separate lazy splitter that cuts a list into blocks of 1024 and encodes each block.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.IO;

namespace WELVORO.Api.Services;

public sealed partial class ResultSerializer
{
    /// <summary>
    /// Splits <paramref name="items"/> into chunks of 1024, reporting each chunk's
    /// index, offset, size, measured range and encoded payload.
    /// </summary>
    private static IEnumerable<ChunkInfo> EnumerateChunks<T>(
        IReadOnlyList<T> items,
        Func<T, long> measure,
        Func<List<T>, byte[]> encode)
    {
        // Offset advances by 1024, so 2500 items give chunks at offsets 0, 1024 and 2048 with
        // counts 1024, 1024 and 452 and indices 0, 1 and 2. An empty list yields nothing, and
        // because this is an iterator, encode runs only as each chunk is enumerated.
        for (var offset = 0; offset < items.Count; offset += 1024)
        {
            // Only the final chunk can be shorter than 1024.
            var count = Math.Min(1024, items.Count - offset);
            var chunk = new List<T>(count);
            for (var i = 0; i < count; i++)
            {
                chunk.Add(items[offset + i]);
            }

            // Measures are taken once per chunk. Min and Max cannot fail here because every chunk
            // holds at least one item.
            var measures = chunk.Select(measure).ToList();
            yield return new ChunkInfo(
                offset / 1024,
                offset,
                count,
                measures.Min(),
                measures.Max(),
                encode(chunk));
        }
    }

    private static async Task WriteMetadataJsonAsync(
        string root,
        string id,
        BacktestResultResponse response,
        ArtifactDescriptor artifactMetadata)
    {
        // The entry carries only a sparkline built from the equity curve rather than the curve
        // itself, alongside the artifact's length and hash.
        var json = WelvoroJsonSerializer.Serialize(new BacktestHistoryEntry
            {
                Id = id,
                Status = response.Status,
                StartedAt = response.StartedAt,
                CompletedAt = response.CompletedAt,
                Algorithm = response.Algorithm,
                Instruments = response.Instruments,
                PrimaryInstrumentId = response.PrimaryInstrumentId,
                ExecutionAccounts = response.ExecutionAccounts,
                MarginSchedules = response.MarginSchedules,
                PortfolioReportingCurrency = response.PortfolioReportingCurrency,
                CurrencyConversionRoutes = response.CurrencyConversionRoutes,
                ExecutionAccountResults = response.ExecutionAccountResults,
                BacktestStartDate = response.BacktestStartDate,
                BacktestEndDate = response.BacktestEndDate,
                StartingEquity = response.StartingEquity,
                FinalEquity = response.FinalEquity,
                TotalReturnPct = response.TotalReturnPct,
                MaxDrawdownPct = response.MaxDrawdownPct,
                CapitalUsageMetrics = response.CapitalUsageMetrics,
                TimeWeightedTradeProfit = response.TimeWeightedTradeProfit,
                TotalSwaps = response.TotalSwaps,
                LongSwaps = response.LongSwaps,
                ShortSwaps = response.ShortSwaps,
                TotalTrades = response.TotalTrades,
                RunningOn = response.RunningOn,
                RemoteJobId = response.RemoteJobId,
                StoppedEarly = response.StoppedEarly,
                StopReason = response.StopReason,
                StoppedAt = response.StoppedAt,
                ArtifactStoreLength = artifactMetadata.Length,
                ArtifactStoreSha256 = artifactMetadata.Sha256,
                Parameters = response.Parameters,
                ProfitFactor = response.ProfitFactor,
                EquitySparkline = BacktestHistorySparkline.Build(response.EquityCurve)
            },
                                 HistoryJsonOptions);

        await WriteFileAtomicallyAsync(
            Path.Combine(root, Resources.ProviderCatalog.GA()),
            json).ConfigureAwait(false);
    }

    private static async Task WriteFileAtomicallyAsync(string filePath, string content)
    {
        var directory = Path.GetDirectoryName(filePath);
        // GetDirectoryName gives null or empty for a bare file name, so directory creation is
        // skipped in that case.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The default token means this write cannot be cancelled once started.
        await DurableAtomicFile.WriteAllTextAsync(filePath, content, default).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the <c>ArtifactStore</c> file from disk and computes length and SHA-256.
    /// </summary>
    private static async Task<ArtifactDescriptor> ReadArtifactStoreMetadataAsync(
        string dataStorePath,
        CancellationToken cancellationToken)
    {
        var path = ResolveArtifactStorePath(dataStorePath);

        // FileInfo.Length throws if the file does not exist, and an empty file is rejected just
        // below, so a descriptor always has a positive length.
        var length = new FileInfo(path).Length;
        if (length <= 0)
        {
            throw new InvalidDataException(Resources.ProviderCatalog.Emv());
        }

        var sha256 = await ComputeFileSha256HexAsync(path, cancellationToken).ConfigureAwait(false);
        // The hash is checked before it is put into the descriptor, so callers never receive an
        // unvalidated digest.
        ValidateSha256(sha256);

        return new ArtifactDescriptor(length, sha256);
    }
}
