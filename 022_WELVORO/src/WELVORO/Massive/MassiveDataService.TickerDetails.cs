/*
 * Streams JSON elements from the REST client with a fixed query, keeps only active tickers of a
 * supported type, and collects their parsed details keyed case-insensitively by ticker. A repeated
 * ticker is accepted only when equal to the stored entry, and an empty result counts as invalid
 * data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WELVORO.Data;
using WELVORO.Massive.Models;
using WELVORO.Core;
using Resources;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    internal async Task<IReadOnlyCollection<MassiveTickerDetails>> LoadAllTickerDetailsAsync(CancellationToken cancellationToken)
    {
        // Case-insensitive keys make tickers that differ only in case collide as duplicates.
        var tickerDetailsByTicker = new Dictionary<string, MassiveTickerDetails>(StringComparer.OrdinalIgnoreCase);
        var query = new Dictionary<string, string>
        {
            [Messages.cS()] = Messages.lA(),
            [Messages.cU()] = Messages.lb(),
            [Messages.@do()] = Messages.lC(),
            [Messages.dn()] = Messages.Bw(),
            [Messages.dm()] = Messages.dN()
        };

        await foreach (var element in RestClient.EnumerateElements(Messages.Lz(), query, cancellationToken).ConfigureAwait(false))
        {
            if (element.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException(Messages.mE());

            var type = ReadOptionalString(element, Messages.ct(), Messages.cR());
            // Elements lacking the type field, or with an unsupported type, are skipped rather
            // than rejected.
            if (type == null || !IsSupportedValue(type))
                continue;

            var details = ParseTickerDetails(element, null);
            if (!details.Active)
                continue;

            // A conflicting repeat aborts the whole load.
            if (!tickerDetailsByTicker.TryAdd(details.Ticker, details)
                && tickerDetailsByTicker[details.Ticker] != details)
                throw new InvalidDataException(Messages.me() + details.Ticker + Messages.ah());
        }

        // Reached, for example, when every element was inactive or of an unsupported type.
        if (tickerDetailsByTicker.Count == 0)
            throw new InvalidDataException(Messages.mF());

        return tickerDetailsByTicker.Values;
    }

}
