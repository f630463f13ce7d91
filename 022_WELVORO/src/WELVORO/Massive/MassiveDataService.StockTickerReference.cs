/*
 * Resolves a stock symbol to a reference ticker by first reading a page for the normalized symbol.
 * Only when that finds nothing and the caller allows it does it probe for an archive under the
 * normalized form, then under an uppercased form.
 */
using System.IO.Compression;
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Data.Loading;
using CompactArchive = WELVORO.Data.Loading.CompactTradeArchive;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    public async Task<string?> ResolveStockTickerReferenceAsync(string symbol, CancellationToken cancellationToken, bool allowArchiveFallback)
    {
        var normalized = TradingVenueSymbolResolver.NormalizeMassiveReferenceSymbol(symbol);
        var result = await ReadPageAsync(normalized, cancellationToken, null).ConfigureAwait(false);
        if (result.HasValue)
        {
            // The first tuple element is the answer, so no archive check runs.
            return result.Value.Item1;
        }
        if (!allowArchiveFallback)
        {
            return null;
        }
        if (await ArchiveExistsAsync(normalized, cancellationToken).ConfigureAwait(false))
        {
            // An archive hit returns the normalized symbol itself.
            return normalized;
        }
        // The uppercase probe runs only when the resolver permits it.
        if (TradingVenueSymbolResolver.CanRetryMassiveReferenceUppercase(normalized))
        {
            var uppercase = normalized.ToUpperInvariant();
            if (await ArchiveExistsAsync(uppercase, cancellationToken).ConfigureAwait(false))
            {
                return uppercase;
            }
        }
        // Null means the page read and every allowed archive probe came up empty.
        return null;
    }
}
