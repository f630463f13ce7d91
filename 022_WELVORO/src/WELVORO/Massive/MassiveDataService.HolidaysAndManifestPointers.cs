/*
 * Fetches records from a REST endpoint, validates each JSON element and turns it into a
 * MassiveHolidayRecord, failing the whole call with InvalidDataException on the first malformed
 * entry. A second query decides whether an archive exists by matching the first search result
 * against the requested target. A pointer file, recognised by its file name, is resolved to a
 * sibling file whose name comes from a GUID stored in its JSON.
 */
using System.Buffers;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Data;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    public async Task<IReadOnlyList<MassiveHolidayRecord>> GetHolidaysAsync(CancellationToken cancellationToken = default)
    {
        using JsonDocument document = await this.RestClient.SendJsonAsync(Resources.Messages.Mu(), null, cancellationToken).ConfigureAwait(false);
        JsonElement root = document.RootElement;
        // The response root must be a JSON array; an object or scalar is rejected before any
        // element is read.
        if (root.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException(Resources.Messages.MV());
        }

        List<MassiveHolidayRecord> records = new List<MassiveHolidayRecord>();
        root = document.RootElement;
        foreach (JsonElement item in root.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException(Resources.Messages.Mv());
            }

            string dateText = ReadTrimmedString(item, Resources.Messages.ku(), Resources.Messages.MW());
            // Parsing is exact and culture-invariant, so a date in any other layout is rejected
            // rather than guessed.
            if (!DateOnly.TryParseExact(dateText, Resources.Messages.W(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date))
            {
                throw new InvalidDataException(Resources.Messages.Mw() + dateText + Resources.Messages.ah());
            }

            string exchange = ReadTrimmedString(item, Resources.Messages.Cf(), dateText);
            string name = ReadTrimmedString(item, Resources.Messages.cr(), exchange + Resources.Messages.aA() + dateText);
            string status = ReadTrimmedString(item, Resources.Messages.Gz(), exchange + Resources.Messages.aA() + dateText);
            DateTime? openUtc = ReadUtcDateMatching(item, Resources.Messages.MX(), exchange, date);
            DateTime? closeUtc = ReadUtcDateMatching(item, Resources.Messages.Mx(), exchange, date);
            // Open and close times must both be present or both absent; a record with only one of
            // them is rejected.
            if (openUtc.HasValue != closeUtc.HasValue)
            {
                throw new InvalidDataException(string.Concat(
                    Resources.Messages.MY(),
                    Resources.Messages.cA(),
                    exchange,
                    Resources.Messages.aA(),
                    dateText));
            }

            // closeUtc has a value here because the previous check rejected mismatched presence.
            // Open must be strictly earlier than close, so equal times also fail.
            if (openUtc.HasValue && openUtc.Value >= closeUtc!.Value)
            {
                throw new InvalidDataException(string.Concat(
                    Resources.Messages.My(),
                    Resources.Messages.cA(),
                    exchange,
                    Resources.Messages.aA(),
                    dateText));
            }

            records.Add(new MassiveHolidayRecord(exchange, date, name, status, openUtc, closeUtc));
        }

        return records;
    }

    /// <summary>
    /// Sends the target together with three fixed query parameters. A response without the results
    /// property yields false, while a results value that is not an array throws.
    /// </summary>
    private async Task<bool> ArchiveExistsAsync(string target, CancellationToken cancellationToken)
    {
        Dictionary<string, string> query = new Dictionary<string, string>
        {
            [Resources.Messages.Bw()] = target,
            [Resources.Messages.cS()] = Resources.Messages.lA(),
            [Resources.Messages.cU()] = Resources.Messages.lB(),
            [Resources.Messages.@do()] = Resources.Messages.Mg()
        };
        using JsonDocument document = await this.RestClient.SendJsonAsync(Resources.Messages.Lz(), query, cancellationToken).ConfigureAwait(false);
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty(Resources.Messages.EN(), out JsonElement results))
        {
            return false;
        }

        if (results.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException(Resources.Messages.mA());
        }

        // Only the first result is compared, ordinally and case-sensitively, so target "ABC"
        // against a returned "abc" gives false, and an empty array gives false.
        return results.GetArrayLength() > 0
            && string.Equals(ReadTrimmedString(results[0], Resources.Messages.Bw(), target), target, StringComparison.Ordinal);
    }

    /// <summary>
    /// Any path whose file name differs from the pointer name is returned unchanged. No file is
    /// read in that case.
    /// </summary>
    private static async Task<string> ResolveManifestPointerAsync(string path, CancellationToken cancellationToken)
    {
        if (Path.GetFileName(path) != Resources.Messages.KP())
        {
            return path;
        }

        byte[] array = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        using JsonDocument jsonDocument = JsonDocument.Parse(array);
        // GetProperty throws if the property is missing. A null or non-GUID string fails
        // TryParseExact and raises InvalidDataException.
        string? text = jsonDocument.RootElement.GetProperty(Resources.Messages.MZ()).GetString();
        if (!Guid.TryParseExact(text, Resources.Messages.gw(), out _))
        {
            throw new InvalidDataException(Resources.Messages.Mz());
        }

        // The text parsed as a GUID and so holds no directory separators, which keeps the resolved
        // file in the pointer's own directory.
        return Path.Combine(Path.GetDirectoryName(path)!, text + Resources.Messages.Kh());
    }
}
