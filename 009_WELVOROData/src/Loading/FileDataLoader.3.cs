using WELVORO.Core.Contracts;
using WELVORO.Core.Enums;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace WELVORO.Data.Loading;

public sealed partial class FileDataLoader : IDataLoader, ITickReplayDataLoader, IDataLoaderCacheIdentity, IDataLoaderTimestampRange
{
    /// <summary>
    /// Async iterator: the path lookup and file check run only when enumeration begins, not at call
    /// time.
    /// </summary>
    public async IAsyncEnumerable<Bar> LoadSourceBarsAsync(
        Symbol symbol,
        Timeframe timeframe,
        DateTime startDate,
        DateTime endDate,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var providerSymbol = symbol.ToProviderSymbol();
        var sourceBarPath = BinaryBarReader.GetSourceBarBinaryPath(DataFolder, providerSymbol, timeframe, MarketFolder);
        // If the check returns false, the sequence ends with no bars rather than failing here.
        if (AmmbFileIntegrity.RequireUsableForRead(sourceBarPath, Logger))
        {
            await foreach (var bar in BinaryBarReader.ReadSourceBarsAsync(
                               symbol, sourceBarPath, timeframe, startDate, endDate, ResolveTimeZone(providerSymbol), Logger, cancellationToken))
            {
                yield return bar;
            }
        }
    }
}
