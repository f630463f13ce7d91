using System.Collections.Concurrent;
using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The serializer's other half, written from its callers: the job folders under the data
/// folder's portfolio-ctrader-optimization folder, and the folder each loaded run was read from.
/// </summary>
public sealed partial class PortfolioCTraderOptimizationResultSerializer
{
    private readonly ConcurrentDictionary<string, string> _loadedFolders = new(StringComparer.Ordinal);

    public PortfolioCTraderOptimizationResultSerializer(string dataFolder, ILogger<PortfolioCTraderOptimizationResultSerializer> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        _storageDirectory = Path.Combine(dataFolder, "portfolio-ctrader-optimization");
        _logger = logger;
    }

    /// <summary>Remembers the folder a saved run was read from; a run id stored in two folders is refused.</summary>
    private void RegisterLoadedResult(string directory, PortfolioCTraderOptimizationStatusResponse result)
    {
        if (string.IsNullOrWhiteSpace(result.Id))
            throw new InvalidDataException("The saved cTrader optimization at " + directory + " has no id.");
        var existing = _loadedFolders.GetOrAdd(result.Id, directory);
        if (!string.Equals(existing, directory, StringComparison.Ordinal))
            throw new InvalidDataException("The cTrader optimization " + result.Id + " is saved in both " + existing + " and " + directory + ".");
    }
}
