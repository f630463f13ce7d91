using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;
using WELVORO.Engine.Native;
using App.Text;
using Messages = App.Text;

namespace WELVORO.Data.Loading;

/// <summary>
/// Loads market data from binary files.
/// </summary>
public sealed partial class FileDataLoader : IDataLoader, ITickReplayDataLoader, IDataLoaderCacheIdentity, IDataLoaderTimestampRange
{
    /// <summary>
    /// Streams AMMB-backed minute source bars for one symbol over a replay date interval.
    /// </summary>
    /// <param name="symbol">
    /// Canonical replay symbol.
    /// Supplying a non-canonical alias can inspect the wrong cache path.
    /// </param>
    /// <param name="startDate">Inclusive start date of the requested range.</param>
    /// <param name="endDate">Inclusive end date of the requested range.</param>
    /// <param name="cancellationToken">
    /// Token that cancels the operation when the replay or host workflow stops.
    /// </param>
    /// <returns>
    /// The source bars read from the AMMB file, or no bars when the file is not usable.
    /// </returns>
    public async IAsyncEnumerable<Bar> GetBarsLazyAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The cache path and time zone are keyed by the provider form of the symbol, while the
        // reader still receives the canonical symbol.
        var providerSymbol = symbol.ToProviderSymbol();
        var path = BinaryBarReader.GetBinaryPath(DataFolder, providerSymbol, MarketFolder);

        // This check runs only when enumeration starts, not at the call. An unusable file ends the
        // sequence empty instead of throwing, so apart from the warning a caller sees the same
        // result as a range with no bars.
        if (!AmmbFileIntegrity.RequireUsableForRead(path, Logger))
        {
            Logger?.LogWarning(Messages.StringTable.LoadString1221(), symbol, path);
            yield break;
        }

        var timeZone = ResolveTimeZone(providerSymbol);
        Logger?.LogTrace(Messages.StringTable.LoadString1224(), symbol, path);

        // The token reaches the reader through EnumeratorCancellation, so a token supplied with
        // WithCancellation also stops the read.
        await foreach (var bar in BinaryBarReader.ReadSourceBarsAsync(
            symbol,
            path,
            Timeframe.Minute,
            startDate,
            endDate,
            timeZone,
            Logger,
            cancellationToken))
        {
            yield return bar;
        }
    }
}
