/*
 * Streams ticks for one symbol over a time window by choosing one of three sources. It uses pinned
 * trades when they exist and the symbol matches the market folder. Otherwise it uses the compact
 * trade archive when partitions cover the range. Failing both, it reads a binary tick file that
 * must first pass an integrity check. A shared ReadContext carries the symbol, file path, time
 * zone and token to every path. Unless market ticks are preserved for a market-folder symbol, the
 * stream passes through AdjustTicks before being yielded.
 */
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using App.Text;
using Microsoft.Extensions.Logging;

namespace WELVORO.Data.Loading;

public sealed partial class FileDataLoader : IDataLoader, ITickReplayDataLoader, IDataLoaderCacheIdentity, IDataLoaderTimestampRange
{
    private async IAsyncEnumerable<Tick> StreamTicks(
        Symbol symbol,
        DateTime start,
        DateTime end,
        bool endIsExclusive,
        bool preserveMarketTicks,
        [EnumeratorCancellation] CancellationToken cancellationToken,
        bool preserveTradeEvidence = false)
    {
        var context = new ReadContext();
        context.Loader = this;
        context.RequestedSymbol = symbol;
        context.Token = cancellationToken;
        var providerSymbol = context.RequestedSymbol.ToProviderSymbol();
        context.FilePath = BinaryBarReader.GetTickBinaryPath(DataFolder, providerSymbol, MarketFolder);
        var isMarketFolder = MatchesMarketFolder(providerSymbol);
        context.SourceTimeZone = ResolveTimeZone(providerSymbol);

        IAsyncEnumerable<Tick> ticks;
        var pinned = PinnedTrades;
        if (pinned != null && isMarketFolder)
        {
            // Both archive readers take an exclusive end, so an inclusive end is first converted
            // through InclusiveEndExclusive.
            ticks = pinned.ReadTicksAsync(
                context.RequestedSymbol,
                start,
                endIsExclusive ? end : CompactTradeArchive.InclusiveEndExclusive(end),
                context.StreamTicks,
                context.Token,
                TickTimestampFilter);
        }
        else if (HasPartitionsFor(providerSymbol, start, end))
        {
            ticks = CompactTradeArchive.ReadWithFallbackAsync(
                CompactTradeArchive.Root(DataFolder),
                context.RequestedSymbol,
                start,
                endIsExclusive ? end : CompactTradeArchive.InclusiveEndExclusive(end),
                context.StreamTicksInRange,
                context.Token,
                TickTimestampFilter);
        }
        else
        {
            // A file that fails the integrity check produces a warning and an empty stream rather
            // than an exception.
            if (!AmmbFileIntegrity.RequireUsableForRead(context.FilePath, Logger))
            {
                Logger?.LogWarning(StringTable.LoadString1223(), context.RequestedSymbol, context.FilePath);
                yield break;
            }

            Logger?.LogTrace(StringTable.LoadString1226(), context.RequestedSymbol, context.FilePath);
            // The exclusive flag selects ReadTicksExactAsync; otherwise ReadTicksAsync receives
            // the same start and end unchanged.
            ticks = endIsExclusive
                ? BinaryBarReader.ReadTicksExactAsync(context.RequestedSymbol, context.FilePath, start, end, context.SourceTimeZone, Logger, context.Token)
                : BinaryBarReader.ReadTicksAsync(context.RequestedSymbol, context.FilePath, start, end, context.SourceTimeZone, Logger, context.Token);
        }

        // Adjustment is skipped only when preserveMarketTicks is set and the symbol is in the
        // market folder; every other case is adjusted.
        if (!preserveMarketTicks || !isMarketFolder)
        {
            ticks = AdjustTicks(ticks, isMarketFolder, preserveTradeEvidence, context.Token);
        }

        // Re-yielding keeps a single iterator over whichever source was chosen, with the token
        // applied to its enumeration.
        await foreach (var tick in ticks.WithCancellation(context.Token))
        {
            yield return tick;
        }
    }
}
