/*
 * Builds the equity security master from Alpaca data. The active asset list becomes sorted
 * instrument listings, the caller's symbols are normalized and checked against them, and the
 * market calendar is serialized into a schedule file before the instrument catalog is saved. Every
 * validation failure throws InvalidDataException before any file is written. Crypto configurations
 * take a separate path that reports only success.
 */
using System.Collections.Concurrent;
using System.Text;
using WELVORO.Core;
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Data.Loading;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    /// <summary>
    /// Refreshes the security master: checks the requested symbols against the active Alpaca asset catalog,
    /// atomically writes the trading schedule and saves the instrument catalog.
    /// </summary>
    public async Task<AlpacaSecurityMasterResult> RefreshSecurityMasterAsync(
        IReadOnlyCollection<string>? symbols,
        CancellationToken cancellationToken
    )
    {
        // The discard keeps the session open until the method returns, covering every fetch and
        // write below.
        using var _ = await OpenSessionAsync(cancellationToken).ConfigureAwait(false);
        // The crypto result carries only the success flag, so its count and paths stay at their
        // defaults.
        if (configuration.UseCrypto)
            return new AlpacaSecurityMasterResult { Success = await FetchSecurityMasterAsync(symbols, cancellationToken).ConfigureAwait(false) };
        var assets = await GetAssetsAsync(cancellationToken).ConfigureAwait(false);
        var instruments = AlpacaInstrumentCatalog.ToSortedListings(assets);
        var catalogSymbols = instruments.Select(item => item.Symbol)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
        if (catalogSymbols.Length == 0)
            throw new InvalidDataException("The active Alpaca asset catalog returned no tradable symbols.");
        // A null list or all-blank entries yield an empty array; for example, "aapl " and "AAPL"
        // both collapse to one "AAPL".
        var resolvedFromCatalog =
            symbols?.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim().ToUpperInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                .ToArray() ?? [];
        // An empty selection means the whole catalog.
        var resolved = resolvedFromCatalog.Length == 0 ? catalogSymbols : resolvedFromCatalog;
        var forSecurityMaster = new HashSet<string>(catalogSymbols, StringComparer.OrdinalIgnoreCase);
        // Any unmatched symbol aborts the refresh, so a typo cannot produce a partial schedule.
        var unknownSymbols = resolved.Where(value => !forSecurityMaster.Contains(value)).ToArray();
        if (unknownSymbols.Length != 0)
            throw new InvalidDataException(
                string.Concat(
                    "Selected symbols were not present in the active Alpaca asset catalog: ",
                    string.Join(", ", unknownSymbols),
                    ". Run security_refresh with an empty symbol list or confirm symbol names."));
        var now = DateTime.UtcNow;
        // The range runs through the end of the year five years past the current UTC year.
        var marketCalendarDates = await GetCalendarAsync(new DateOnly(2000, 1, 1), new DateOnly(now.Year + 5, 12, 31), cancellationToken).ConfigureAwait(false);
        if (marketCalendarDates.Count == 0) throw new InvalidDataException("Alpaca market calendar returned no trading days for the security-master range.");
        var schedulePath = Path.Combine(dataFolder, AlpacaMarketCalendar.RootDirectoryName, AlpacaMarketCalendar.CalendarFileName);
        var bytes = Encoding.UTF8.GetBytes(ScheduleBuilder.SerializeSchedule(resolved, marketCalendarDates));
        await AmmbAtomicFileWriter.WriteAsync(schedulePath,
            (stream, token) => stream.WriteAsync(bytes, token).AsTask(), cancellationToken).ConfigureAwait(false);
        // The catalog keeps every instrument, not just the resolved ones, and is saved only after
        // the schedule write succeeds.
        await AlpacaInstrumentCatalog.SaveCatalogAsync(dataFolder, instruments, cancellationToken).ConfigureAwait(false);
        return new AlpacaSecurityMasterResult
        {
            Success = true,
            SymbolCount = resolved.Length,
            SymbolsPath = AlpacaInstrumentCatalog.PathFor(dataFolder),
            SchedulePath = schedulePath
        };
    }
}
