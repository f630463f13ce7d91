/*
 * Streams daily bars for one symbol from a binary file found through its provider symbol, data
 * folder and market folder. A file that fails the integrity check yields no bars; otherwise the
 * binary reader gets the UTC range, exchange time zone and token, and its bars pass straight
 * through.
 */
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Data.Loading;

/// <summary>
/// File-backed ReadData loader for daily AMMB bars.
/// </summary>
public sealed partial class FileDataLoader : IDataLoader, ITickReplayDataLoader, IDataLoaderCacheIdentity, IDataLoaderTimestampRange
{
    public async IAsyncEnumerable<Bar> LoadBarsAsync(
        Symbol symbol,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        var providerSymbol = symbol.ToProviderSymbol();
        var path = BinaryBarReader.GetDailyBinaryPath(DataFolder, providerSymbol, MarketFolder);
        Logger?.LogTrace("Loading file bars for {Symbol} from {Path}.", symbol, path);
        // A false result ends the sequence empty after logging a warning.
        if (!AmmbFileIntegrity.RequireUsableForRead(path, Logger))
        {
            Logger?.LogWarning("Skipping unusable AMMB file for {Symbol} at {Path}.", symbol, path);
            yield break;
        }

        // The time zone comes from the same provider symbol that chose the file path.
        var exchangeTimeZone = ResolveTimeZone(providerSymbol);
        await foreach (var bar in BinaryBarReader.ReadDailyBarsAsync(
                           symbol,
                           path,
                           fromUtc,
                           toUtc,
                           exchangeTimeZone,
                           Logger,
                           cancellationToken))
        {
            // Bars are yielded one at a time, so a caller that stops enumerating also stops the
            // read.
            yield return bar;
        }
    }
}
