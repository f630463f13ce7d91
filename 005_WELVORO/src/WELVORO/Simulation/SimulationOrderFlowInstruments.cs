/*
 * Maps symbols that end in the simulation suffix to cached futures contracts priced from a
 * per-product anchor, then builds simulator instrument contracts and market seeds from them.
 * TryResolve strips the suffix, parses the rest against the anchor trading date, checks the root
 * and the listed month, estimates the expiry and carries the anchor price over the time from the
 * December anchor expiry. Instrument creation, preset application and order-flow detection all go
 * through TryResolve. SimulationOrderFlowMarket keeps one engine per symbol, seeded by
 * ResolveMarketSeed from the contract and the market's mode and session seed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.Futures;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.Simulation;

/// <summary>
/// Futures whose simulation marks are driven by the shared order-flow engine.
/// </summary>
public static class SimulationOrderFlowInstruments
{
    /// <summary>
    /// Suffix that marks a symbol as a simulated order-flow future.
    /// </summary>
    public const string Suffix = ".SIM";

    public static readonly DateOnly AnchorTradingDate = new(2026, 10, 26);
    /// <summary>
    /// Annual carry rate, applied linearly to the December anchor for each year between the anchor
    /// expiry and a contract's expiry.
    /// </summary>
    public static readonly decimal CarryPerYear = 0.0235m;

    private static readonly DateOnly AnchorDecemberDate = new(2026, 12, 18);

    /// <summary>
    /// Keys are roots, matched case-insensitively. CreateProduct throws during static
    /// initialization if a root is missing from FuturesProductCatalog, so every root here must
    /// exist there. After the root, the arguments are the denominator, the December anchor price,
    /// volatility, impact, spread and reference liquidity.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SimulationOrderFlowProduct> Products =
        new Dictionary<string, SimulationOrderFlowProduct>(StringComparer.OrdinalIgnoreCase)
        {
            ["ES"] = CreateProduct(
                "ES", "ADU2026", 7703.00m, 0.0060, 1.0, 1.0, 1.0),
            ["MES"] = CreateProduct(
                "MES", "ADU2026", 7703.00m, 0.0060, 0.9, 0.4, 0.45),
            ["NQ"] = CreateProduct(
                "NQ", "EURUSD Z26", 29396.25m, 0.0075, 0.85, 0.35, 0.14),
            ["MNQ"] = CreateProduct(
                "MNQ", "EURUSD Z26", 29396.25m, 0.0075, 1.0, 0.30, 0.12)
        };

    /// <summary>
    /// Caches both successful and failed resolutions. A null value marks a rejected symbol, so
    /// later lookups return false without parsing it again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SimulationOrderFlowContract> ResolvedContracts =
        new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyCollection<SimulationOrderFlowProduct> AllProducts =>
        (IReadOnlyCollection<SimulationOrderFlowProduct>)Products.Values;

    public static bool IsOrderFlowSymbol(string? symbol) =>
        TryResolve(symbol, out _);

    public static bool TryResolve(
        string? symbol,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SimulationOrderFlowContract? contract)
    {
        contract = null;
        if (string.IsNullOrWhiteSpace(symbol))
            return false;

        // Under contention GetOrAdd may run the factory more than once, but only one result is
        // stored. The static lambda keeps the factory free of captured state.
        contract = ResolvedContracts.GetOrAdd(symbol.Trim(), static key =>
        {
            var normalized = key.ToUpperInvariant();
            // Rejects symbols without the suffix and also the bare suffix, which would leave an
            // empty compact symbol.
            if (!normalized.EndsWith(Suffix, StringComparison.Ordinal)
                || normalized.Length <= Suffix.Length)
            {
                return null;
            }

            string compactSymbol = normalized[..^Suffix.Length];
            if (!FuturesSymbology.TryParse(
                    compactSymbol, AnchorTradingDate, out FuturesSymbolParts? parts))
            {
                return null;
            }

            if (!Products.TryGetValue(parts.Value.Root, out SimulationOrderFlowProduct product))
                return null;

            // A root found in Products is still rejected when the catalog has no definition for it
            // or does not list the parsed month.
            if (!FuturesProductCatalog.TryGet(product.Root, out FuturesProduct? definition)
                || !definition!.IsListedMonth(parts.Value.Month))
            {
                return null;
            }

            DateOnly? expirationDate = FuturesProductCatalog.EstimateExpirationDate(
                definition, parts.Value.Year, parts.Value.Month);

            // Gives the years from the December anchor expiry to this contract's expiry. The value
            // is negative for earlier expiries, which gives a discount, and zero when no expiry
            // estimate exists. Example: an expiry 91 days later gives t ≈ 0.2491, and 7703 × (1 +
            // 0.0235 × 0.2491) ≈ 7748.10, which is 7748.00 on a 0.25 tick.
            decimal t = expirationDate.HasValue
                ? (expirationDate.Value.DayNumber - AnchorDecemberDate.DayNumber) / 365.25m
                : 0m;
            decimal tickSize = product.TickSize;

            decimal anchorPrice = RoundToTick(
                product.DecemberAnchor * (1.0m + CarryPerYear * t),
                tickSize);

            return new SimulationOrderFlowContract(
                normalized,
                compactSymbol,
                product,
                parts.Value.Year,
                parts.Value.Month,
                expirationDate,
                anchorPrice);
        });

        // Returns false for new rejections and for null entries cached from earlier ones.
        return contract is not null;
    }

    public static SimulationInstrumentContract CreateInstrumentContract(
        SimulationOrderFlowContract contract,
        string? instrumentId = null)
    {
        ArgumentNullException.ThrowIfNull(contract);
        string context = "Simulation order-flow " + contract.Symbol;

        // When instrumentId is blank, the id is the lowercased symbol with the prefix flow-, so
        // X.SIM becomes flow-x.sim. The quantity and price contracts are validated with a context
        // string that names the symbol.
        return new SimulationInstrumentContract
        {
            InstrumentId = string.IsNullOrWhiteSpace(instrumentId)
                ? "flow-" + contract.Symbol.ToLowerInvariant()
                : instrumentId.Trim(),
            SymbolName = contract.Symbol,
            ProfitCurrency = contract.Product.Currency,
            QuantityContract = new LiveBrokerQuantityContract
            {
                QuantityUnit = OrderQuantityUnit.Contracts,
                UnitsPerLot = 1,
                ContractMultiplier = contract.Product.PointValue,
                MinimumQuantity = 1,
                QuantityStep = 1,
                MaximumQuantity = 10_000,
                TransportUnitsPerNativeQuantity = 1
            }.EnsureValid(context),
            PriceContract = LiveBrokerPriceContract.Fixed(contract.TickSize, context),
            PipPosition = FuturesProductCatalog.PipPositionForTick(contract.TickSize),
            SyntheticBasePrice = contract.AnchorPrice,
            SyntheticSpread = contract.TickSize,
            SyntheticVolatilityFactor = (decimal)contract.Product.DailyReturnSd,
            SyntheticDriftPerDay = 0m,
            InstrumentClass = SimulationInstrumentClass.Futures
        }.Normalize();
    }

    public static bool TryCreateInstrumentContract(
        string? symbol,
        string? instrumentId,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SimulationInstrumentContract? instrument)
    {
        // Builds nothing and returns false when the symbol does not resolve.
        instrument = TryResolve(symbol, out SimulationOrderFlowContract? contract)
            ? CreateInstrumentContract(contract, instrumentId)
            : null;
        return instrument is not null;
    }

    /// <summary>
    /// Converts explicitly configured order-flow symbols into the canonical
    /// contract. Currency-conversion instruments are left unchanged.
    /// </summary>
    public static SimulationInstrumentContract[] ApplyPresets(
        SimulationInstrumentContract[] instruments)
    {
        ArgumentNullException.ThrowIfNull(instruments);

        // The input array is cloned only on the first replacement. When no entry changes, the
        // caller gets back the same array reference.
        SimulationInstrumentContract[]? result = null;
        for (int index = 0; index < instruments.Length; index++)
        {
            SimulationInstrumentContract instrument = instruments[index];
            // Skips null entries and currency-conversion instruments. An entry is replaced only
            // when the preset rebuilt from its symbol differs from it, and the replacement keeps
            // the entry's InstrumentId.
            if (instrument is not null
                && !instrument.IsCurrencyConversionOnly
                && TryCreateInstrumentContract(
                    instrument.SymbolName, instrument.InstrumentId, out SimulationInstrumentContract? preset)
                && instrument != preset)
            {
                result ??= (SimulationInstrumentContract[])instruments.Clone();
                result[index] = preset;
            }
        }

        return result ?? instruments;
    }

    public static bool UsesOrderFlow(SimulationVenueOptions? simulation)
    {
        return simulation is not null
            && UsesOrderFlow(simulation.Mode, simulation.Instruments);
    }

    public static bool UsesOrderFlow(
        string? mode,
        IEnumerable<SimulationInstrumentContract>? instruments)
    {
        // Replay mode counts as order flow whatever the instruments are.
        if (string.Equals(
                mode?.Trim(), SimulationModeIds.Replay, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A null instrument sequence yields false. Otherwise the result is true when any
        // non-conversion instrument has a resolvable order-flow symbol.
        return instruments?.Any(instrument =>
            instrument is not null
            && !instrument.IsCurrencyConversionOnly
            && IsOrderFlowSymbol(instrument.SymbolName)) == true;
    }

    /// <summary>
    /// One deterministic market world per trading date (and optional local
    /// session seed).
    /// </summary>
    public static int ResolveMarketSeed(
        string? mode,
        int? sessionSeed,
        SimulationOrderFlowContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);

        // The prefix string is part of the hashed input, so changing it changes every derived
        // seed.
        int dateSeed = Fnv1aHash("welvoro-order-flow-seed-v1:" + contract.DailyPathKey);
        // The session seed is mixed in only outside Deterministic mode. With no session seed, or
        // in Deterministic mode, the date seed is returned alone, so every such session gets the
        // same market.
        return sessionSeed.HasValue && !string.Equals(
                mode?.Trim(), SimulationModeIds.Deterministic, StringComparison.OrdinalIgnoreCase)
            ? unchecked((int)MixSeed((uint)dateSeed, (uint)sessionSeed.Value))
            : dateSeed;
    }

    /// <summary>
    /// Equals the date-only seed, because a null session seed skips mixing.
    /// </summary>
    public static int DefaultMarketSeed(SimulationOrderFlowContract contract) =>
        ResolveMarketSeed(null, null, contract);

    private static SimulationOrderFlowProduct CreateProduct(
        string root,
        string denominator,
        decimal anchor,
        double volatility,
        double impact,
        double spread,
        double referenceLiquidity)
    {
        // Throwing here makes a catalog mismatch fail during type initialization rather than show
        // up later as a missing product.
        FuturesProduct product = FuturesProductCatalog.Find(root)
            ?? throw new InvalidOperationException("Unknown futures root '" + root + "'.");
        return new SimulationOrderFlowProduct(
            root,
            denominator,
            product.Description,
            product.TickSize,
            product.PointValue,
            product.Currency,
            anchor,
            volatility,
            impact,
            spread,
            referenceLiquidity);
    }

    internal static int Fnv1aHash(string value)
    {
        unchecked
        {
            // Hashes UTF-16 code units, not bytes. Each unit is XORed into the state, which is
            // then multiplied with wraparound, and the final cast can yield a negative int.
            uint hash = 2166136261;
            for (int index = 0; index < value.Length; index++)
            {
                hash ^= value[index];
                hash *= 16777619;
            }
            return (int)hash;
        }
    }

    internal static ulong MixSeed(ulong seed, ulong stream)
    {
        // Combines seed and stream, then applies xor-shift and multiply rounds so that nearby
        // inputs give widely spread outputs. The rounds rely on wraparound multiplication.
        ulong value = seed * 0x9E3779B97F4A7C15uL
            ^ (stream + 0x632BE59BD9B4E019uL + (seed << 6) + (seed >> 2));
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9uL;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EBuL;
        return value ^ (value >> 31);
    }

    /// <summary>
    /// Rounds to the nearest multiple of the tick, with halves going away from zero. For example,
    /// 7748.13 on a 0.25 tick is 30992.52 ticks, which rounds to 30993 and gives 7748.25.
    /// </summary>
    private static decimal RoundToTick(decimal price, decimal tickSize) =>
        decimal.Round(price / tickSize, 0, MidpointRounding.AwayFromZero) * tickSize;
}

/// <summary>
/// Holds the per-symbol order-flow engines for one simulation mode and
/// optional session seed.
/// </summary>
public sealed class SimulationOrderFlowMarket(
    string mode,
    int? sessionSeed)
{
    private readonly string mode = mode;
    private readonly int? sessionSeed = sessionSeed;
    /// <summary>
    /// Engines are cached per trimmed symbol, case-insensitively. Unresolvable symbols are stored
    /// as null, so they keep returning false.
    /// </summary>
    private readonly
        ConcurrentDictionary<string, SimulationOrderFlowEngine> engines =
            new(StringComparer.OrdinalIgnoreCase);

    public string Mode => mode;

    public int? SessionSeed => sessionSeed;

    public bool TryGetEngine(
        string? symbol,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SimulationOrderFlowEngine? engine)
    {
        engine = null;
        if (string.IsNullOrWhiteSpace(symbol))
            return false;

        // Passing the instance method lets CreateEngine read this market's mode and session seed.
        engine = engines.GetOrAdd(symbol.Trim(), CreateEngine);
        return engine is not null;
    }

    private SimulationOrderFlowEngine? CreateEngine(string symbol)
    {
        // The seed comes from this market's mode and session seed together with the contract, so
        // markets with equal settings ask for the same seed for a given symbol.
        return !SimulationOrderFlowInstruments.TryResolve(symbol, out SimulationOrderFlowContract? contract)
            ? null
            : SimulationOrderFlowEngine.GetShared(
                contract,
                SimulationOrderFlowInstruments.ResolveMarketSeed(
                    Mode, sessionSeed, contract));
    }
}
