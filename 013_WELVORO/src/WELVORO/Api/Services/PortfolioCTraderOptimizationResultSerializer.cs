/*
 * Lists saved cTrader portfolio optimization runs from disk. GetSavedOptimizations walks each
 * subdirectory of the storage directory and reads its result JSON as a status response. It passes
 * that response and the directory to RegisterLoadedResult, then projects it into a history entry.
 * Unreadable or null results are skipped, so only the runs that load are returned.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services;

/// <summary>
/// Serializer / deserializer for PortfolioCTraderOptimizationResult.
/// </summary>
public sealed partial class PortfolioCTraderOptimizationResultSerializer
{
    private readonly string _storageDirectory;
    private readonly ILogger<PortfolioCTraderOptimizationResultSerializer> _logger;
    /// <summary>
    /// Both option fields refer to the same shared WelvoroJsonSerializer.Options instance.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = WelvoroJsonSerializer.Options;
    private static readonly JsonSerializerOptions _historyJsonOptions = WelvoroJsonSerializer.Options;
    private Action<string>? _broadcastAction;

    public IEnumerable<PortfolioCTraderOptimizationHistoryEntry> GetSavedOptimizations()
    {
        var historyEntries = new List<PortfolioCTraderOptimizationHistoryEntry>();
        // With no storage root yet there is no history, so an empty list is returned instead of
        // enumerating.
        if (!Directory.Exists(_storageDirectory))
            return historyEntries;

        foreach (var dir in Directory.EnumerateDirectories(_storageDirectory))
        {
            // Each run sits in its own subdirectory under this fixed file name, and folders
            // without it are ignored.
            var filePath = Path.Combine(dir, "siic_optimization_result.json");
            if (!File.Exists(filePath))
                continue;

            try
            {
                var json = File.ReadAllText(filePath);
                var result = WelvoroJsonSerializer.Deserialize<PortfolioCTraderOptimizationStatusResponse>(json, _historyJsonOptions);
                // A JSON null literal deserializes to null and is skipped silently, without a
                // warning.
                if (result is null)
                    continue;

                RegisterLoadedResult(dir, result);

                // Only summary fields are copied into the entry, and the other fields of the
                // loaded response are left out.
                historyEntries.Add(new PortfolioCTraderOptimizationHistoryEntry
                {
                    Id = result.Id,
                    Status = result.Status,
                    StartedAtUtc = result.StartedAtUtc,
                    CompletedAtUtc = result.CompletedAtUtc,
                    CompletedStrategies = result.CompletedStrategies,
                    TotalStrategies = result.TotalStrategies,
                    SourcePortfolioOptimizationId = result.SourcePortfolioOptimizationId,
                    SourceCandidateId = result.SourceCandidateId,
                    WelvoroReturnPct = result.WelvoroReturnPct,
                    CTraderReturnPct = result.CTraderReturnPct,
                    WelvoroDrawdownPct = result.WelvoroDrawdownPct,
                    CTraderDrawdownPct = result.CTraderDrawdownPct,
                    Error = result.Error,
                });
            }
            catch (Exception ex)
            {
                // Catching here keeps one corrupt or unreadable file from aborting the listing of
                // the remaining directories.
                _logger.LogWarning(ex, "Failed to deserialize saved cTrader optimization at {Directory}", dir);
            }
        }

        return historyEntries;
    }
}
