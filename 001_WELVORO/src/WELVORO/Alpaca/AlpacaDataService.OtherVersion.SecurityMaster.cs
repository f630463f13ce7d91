/*
 * Builds a crypto security master from the loaded instrument map: a CSV of symbol specs and a JSON
 * download schedule for the chosen symbols, each written through an atomic file writer. It also
 * replays historical bars or ticks for one symbol inside an opened session. Finally, it lists the
 * project's universe symbols that the REST API reports as active crypto assets. Validation of the
 * whole request happens before any directory is created or any file is written.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    /// <summary>
    /// Refreshes the Alpaca security master and writes the symbols CSV and the schedule JSON file.
    /// </summary>
    public async Task<AlpacaSecurityMasterResult> RefreshSecurityMasterCsvAsync(
        IReadOnlyCollection<string>? requestedSymbols = null,
        CancellationToken ct = default)
    {
        // The sorted key set is both the default selection and the list that requested symbols are
        // checked against.
        var assets = await LoadInstrumentMapAsync(ct).ConfigureAwait(false);
        var available = assets.Keys.OrderBy(x => x, StringComparer.Ordinal).ToArray();

        if (available.Length == 0)
            throw new InvalidDataException(Resources.Messages.mI());

        // A null request means all symbols; otherwise blanks are dropped and entries are trimmed,
        // upper-cased and de-duplicated, so [" btc/usd", "BTC/USD", ""] becomes ["BTC/USD"].
        var selected = requestedSymbols == null
            ? available
            : requestedSymbols
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToUpperInvariant())
                .Distinct(StringComparer.Ordinal)
                .ToArray();

        // A request holding only blank entries falls back to every available symbol instead of
        // producing empty files.
        if (selected.Length == 0)
            selected = available;

        // One unknown symbol aborts the whole refresh, and the message lists every unknown one.
        var unavailable = selected.Except(available, StringComparer.Ordinal).ToArray();
        if (unavailable.Length > 0)
            throw new InvalidDataException(Resources.Messages.mi() + string.Join(Resources.Messages.mJ(), unavailable));

        string symbolsPath = Path.Combine(dataFolder, Resources.Messages.Gs(), Resources.Messages.mK());
        string schedulePath = Path.Combine(dataFolder, Resources.Messages.Gs(), Resources.Messages.mj());
        // Both paths share the same parent folder, so creating it once covers the symbols file
        // too.
        Directory.CreateDirectory(Path.GetDirectoryName(schedulePath)!);

        StringBuilder symbols = new(Resources.Messages.mk());

        // CSV rows come out in ordinal order whatever order was requested.
        foreach (string symbol in selected.Order(StringComparer.Ordinal))
        {
            // The indexer cannot miss here because unknown symbols were already rejected.
            AlpacaSymbolSpec asset = assets[symbol];
            // The symbol is expected in BASE/QUOTE form; the two halves fill separate columns.
            string[] pair = symbol.Split('/');

            long quantityIncrement = CryptoQuantityEncoding.Encode(asset.QuantityIncrement);

            // This is the largest long not above long.MaxValue that differs from the encoded
            // minimum size by a whole multiple of the increment. With 100 as the ceiling, size 7
            // and increment 5, it gives 100 - (93 % 5) = 97. A zero increment throws
            // DivideByZeroException.
            long minimumOrderNotional = long.MaxValue - (long.MaxValue - CryptoQuantityEncoding.Encode(asset.MinimumOrderSize)) % quantityIncrement;

            // Numbers use the invariant culture so the decimal separator does not follow the
            // machine locale; the description goes through EscapeQuotedValue.
            symbols.AppendJoin(',',
                    Resources.Messages.Bi(),
                    symbol,
                    Resources.Messages.ah(),
                    EscapeQuotedValue(asset.Description),
                    pair[0],
                    pair[1],
                    Resources.Messages.mL(),
                    asset.PriceIncrement.ToString(CultureInfo.InvariantCulture),
                    Resources.Messages.mL(),
                    symbol,
                    asset.MinimumOrderSize.ToString(CultureInfo.InvariantCulture),
                    CryptoQuantityEncoding.Decode(minimumOrderNotional).ToString(CultureInfo.InvariantCulture),
                    Resources.Messages.mL(),
                    Resources.Messages.ml(),
                    Resources.Messages.mM(),
                    asset.QuantityIncrement.ToString(CultureInfo.InvariantCulture),
                    Resources.Messages.mL())
                .Append('\n');
        }

        // The symbols file is written before the schedule, so a failure in the second write leaves
        // the new CSV in place.
        await AmmbAtomicFileWriter.WriteAsync(
            symbolsPath,
            async (source, token) => await source.WriteAsync(Encoding.UTF8.GetBytes(symbols.ToString()), token)
                .ConfigureAwait(false),
            ct).ConfigureAwait(false);

        // Unlike the CSV, schedule entries follow the selection order, which is unsorted when
        // symbols were requested. Daily lookback is computed per symbol from the current UTC time,
        // while hourly lookback is the retention window's day count.
        await AmmbAtomicFileWriter.WriteAsync(
            schedulePath,
            async (sink, token) => await sink.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(
                    selected
                        .Select(
                            symbol => new object[]
                            {
                                symbol,
                                1,
                                Resources.Messages.GJ(),
                                new[]
                                {
                                    new[] {0, 86_399}
                                },
                                new object[]
                                {
                                    new[]
                                    {
                                        (int)AlpacaDownloadResolution.Daily,
                                        TradingUniverse.DaysBackFromDailyAnchor(
                                            symbol,
                                            DateTime.UtcNow,
                                            TimeSpan.FromDays(RetentionPolicy.RollingWindowDays))
                                    },
                                    new[]
                                    {
                                        (int)AlpacaDownloadResolution.Hourly,
                                        RetentionPolicy.RollingWindowDays
                                    }
                                }
                            })
                        .ToArray()))
                .ConfigureAwait(false),
            ct).ConfigureAwait(false);

        // Only successful runs reach this point; every failure above surfaces as an exception.
        return new AlpacaSecurityMasterResult
        {
            Success = true,
            SymbolCount = selected.Length,
            SymbolsPath = symbolsPath,
            SchedulePath = schedulePath
        };
    }


    public async Task<long> ReplayHistoricalBarsAsync(
        string symbol,
        Timeframe timeframe,
        DateTime start,
        DateTime end,
        CancellationToken ct = default)
    {
        using IDisposable? session = await OpenSessionAsync(ct).ConfigureAwait(false);

        Symbol resolved = TradingVenueSymbolResolver.ResolveForDataFeed(symbol, DataVenueId);

        // Minute and Daily go through the bar download with their own resource names, and Tick
        // uses the tick download. Any other timeframe throws, naming the value in the message.
        return timeframe switch
        {
            Timeframe.Minute => await DownloadBarsAsync(resolved, Resources.Messages.Fb(),
                    AlpacaDownloadResolution.Minute, start, end, ct, true)
                .ConfigureAwait(false),
            Timeframe.Daily => await DownloadBarsAsync(resolved, Resources.Messages.FB(),
                    AlpacaDownloadResolution.Daily, start, end, ct, true)
                .ConfigureAwait(false),
            Timeframe.Tick => await DownloadTicksAsync(resolved, start, end, ct, true)
                .ConfigureAwait(false),
            _ => throw new NotSupportedException(Resources.Messages.mm() + timeframe + Resources.Messages.I())
        };
    }

    public async Task<IReadOnlyList<AlpacaInstrumentListing>> ListInstrumentsAsync(CancellationToken ct = default)
    {
        using IDisposable? session = await OpenSessionAsync(ct).ConfigureAwait(false);

        Dictionary<string, AlpacaCryptoAsset> assets = await _rest.GetActiveCryptoAssetsAsync(ct).ConfigureAwait(false);
        // An ordinal set over the active asset keys gives case-sensitive lookups for each resolved
        // symbol.
        HashSet<string> available = new(assets.Keys, StringComparer.Ordinal);
        HashSet<string> qualified = new(StringComparer.Ordinal);

        // Names that resolve to a blank symbol or to an inactive asset are skipped. The set
        // collapses several names that map to the same symbol.
        foreach (string? instrument in SymbolUniverseState.Instance.ProjectNames(DataVenueId))
        {
            Symbol symbol = TradingVenueSymbolResolver.Resolve(instrument, DataVenueId);
            if (string.IsNullOrWhiteSpace(symbol.FixSymbol))
                continue;

            if (!available.Contains(symbol.FixSymbol))
                continue;

            qualified.Add(symbol.FixSymbol);
        }

        // The result is sorted ordinally, so it does not depend on the order of the universe
        // names.
        return qualified.OrderBy(x => x, StringComparer.Ordinal).Select(x => new AlpacaInstrumentListing(x))
            .ToArray();
    }
}
