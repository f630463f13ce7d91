/*
 * Validates one JSON trade record and flattens it into a name-to-text map. Numeric fields are
 * normalized to invariant text, ranges and price precision are checked, and known administrative
 * zero-price records are flagged. The row is then run through the trade tick parser, so a record
 * that would fail parsing is rejected here. The rest of the file routes aggregate bar writes
 * through second-archive preparation and marks which per-symbol archive slices received quote
 * ticks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using Messages = Resources.Messages;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Every rejection surfaces as InvalidDataException; on success the out timestamp holds the
    /// validated value also written into the map.
    /// </summary>
    internal static Dictionary<string, string> FlattenJsonFields(JsonElement element, string ticker, out long timestamp, bool compact = false)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(Messages.dz());
        }

        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            string name = property.Name;
            // Names equal to keys this method generates, plus the compact key when compact is set,
            // are rejected so source data cannot collide with generated output; a repeated name is
            // rejected too, since TryAdd would keep only the first.
            bool isGeneratedName = name == Messages.EA() || name == Messages.Ea();
            bool reserved = isGeneratedName || (compact && name == Messages.EB());
            if (reserved)
            {
                throw new InvalidDataException(Messages.Eb());
            }

            JsonElement value = property.Value;
            // Strings keep their unquoted value, null becomes the shared null marker, and any
            // other kind keeps its raw JSON text.
            string text = value.ValueKind switch { JsonValueKind.String => value.GetString(), JsonValueKind.Null => Messages.DJ(), _ => value.GetRawText() };
            bool duplicate = !values.TryAdd(name, text);
            if (duplicate)
            {
                throw new InvalidDataException(Messages.Eb());
            }
        }

        // An absent ticker is allowed; a present one must be a string equal, ordinally, to the
        // requested ticker.
        if (element.TryGetProperty(Messages.Bw(), out JsonElement tickerElement) && (tickerElement.ValueKind != JsonValueKind.String || tickerElement.GetString() != ticker))
        {
            throw new InvalidDataException(Messages.EC());
        }

        timestamp = ReadPositiveLong(element, Messages.bx(), ticker);
        // This conversion and the decimal read below are called only for their checks; their
        // results are not kept.
        UnixMicrosToDateTime(timestamp, ticker, Messages.Ec());
        ReadPositiveDecimal(element, Messages.CB(), ticker);
        decimal price = ReadNonNegativeDecimal(element, element.TryGetProperty(Messages.Cb(), out _) ? Messages.Cb() : Messages.CC(), ticker);
        // The price may have at most nine decimal places and must fit a long once scaled: 12.5
        // becomes 12500000000 and passes, while 0.0000000001 becomes 0.1 and is rejected.
        long scale = decimal.Truncate(price) == price ? 1L : 1000000000L;
        decimal scaledPrice = price * scale;
        if (scaledPrice != decimal.Truncate(scaledPrice) || scaledPrice > long.MaxValue)
        {
            throw new InvalidDataException(Messages.ED());
        }

        // Ticker and timestamp are rewritten in canonical form over the text stored during
        // enumeration.
        values[Messages.Bw()] = ticker;
        values[Messages.bx()] = timestamp.ToString(CultureInfo.InvariantCulture);
        // Fields that are present are re-rendered through the typed readers; a null result stores
        // the null marker.
        foreach (string name in new[] { Messages.CE(), Messages.Ce(), Messages.bY(), Messages.by() })
        {
            if (element.TryGetProperty(name, out _))
            {
                values[name] = GetOptionalLong(element, name)?.ToString(CultureInfo.InvariantCulture) ?? Messages.DJ();
            }
        }

        foreach (string name in new[] { Messages.CD(), Messages.Cf(), Messages.CG(), Messages.ds() })
        {
            if (element.TryGetProperty(name, out _))
            {
                values[name] = GetOptionalInt(element, name)?.ToString(CultureInfo.InvariantCulture) ?? Messages.DJ();
            }
        }

        // When set, the first of these fields must be positive and the second non-negative.
        long? positiveValue = GetOptionalLong(element, Messages.bY());
        if (positiveValue.HasValue && positiveValue.GetValueOrDefault() <= 0L)
        {
            throw new InvalidDataException(Messages.Ed());
        }

        long? nonNegativeValue = GetOptionalLong(element, Messages.by());
        if (nonNegativeValue.HasValue && nonNegativeValue.GetValueOrDefault() < 0L)
        {
            throw new InvalidDataException(Messages.Ed());
        }

        if (element.TryGetProperty(Messages.Cd(), out _))
        {
            // Read only so the typed reader can check the field; the value is unused.
            GetOptionalString(element, Messages.Cd());
        }

        IReadOnlyList<int>? conditions = null;
        // An explicit JSON null keeps conditions null and stores the null marker; otherwise the
        // codes are joined with commas between the two delimiter strings, and a missing list
        // counts as empty.
        if (element.TryGetProperty(Messages.Cc(), out JsonElement conditionsElement))
        {
            if (conditionsElement.ValueKind != JsonValueKind.Null)
            {
                conditions = GetOptionalIntList(element, Messages.Cc()) ?? Array.Empty<int>();
            }

            values[Messages.Cc()] = conditions == null ? Messages.DJ() : string.Concat(Messages.EE(), string.Join(',', conditions), Messages.Ee());
        }

        // Runs after the fields above are stored, so the flag overrides any stored CD value.
        if (IsAdministrativeZeroQuote(element, price, conditions))
        {
            values[Messages.CD()] = Messages.EF();
        }

        // Columns with no value become empty strings, and the price column gets the invariant
        // decimal. Dividing by 100 turns the timestamp, taken as nanoseconds, into DateTime ticks;
        // the parse result is not used.
        string[] fields = columnNames.Select(column => values.GetValueOrDefault(column, string.Empty)).ToArray();
        fields[columnIndex] = price.ToString(CultureInfo.InvariantCulture);
        ParseTradeTick(fields, EmptyScopeCache, ticker, DateTime.UnixEpoch.AddTicks(timestamp / 100L));

        // The encoder receives the already normalized values.
        if (compact)
        {
            values[Messages.EB()] = CompactRestTradeJson.Encode(element, values);
        }
        else
        {
            values[Messages.Ea()] = element.GetRawText();
        }

        return values;
    }

    /// <summary>
    /// A zero price qualifies only when the CD field exists and the conditions are an all-number
    /// JSON array of distinct codes; the archive quality rule makes the final call.
    /// </summary>
    private static bool IsAdministrativeZeroQuote(JsonElement element, decimal price, IReadOnlyList<int>? conditions)
    {
        if (price == 0m && element.TryGetProperty(Messages.CD(), out _))
        {
            if (!element.TryGetProperty(Messages.Cc(), out JsonElement conditionsElement) || conditionsElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            if (!conditionsElement.EnumerateArray().All(condition => condition.ValueKind == JsonValueKind.Number) || !HasDistinctConditionCodes(conditions))
            {
                return false;
            }

            return MassiveTradeArchiveQuality.IsKnownAdministrativeZero(price, conditions, 0);
        }

        return false;
    }

    /// <summary>
    /// Pairwise and quadratic: [12, 37, 12] fails at i = 0, index = 2. Null or empty lists return
    /// false, so an empty array never qualifies.
    /// </summary>
    private static bool HasDistinctConditionCodes(IReadOnlyList<int>? conditions)
    {
        if (conditions is null)
        {
            return false;
        }

        for (int i = 0; i < conditions.Count; i++)
        {
            int index = i + 1;
            while (index < conditions.Count)
            {
                if (conditions[i] == conditions[index])
                {
                    return false;
                }

                index++;
            }
        }

        return conditions.Count > 0;
    }

    /// <summary>
    /// The writer calls back with each candidate path and token so second-resolution provenance is
    /// prepared for it.
    /// </summary>
    internal Task WriteAggregateBars(Symbol symbol, IReadOnlyList<MassiveAggregateBar> bars, CancellationToken cancellationToken, MarketDataCoverageRange? replacement = null)
    {
        return dataWriter.WriteBarsWithReplaceAsync(symbol.Ticker, symbol.AssetClass, bars, (path, token) => PrepareSecondArchive(symbol, path, token), cancellationToken, replacement);
    }

    internal Task PrepareSecondArchive(Symbol symbol, string candidatePath, CancellationToken cancellationToken) =>
        MassiveSecondArchiveProvenance.PrepareCandidateAsync(BuildArchiveFilePath(symbol, MassiveDownloadResolution.Second), candidatePath, symbol, cancellationToken);

    /// <summary>
    /// Grouping uses ordinal comparison, so symbols differing only in case get separate entries.
    /// </summary>
    private static Dictionary<string, ArchiveSlice[]> GroupScopesBySymbol(string symbol, DateTime day, IReadOnlyList<MassiveArchiveSecurityWindow> windows)
    {
        var dayRange = GetDayRange(day, symbol);
        // Each window becomes a slice of its symbol over the window's own span, in the window's
        // security identity; HasRows starts false until a row lands in it.
        return windows.GroupBy(window => window.Symbol, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Select(window => new ArchiveSlice(window.FromUtc, window.ToUtc, window.SecurityIdentity)).ToArray(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Slices are half-open. A single slice is only range-checked, never marked; with several,
    /// every containing slice is marked, so overlapping slices are all flagged on the shared
    /// objects.
    /// </summary>
    private static bool IsTimestampInScopes(ArchiveSlice[] scopes, long timestamp)
    {
        if (scopes.Length == 1)
        {
            return timestamp >= scopes[0].FromNs && timestamp < scopes[0].ToNs;
        }

        bool found = false;
        foreach (ArchiveSlice scope in scopes)
        {
            if (timestamp >= scope.FromNs && timestamp < scope.ToNs)
            {
                scope.HasRows = true;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Returns null when there is no map or no symbol has more than one slice, since single-slice
    /// checks never mark anything.
    /// </summary>
    private static Action<string, IReadOnlyList<MassiveQuoteTick>?>? CreateQuoteSink(IReadOnlyDictionary<string, ArchiveSlice[]>? scopesBySymbol)
    {
        if (scopesBySymbol is null || !scopesBySymbol.Values.Any(scopes => scopes.Length > 1))
        {
            return null;
        }

        return (symbol, ticks) =>
        {
            // Null batches and symbols outside the map are ignored.
            if (ticks is null || !scopesBySymbol.TryGetValue(symbol, out ArchiveSlice[]? scopes))
            {
                return;
            }

            foreach (MassiveQuoteTick tick in ticks)
            {
                // The SIP nanosecond timestamp is preferred over the converted UTC time; the
                // result is dropped, as only the marking matters.
                IsTimestampInScopes(scopes, tick.SipTimestampNanoseconds ?? MassiveQuoteArchive.ToUnixNanoseconds(tick.TimestampUtc));
            }
        };
    }
}
