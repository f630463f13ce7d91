/*
 * Adds ticker-level queries to the service: listing active symbols, reading a dated classification
 * or the current details for one ticker, and fetching trade ticks. The single-ticker queries
 * normalize the symbol, fetch one page through ReadPageAsync, and return null when that yields
 * nothing. The symbol list falls back to loading all ticker details when the listing call returns
 * null.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

/// <summary>
/// Fetches stock reference data from the Polygon / Massive.com REST API.
/// </summary>
public sealed partial class MassiveDataService : IDisposable
{
    public async Task<IReadOnlyList<string>> GetActiveTickersAsync(CancellationToken ct = default)
    {
        IReadOnlyList<string>? symbols = await ListTickerSymbolsAsync(ct).ConfigureAwait(false);
        // Only a null result triggers the fallback below; an empty list is returned as it is.
        if (symbols is not null)
            return symbols;

        IReadOnlyCollection<MassiveTickerDetails> rows = await LoadAllTickerDetailsAsync(ct).ConfigureAwait(false);
        // The fallback list is sorted with a case-insensitive ordinal comparison.
        return rows.Select(r => r.Ticker).OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public async Task<MassiveTickerClassification?> GetClassificationAsync(
        string ticker,
        DateOnly date,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ticker);
        ObjectDisposedException.ThrowIf(disposed, this);
        // Rejects the default date (0001-01-01) and any date after today's UTC date.
        if (date == default || date > DateOnly.FromDateTime(DateTime.UtcNow))
            throw new ArgumentOutOfRangeException(nameof(date));

        string effective = TradingVenueSymbolResolver.NormalizeMassiveReferenceSymbol(ticker);
        // After normalization the symbol must be 1 to 64 ASCII letters, digits, dots or hyphens.
        // For example, "BRK.B" passes, but a symbol that still contains a space fails.
        if (effective.Length == 0 || effective.Length > 64 || effective.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '.' and not '-'))
            throw new ArgumentException("Ticker does not conform to supported Massive symbol grammar.", nameof(ticker));

        (string matchedTicker, JsonElement root)? result = await ReadPageAsync(
            effective,
            ct,
            new Dictionary<string, string> { ["date"] = date.ToString("O", CultureInfo.InvariantCulture) }).ConfigureAwait(false);

        if (result is null)
            return null;

        (string matched, JsonElement root) = result.Value;
        // Active and Delisted are read with the flag set to false, unlike the other fields. The
        // digest is the lowercase hex SHA-256 of the page root's raw JSON text.
        return new MassiveTickerClassification(
            Ticker: matched,
            Cik: ReadOptionalString(root, "cik", true),
            Sic: ReadOptionalString(root, "sic_code", true),
            Locale: ReadOptionalString(root, "locale", true),
            Market: ReadOptionalString(root, "market", true),
            Active: ReadOptionalString(root, "active", false),
            Delisted: ReadOptionalString(root, "delisted", false),
            EffectiveDate: date,
            RetrievedAtUtc: DateTimeOffset.UtcNow,
            PayloadDigestHex: Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(root.GetRawText()))));
    }

    public async Task<MassiveTickerDetails?> GetTickerDetailsAsync(
        string ticker,
        CancellationToken ct = default)
    {
        // Unlike GetClassificationAsync, this method does no grammar or disposal checks and passes
        // no date query.
        string effective = TradingVenueSymbolResolver.NormalizeMassiveReferenceSymbol(ticker);

        (string matchedTicker, JsonElement root)? result = await ReadPageAsync(effective, ct, null).ConfigureAwait(false);
        if (result is null)
            return null;

        (string matched, JsonElement root) = result.Value;
        return ParseTickerDetails(root, matched);
    }

    public async Task<IReadOnlyList<MassiveTradeTick>> GetTradeTicksAsync(
        string ticker,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken ct = default)
    {
        // The ticker goes through NormalizeHistoricalStockTicker, not the reference-symbol
        // normalizer that the methods above use.
        return await GetTradeTicksPreferringFlatFilesAsync(NormalizeHistoricalStockTicker(ticker), fromUtc, toUtc, ct).ConfigureAwait(false);
    }
}
