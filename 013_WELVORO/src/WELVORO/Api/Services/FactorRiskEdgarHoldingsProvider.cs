/*
 * Provides benchmark holdings. The part here turns a column-shaped filing index into Filing
 * records. Five arrays are read side by side at the same index. Only two accepted form types are
 * kept. Filings whose filing date or UTC acceptance date is after backfillFrom are skipped.
 * Malformed dates, accession numbers or a report period later than its filing date throw
 * InvalidDataException. A record key carries the fields that tell one holdings lookup from
 * another.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WELVORO.Api.Services;

public sealed partial class FactorRiskEdgarHoldingsProvider : IFactorRiskBenchmarkHoldingsProvider, IDisposable
{
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes, i.e. 8 MiB.
    /// </summary>
    private const int MaxResponseBytes = 8 * 1024 * 1024;
    private readonly HttpClient httpClient;
    private DateTimeOffset lastCompanyTicker;

    /// <summary>
    /// As a record it compares and hashes by value, so keys built from equal fields match;
    /// differing Limit values give distinct keys.
    /// </summary>
    internal sealed record HoldingsCacheKey(
        string BenchmarkId,
        string Cik,
        string SeriesId,
        string AsOfKey,
        int Limit);

    private sealed record Filing(DateOnly Period, DateOnly Filed, DateTimeOffset Accepted, string Accession, string Form);

    private static List<Filing> ParseFilingIndex(JsonElement root, DateOnly backfillFrom)
    {
        JsonElement forms = root.GetProperty(Resources.ProviderCatalog.BzR());
        JsonElement reportDates = root.GetProperty(Resources.ProviderCatalog.dIz());
        JsonElement filingDates = root.GetProperty(Resources.ProviderCatalog.diA());
        JsonElement accessions = root.GetProperty(Resources.ProviderCatalog.dia());
        JsonElement acceptanceDateTimes = root.GetProperty(Resources.ProviderCatalog.diB());
        // forms is left out of this check. GetArrayLength below throws InvalidOperationException
        // if it is not an array, and a shorter sibling array makes its indexer throw.
        if (new JsonElement[]
        {
            reportDates,
            filingDates,
            accessions,
            acceptanceDateTimes
        }.Any((JsonElement value) => value.ValueKind != JsonValueKind.Array))
        {
            throw new InvalidDataException(Resources.ProviderCatalog.dib());
        }

        List<Filing> output = new List<Filing>();
        for (int index = 0; index < forms.GetArrayLength(); index++)
        {
            string form = forms[index].GetString();
            if (form != Resources.ProviderCatalog.dic() && form != Resources.ProviderCatalog.diC())
            {
                continue;
            }

            // The filing-date cutoff is applied before the other columns are parsed, so skipped
            // rows are never validated.
            DateOnly filed = ParseFilingDate(filingDates[index].GetString());
            if (filed > backfillFrom)
            {
                continue;
            }

            DateOnly period = ParseFilingDate(reportDates[index].GetString());
            // A report period after its filing date is treated as corrupt data, not skipped.
            if (period > filed)
            {
                throw new InvalidDataException(Resources.ProviderCatalog.diD());
            }

            // A null accession falls back to a fixed string, which must still pass the pattern
            // test.
            string accession = accessions[index].GetString() ?? Resources.ProviderCatalog.Bh();
            if (!Regex.IsMatch(accession, Resources.ProviderCatalog.did()))
            {
                throw new InvalidDataException(Resources.ProviderCatalog.diE());
            }

            // AssumeUniversal reads a timestamp without an offset as UTC.
            if (!DateTimeOffset.TryParse(acceptanceDateTimes[index].GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset accepted))
            {
                throw new InvalidDataException(Resources.ProviderCatalog.die());
            }

            // The date is taken in UTC. A filing accepted late on the cutoff day at a negative
            // offset can land on the next UTC day and be skipped.
            if (DateOnly.FromDateTime(accepted.UtcDateTime) > backfillFrom)
            {
                continue;
            }

            output.Add(new Filing(period, filed, accepted, accession, form));
        }

        // Records keep source order, and the list is empty when nothing passes.
        return output;
    }
}
