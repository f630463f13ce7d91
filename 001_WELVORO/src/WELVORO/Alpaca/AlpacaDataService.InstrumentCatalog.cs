/*
 * Downloads the asset list inside an open session, turns it into sorted listings, saves them under
 * the data folder and returns them. The session handle is released even when a step fails.
 */
using Orders;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaDataService : IDisposable
    {
        public async Task<System.Collections.Generic.IReadOnlyList<AlpacaInstrumentListing>> DownloadInstrumentCatalogAsync(System.Threading.CancellationToken cancellationToken)
        {
            System.ObjectDisposedException.ThrowIf(disposed, this);

            // Crypto configurations are rejected before any session is opened.
            if (configuration.UseCrypto)
            {
                throw new System.InvalidOperationException(Resources.Messages.mN());
            }

            // The finally block tolerates a null handle.
            System.IDisposable acquiredHandle =
                await OpenSessionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var assets = await GetAssetsAsync(cancellationToken).ConfigureAwait(false);
                AlpacaInstrumentListing[] listings = AlpacaInstrumentCatalog.ToSortedListings(assets);
                // Listings are saved before they are returned, so a failed save or a cancellation
                // throws instead of returning them.
                await AlpacaInstrumentCatalog.SaveCatalogAsync(dataFolder, listings, cancellationToken).ConfigureAwait(false);

                return listings;
            }
            finally
            {
                acquiredHandle?.Dispose();
            }
        }
    }
}
