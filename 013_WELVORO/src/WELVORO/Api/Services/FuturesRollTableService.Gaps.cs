using WELVORO.Api.Models;
using WELVORO.Api.Services.Instruments;
using WELVORO.Core.Configuration;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data.Futures;

namespace WELVORO.Api.Services;

/// <summary>
/// A provider's futures roll table: each contract's roll by the product rule, with the manual
/// overrides of roll date and offset kept as instrument overrides of the provider's market.
/// </summary>
public sealed partial class FuturesRollTableService
{
    public FuturesRollTableService(WelvoroConfiguration configuration, SymbolPropertiesDatabase db)
        : this(configuration.DataFolder!, db, static () => DateTime.UtcNow)
    {
    }

    internal FuturesRollTableService(string appDataPath, SymbolPropertiesDatabase db, Func<DateTime> nowUtc)
    {
        _appDataPath = appDataPath;
        _db = db;
        _nowUtc = nowUtc;
    }

    /// <summary>
    /// The rows whose roll trading date falls in the range (from today, Chicago time, for a year
    /// when not given): every product's for an empty contract, a product's for its root, or one
    /// contract's for its symbol.
    /// </summary>
    public Task<IReadOnlyList<FuturesRollTableRow>> ListAsync(string account, string contract, DateOnly? from, DateOnly? to, CancellationToken cancellationToken)
    {
        var start = from ?? DateOnly.FromDateTime(CmeGlobexSession.ToChicago(_nowUtc()));
        var end = to ?? start.AddYears(1);
        if (end < start)
            throw new FuturesRollTableException(400, FuturesRollErrorCodes.InvalidRequest, "rollTradingDateTo is before rollTradingDateFrom.");

        IReadOnlyList<FuturesRollTableRow> rows;
        if (string.IsNullOrWhiteSpace(contract) || FuturesProductCatalog.TryGet(contract.Trim().ToUpperInvariant(), out _))
        {
            var products = string.IsNullOrWhiteSpace(contract) ? FuturesProductCatalog.All : [RequireProduct(contract)];
            var overrides = FuturesRollOverrides.Load(_appDataPath, account);
            var first = start.AddMonths(-13);
            var months = (end.Year - first.Year) * 12 + end.Month - first.Month + 16;
            rows = products
                .SelectMany(product => FuturesRollRules.BuildCalendar(product, first.Year, first.Month, months, ResolveContracts(account),
                    FuturesRollRules.ReadDaysOverride(_appDataPath, account, product.Root), overrides))
                .Where(entry => entry.RollTradingDate >= start && entry.RollTradingDate <= end)
                .Select(entry => ToRow(account, entry, overrides))
                .OrderBy(row => row.RollTradingDate).ThenBy(row => row.Symbol, StringComparer.Ordinal)
                .ToList();
        }
        else
        {
            rows = [Row(account, contract)];
        }

        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(rows);
    }

    public Task<FuturesRollTableRow> GetRowAsync(string account, string contract, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Row(account, contract));
    }

    /// <summary>
    /// Sets, keeps or clears the roll date and offset of one contract. A new date must pass the
    /// override rules, and no change is taken once the contract has rolled.
    /// </summary>
    public Task<FuturesRollTableRow> SetOverrideAsync(string account, string contract, DateOnly? rollTradingDate, decimal? offset,
        bool clear, bool clearRollTradingDate, bool clearOffset, CancellationToken cancellationToken)
    {
        var (product, concrete, contractMonth) = ParseContract(contract);
        var store = new InstrumentOverrideStore(_appDataPath);
        var existing = FindOverride(store, account, concrete);
        var newDate = clear || clearRollTradingDate ? null : rollTradingDate ?? existing?.RollTradingDate;
        var newOffset = clear || clearOffset ? null : offset ?? existing?.RollOffset;
        if (newDate.HasValue)
            ValidateRollOverride(account, product, concrete, contractMonth, newDate.Value);
        EnsureRollChangeAllowed(account, product, concrete, contractMonth, newDate);
        SaveOverride(store, existing, account, concrete, contractMonth, newDate, newOffset);
        return GetRowAsync(account, concrete, cancellationToken);
    }

    /// <summary>Removes the roll override of a contract, which then rolls by its rule again.</summary>
    public void DeleteOverride(string account, string contract)
    {
        var (product, concrete, contractMonth) = ParseContract(contract);
        EnsureRollChangeAllowed(account, product, concrete, contractMonth, null);
        var store = new InstrumentOverrideStore(_appDataPath);
        SaveOverride(store, FindOverride(store, account, concrete), account, concrete, contractMonth, null, null);
    }

    /// <summary>
    /// Removes the frozen offsets of the rolls out of the contract from the continuous series'
    /// offsets file, as the continuous-futures builder keeps it; the file goes when none remain.
    /// </summary>
    public async Task DeleteFrozenOffsetAsync(string account, string contract, CancellationToken cancellationToken)
    {
        var (product, concrete, _) = ParseContract(contract);
        var path = Path.Combine(_appDataPath, App.Text.StringTable.Literal89(), account.Trim().ToLowerInvariant(), ".continuous",
            FuturesSymbology.ContinuousSymbol(product.Root) + ".offsets.json");
        var offsets = FuturesRollOffsetStore.Read(path);
        var kept = offsets.Where(offset => !string.Equals(offset.FromSymbol, concrete, StringComparison.OrdinalIgnoreCase)).ToList();
        if (kept.Count == offsets.Count)
            return;
        if (kept.Count == 0)
            File.Delete(path);
        else
            await FuturesRollOffsetStore.WriteAsync(path, account, product.Root, kept, cancellationToken).ConfigureAwait(false);
    }

    private FuturesRollTableRow Row(string account, string contract)
    {
        var (product, concrete, contractMonth) = ParseContract(contract);
        var start = new DateOnly(contractMonth / 100, contractMonth % 100, 1).AddMonths(-13);
        var overrides = FuturesRollOverrides.Load(_appDataPath, account);
        var entry = FuturesRollRules.BuildCalendar(product, start.Year, start.Month, 16, ResolveContracts(account),
                FuturesRollRules.ReadDaysOverride(_appDataPath, account, product.Root), overrides)
            .FirstOrDefault(e => e.ContractMonth == contractMonth)
            ?? throw new FuturesRollTableException(404, FuturesRollErrorCodes.NotFound, $"{concrete} is not in the roll table.");
        return ToRow(account, entry, overrides);
    }

    private static FuturesRollTableRow ToRow(string account, FuturesRollCalendarEntry entry, FuturesRollOverrides overrides) => new(
        account, entry.Symbol, entry.ContractMonth, entry.ExpirationDate, entry.FirstNoticeDate, entry.RollTradingDate,
        entry.RuleRollTradingDate, entry.RollTimeUtc, entry.RollDateOverridden, overrides.FindOffset(entry.Symbol, entry.ContractMonth));

    /// <summary>
    /// The expiration of a contract as the provider's own instrument rows give it; none for a
    /// contract without a row, whose expiration the catalog then estimates.
    /// </summary>
    private Func<string, FuturesContractDates?> ResolveContracts(string account) => symbol =>
        _db.TryGetExactSymbolProperties(symbol, account, out var properties) && properties.ExpirationDate is not null
            ? new FuturesContractDates(properties.ExpirationDate, null)
            : null;

    private static FuturesProduct RequireProduct(string root)
        => FuturesProductCatalog.TryGet(root.Trim().ToUpperInvariant(), out var product)
            ? product
            : throw new FuturesRollTableException(400, FuturesRollErrorCodes.InvalidRequest, $"Unknown futures root '{root}'.");

    private static SymbolPropertiesOverride? FindOverride(InstrumentOverrideStore store, string account, string concrete)
        => store.LoadOverrides().FirstOrDefault(o => string.Equals(o.Market, account, StringComparison.OrdinalIgnoreCase)
            && string.Equals(o.Symbol, concrete, StringComparison.OrdinalIgnoreCase));

    private static void SaveOverride(InstrumentOverrideStore store, SymbolPropertiesOverride? existing, string account, string concrete,
        int contractMonth, DateOnly? rollTradingDate, decimal? offset)
    {
        var updated = (existing ?? new SymbolPropertiesOverride { Market = account, Symbol = concrete }) with
        {
            RollTradingDate = rollTradingDate,
            RollOffset = offset,
            RollContractMonth = rollTradingDate.HasValue || offset.HasValue ? contractMonth : null,
        };
        if (InstrumentManagerMapper.IsEmpty(updated))
        {
            if (existing is not null)
                store.Delete(account, concrete, false);
        }
        else
        {
            store.Save(updated);
        }

        FuturesRollOverrides.Invalidate();
    }
}
