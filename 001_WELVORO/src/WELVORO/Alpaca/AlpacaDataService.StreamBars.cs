/*
 * Fetches bar data for one symbol page by page, and refreshes a cached instruments file with
 * requested symbols. StreamBarsAsync requests pages between UTC bounds and checks each page's
 * shape, its symbol key and the timestamp order. It passes each bar element to a callback and
 * follows next-page tokens until none is returned. FetchSecurityMasterAsync merges the requested
 * symbols into the instruments file only when every one is active in the local catalog, and
 * returns false instead of throwing on most cache problems.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Data.Loading;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    /// <summary>
    /// Elements reach onElement in page order as they are parsed, so the callback may already have
    /// received earlier bars when a later page fails validation.
    /// </summary>
    private async Task StreamBarsAsync(string symbol, string dataType, DateTime start, DateTime end, string feed, Action<JsonElement> onElement, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        string lookupSymbol = TradingVenueSymbolResolver.NormalizeLookupSymbol(symbol, Resources.Messages.Bi(), symbol);
        CryptoDataPaths.GetFileNameStem(lookupSymbol);

        DateTime startUtc = NormalizeToUtc(start);
        DateTime endUtc = NormalizeToUtc(end);
        // Equal bounds are allowed; only an end strictly before the start is rejected.
        if (endUtc < startUtc)
            throw new ArgumentOutOfRangeException(Resources.Messages.es(), Resources.Messages.eT());

        // Tracks every token already followed so a response that repeats one throws instead of
        // looping forever.
        HashSet<string> seenPageTokens = new HashSet<string>(StringComparer.Ordinal);
        DateTime? lastTimestamp = null;
        string? pageToken = null;

        do
        {
            // pageToken is null on the first request and holds the previous response's token
            // afterwards.
            Dictionary<string, string> query = new Dictionary<string, string>
            {
                [Resources.Messages.mS()] = lookupSymbol,
                [Resources.Messages.ka()] = startUtc.ToString(Resources.Messages.cw(), CultureInfo.InvariantCulture),
                [Resources.Messages.kB()] = endUtc.ToString(Resources.Messages.cw(), CultureInfo.InvariantCulture),
                [Resources.Messages.cC()] = Resources.Messages.ms(),
                [Resources.Messages.mT()] = Resources.Messages.Ka(),
                [Resources.Messages.Kz()] = feed,
                [Resources.Messages.Kb()] = pageToken!,
            };

            using JsonDocument document = await GetJsonCapturedAsync(Resources.Messages.ns() + dataType, query, cancellationToken, null).ConfigureAwait(false);
            JsonElement root = document.RootElement;

            if (!root.TryGetProperty(dataType, out JsonElement bySymbol))
                throw new InvalidDataException(Resources.Messages.nT() + dataType + Resources.Messages.nt());

            if (bySymbol.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException(Resources.Messages.nu() + dataType + Resources.Messages.nV());

            // A page with any key other than the normalized symbol is rejected, even if the
            // requested symbol is also present.
            if (bySymbol.EnumerateObject().Any(property => property.Name != lookupSymbol))
                throw new InvalidDataException(Resources.Messages.nU());

            // A missing symbol key counts as a page with no bars; the loop still follows any
            // next-page token.
            if (bySymbol.TryGetProperty(lookupSymbol, out JsonElement items))
            {
                if (items.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException(Resources.Messages.nu() + dataType + Resources.Messages.nV());

                foreach (JsonElement item in items.EnumerateArray())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    DateTime timestamp = ParseTimestamp(item, startUtc, endUtc);
                    // lastTimestamp persists across pages, so ordering is enforced over the whole
                    // stream: 10:00 then 10:00 passes, 10:00 then 09:59 throws.
                    if (lastTimestamp.HasValue && timestamp < lastTimestamp.Value)
                        throw new InvalidDataException(Resources.Messages.nv());

                    lastTimestamp = timestamp;
                    onElement(item);
                }
            }

            // A null token ends the do-while loop after this page.
            pageToken = GetTrimmedString(document.RootElement, Resources.Messages.GI(), Resources.Messages.nW());
            if (pageToken != null && !seenPageTokens.Add(pageToken))
                throw new InvalidDataException(Resources.Messages.nw());
        }
        while (pageToken != null);
    }

    /// <summary>
    /// Returns true only after rewriting the file. It returns false for crypto configuration, an
    /// empty symbol list, a missing file, an unreadable catalog, any symbol that is not active, a
    /// read failure or a null merge result.
    /// </summary>
    private async Task<bool> FetchSecurityMasterAsync(IReadOnlyCollection<string> symbols, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (configuration.UseCrypto)
            return false;

        if (symbols.Count == 0)
            return false;

        using IDisposable handle = await OpenSessionAsync(cancellationToken).ConfigureAwait(false);

        string instrumentsFilePath = Path.Combine(dataFolder, Resources.Messages.Gs(), Resources.Messages.mQ());
        if (!File.Exists(instrumentsFilePath))
            return false;

        HashSet<string> fromCache;
        try
        {
            // Status is matched case-insensitively against the active status, and symbols are
            // stored case-insensitively.
            fromCache = AlpacaInstrumentCatalog.Read(dataFolder)
                .Where(r => string.Equals(r.Status, AlpacaInstrumentCatalog.ActiveStatus, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Symbol)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return false;
        }

        // Requested symbols are trimmed before lookup, so " aapl " matches a cached "AAPL".
        if (symbols.Any(symbol => !fromCache.Contains(symbol.Trim())))
            return false;

        string response;
        try
        {
            response = await File.ReadAllTextAsync(instrumentsFilePath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        string? merged = ScheduleBuilder.MergeSchedule(response, symbols);
        if (merged == null)
            return false;

        byte[] payload = Encoding.UTF8.GetBytes(merged);
        // Any write failure or cancellation here propagates rather than returning false.
        await AmmbAtomicFileWriter.WriteAsync(instrumentsFilePath, (stream, token) => stream.WriteAsync(payload, token).AsTask(), cancellationToken).ConfigureAwait(false);
        return true;
    }
}
