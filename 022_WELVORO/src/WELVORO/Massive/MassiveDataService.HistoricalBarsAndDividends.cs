/*
 * Loads stock history data through the partial service's REST helpers: daily aggregate bars,
 * dividend records and the newest quote tick in a time window. Each public or private method
 * normalizes its symbol first and then builds a query from Resources.Messages keys. It fetches
 * JSON and turns the records into model objects using shared readers from other parts of the
 * class. Dividends are filtered, checked for duplicate ids and sorted so callers get a fixed
 * order. The quote lookup pages through every result and keeps one tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    public async Task<IReadOnlyList<MassiveAggregateBar>> GetHistoricalAggregateBarsAsync(string symbol, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken)
    {
        // The ticker is normalized before delegating, so callers may pass the symbol in any form
        // the normalizer accepts.
        return await GetAggregateBarsAsync(NormalizeHistoricalStockTicker(symbol), Resources.Messages.cG(), fromDate, toDate, cancellationToken, 1, null).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<MassiveDividendRecord>> GetDividendsAsync(string ticker, DateOnly date, CancellationToken cancellationToken)
    {
        var dividends = new List<MassiveDividendRecord>();
        IReadOnlyList<JsonElement> records = await GetJsonRecordsAsync(Resources.Messages.LK(), new Dictionary<string, string>
        {
            [Resources.Messages.Bw()] = ticker,
            [Resources.Messages.MA()] = date.ToString(Resources.Messages.W(), CultureInfo.InvariantCulture),
            [Resources.Messages.@do()] = Resources.Messages.lC()
        }, cancellationToken).ConfigureAwait(false);

        foreach (JsonElement record in records)
        {
            // Each record must carry the requested ticker before any field is read, so a
            // mismatched record fails here instead of being mixed in.
            EnsureMatchingProperty(record, ticker, Resources.Messages.s());
            DateOnly exDate = ReadDateOnly(record, Resources.Messages.Lk(), ticker, Resources.Messages.s());
            // Only dividends with an ex-date on or before the requested date are kept. For a date
            // of the 10th, a record with an ex-date of the 11th is skipped.
            if (exDate > date)
            {
                continue;
            }

            dividends.Add(new MassiveDividendRecord(
                ticker,
                exDate,
                ReadNullableDecimal(record, Resources.Messages.Ma(), ticker, Resources.Messages.s()),
                ReadNullableDecimal(record, Resources.Messages.MB(), ticker, Resources.Messages.s()),
                ReadOptionalString(record, Resources.Messages.Mb(), ticker),
                ReadOptionalString(record, Resources.Messages.MC(), ticker),
                ReadOptionalString(record, Resources.Messages.Cd(), ticker),
                ReadNullableDateOnly(record, Resources.Messages.Mc(), ticker, Resources.Messages.s()),
                ReadNullableDateOnly(record, Resources.Messages.MD(), ticker, Resources.Messages.s()),
                ReadNullableDateOnly(record, Resources.Messages.Md(), ticker, Resources.Messages.s()),
                ReadNullableDecimal(record, Resources.Messages.ME(), ticker, Resources.Messages.s()),
                ReadOptionalInt(record, Resources.Messages.Me(), ticker, Resources.Messages.s())));
        }

        // Records without an id are left out of the check. Ids are grouped with ordinal
        // comparison, so ids that differ only in case count as distinct. The first group with more
        // than one member aborts the whole call.
        IGrouping<string, MassiveDividendRecord> duplicates = dividends
            .Where(DelegateCache.Instance.DividendHasId)
            .GroupBy(DelegateCache.Instance.DividendId, StringComparer.Ordinal)
            .FirstOrDefault(DelegateCache.Instance.DividendGroupHasDuplicates);
        if (duplicates != null)
        {
            throw new InvalidDataException($"{Resources.Messages.ah()}{ticker}{Resources.Messages.Mf()}{duplicates.Key}{Resources.Messages.MF()}");
        }

        // The tie-break keys after ex-date give records that share an ex-date a repeatable order
        // from call to call.
        return dividends
            .OrderBy(DelegateCache.Instance.DividendExDate)
            .ThenBy(DelegateCache.Instance.DividendRecordId, StringComparer.Ordinal)
            .ThenBy(DelegateCache.Instance.DividendCashAmount, Comparer<decimal?>.Default)
            .ThenBy(DelegateCache.Instance.DividendCurrency, StringComparer.Ordinal)
            .ToArray();
    }

    public async Task<MassiveQuoteTick?> GetLatestLiveBackfillQuoteTickAsync(string symbol, DateTime fromDate, DateTime toDate, bool useDelayedFeed, CancellationToken cancellationToken)
    {
        string resolvedSymbol = TradingVenueSymbolResolver.NormalizeMassiveSymbol(symbol, Resources.Messages.DJ());
        (fromDate, toDate) = NormalizeUtcRange(fromDate, toDate, Resources.Messages.MG());
        long startTicks = MassiveQuoteArchive.ToUnixNanoseconds(fromDate);
        // The end bound is widened by 100 nanoseconds. Checked arithmetic throws OverflowException
        // near long.MaxValue instead of wrapping to a negative bound.
        long endTicks = checked(MassiveQuoteArchive.ToUnixNanoseconds(toDate) + 100L);

        string path = string.Concat(Resources.Messages.kn(), Uri.EscapeDataString(resolvedSymbol));
        IReadOnlyDictionary<string, string> query = new Dictionary<string, string>
        {
            [Resources.Messages.dl()] = startTicks.ToString(CultureInfo.InvariantCulture),
            [Resources.Messages.dM()] = endTicks.ToString(CultureInfo.InvariantCulture),
            [Resources.Messages.dm()] = Resources.Messages.km(),
            [Resources.Messages.dn()] = Resources.Messages.dO(),
            [Resources.Messages.@do()] = Resources.Messages.Mg()
        };

        // All pages are collected before any are parsed, so a failure while paging means no tick
        // is returned.
        JsonElement[] results = await RestClient.EnumerateAllAsync(path, query, cancellationToken, useDelayedFeed).ToArrayAsync(cancellationToken).ConfigureAwait(false);

        MassiveQuoteTick? latest = null;
        for (int index = 0; index < results.Length; index++)
        {
            MassiveQuoteTick candidate = ParseQuoteTick(results[index], resolvedSymbol, startTicks, endTicks, null);
            // A later SIP timestamp wins, and on a tie the higher sequence number wins. When both
            // values are equal, the earlier result stays. An empty result set returns null.
            if (latest is null
                || candidate.SipTimestampNanoseconds > latest.SipTimestampNanoseconds
                || (candidate.SipTimestampNanoseconds == latest.SipTimestampNanoseconds && candidate.SequenceNumber > latest.SequenceNumber))
            {
                latest = candidate;
            }
        }

        return latest;
    }
}
