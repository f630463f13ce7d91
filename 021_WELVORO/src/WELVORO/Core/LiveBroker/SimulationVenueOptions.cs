/*
 * Validates a simulation venue configuration, read from JSON that rejects unknown members, and
 * builds a normalized copy of it. Normalize checks the account, seed, start time, timing and
 * replay folder fields, normalizes the instruments, and then checks the conversion routes against
 * those instruments through NormalizeRoutes. It only lets an instrument through when the
 * instrument settles in the account currency or a route converts its profit currency into it.
 * ToMarketDataOptions runs Normalize first, so it only projects options that have passed every
 * check.
 */
using System.Linq;
using System.Text.Json.Serialization;
using WELVORO.Core.Models;

namespace WELVORO.Core.LiveBroker;

/// <summary>Canonical single-venue simulation options for deterministic fixtures, NDJSON replay, and synthetic ticks.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class SimulationVenueOptions
{
    [JsonRequired] public string Mode { get; init; } = string.Empty;

    [JsonRequired] public string AccountingMode { get; init; } = string.Empty;

    [JsonRequired] public long? AccountStartingBalanceRaw { get; init; }
    [JsonRequired] public uint? AccountMoneyDigits { get; init; }
    [JsonRequired] public string AccountCurrency { get; init; } = string.Empty;
    [JsonRequired] public long? AccountDepositAssetId { get; init; }

    [JsonRequired] public SimulationInstrumentContract[] Instruments { get; init; } = [];
    [JsonRequired] public CurrencyConversionRouteConfig[] CurrencyConversionRoutes { get; init; } = [];
    [JsonRequired] public int? Seed { get; init; }
    [JsonRequired] public DateTime? StartTimeUtc { get; init; }
    [JsonRequired] public int LiveTickIntervalMs { get; init; }
    [JsonRequired] public double ReplaySpeedMultiplier { get; init; }

    public string? ReplayDataFolder { get; init; }
    public string? ReplayMarketFolder { get; init; }

    public SimulationVenueOptions Normalize()
    {
        var mode = SimulationModeIds.Normalize(this.Mode);
        var accountingMode = SimulationAccountingModeIds.Normalize(this.AccountingMode);
        // The `is not > 0` pattern rejects both null and non-positive values in one test.
        if (this.AccountStartingBalanceRaw is not > 0)
        {
            throw new ArgumentOutOfRangeException(nameof(AccountStartingBalanceRaw), this.AccountStartingBalanceRaw, "Simulation account starting balance raw units must be positive.");
        }

        // The property is unsigned, so only null or more than 18 digits can fail here.
        if (this.AccountMoneyDigits is null || this.AccountMoneyDigits > 18)
        {
            throw new ArgumentOutOfRangeException(nameof(AccountMoneyDigits), this.AccountMoneyDigits, "Simulation account money digits must be between 0 and 18.");
        }

        if (this.Seed is not { } seed)
        {
            throw new ArgumentException("Seed must be supplied explicitly.", nameof(Seed));
        }

        // The value must be present, must not be DateTime.MinValue, and must carry
        // DateTimeKind.Utc. A timestamp whose Kind is Unspecified or Local fails even if its clock
        // value is correct.
        if (this.StartTimeUtc is not { } stUtc || stUtc == default || stUtc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("StartTimeUtc must be supplied and UTC.", nameof(StartTimeUtc));
        }

        if (this.AccountDepositAssetId is not > 0)
        {
            throw new ArgumentOutOfRangeException(nameof(AccountDepositAssetId), this.AccountDepositAssetId, "Simulation account deposit asset id must be positive.");
        }

        // Instruments are normalized before the routes, because NormalizeRoutes looks up each
        // route's source instrument in this normalized list.
        var instList = SimulationMarketDataOptions.NormalizeInstruments(this.Instruments);
        var accountCurrency = SimulationInstrumentContract.NormalizeIdentifier(this.AccountCurrency, "AccountCurrency", false);
        var routes = NormalizeRoutes(this.CurrencyConversionRoutes, instList);
        // Each route contributes its (from, to) pair. Only a direct pair counts, so routes are not
        // chained: a JPY instrument on a USD account needs a (JPY, USD) route, and JPY->EUR plus
        // EUR->USD does not satisfy it.
        var supportedConversions = routes
            .Select(static route => (FromCurrency: route.FromCurrency, ToCurrency: route.ToCurrency))
            .ToHashSet();
        // Conversion-only instruments serve as rate sources and never settle trades, so their
        // profit currency is not checked against the account.
        foreach (var instrument in instList.Where(static instrument => !instrument.IsCurrencyConversionOnly))
        {
            if (!string.Equals(instrument.ProfitCurrency, accountCurrency, StringComparison.Ordinal)
                && !supportedConversions.Contains((instrument.ProfitCurrency, accountCurrency)))
            {
                throw new InvalidDataException(
                    $"Replay execution instrument '{instrument.InstrumentId}' settles in '{instrument.ProfitCurrency}' " +
                    $"but the simulation account currency is '{accountCurrency}' with no configured conversion route.");
            }
        }

        var timer = this.LiveTickIntervalMs;
        if (timer < 100 || timer > 60000)
        {
            throw new ArgumentOutOfRangeException(nameof(LiveTickIntervalMs), timer, "Value must be in [50,60000] milliseconds for stable replay/live loops.");
        }

        // IsFinite rejects NaN and the infinities before the range test; 0.01 and 10000 themselves
        // are accepted, while 0.005 is rejected.
        if (!double.IsFinite(ReplaySpeedMultiplier) || ReplaySpeedMultiplier < 0.01d || ReplaySpeedMultiplier > 10000d)
        {
            throw new ArgumentOutOfRangeException(nameof(ReplaySpeedMultiplier), ReplaySpeedMultiplier, "Must be between 0.01 and 10000.");
        }

        // Replay mode requires a data folder, but the market folder stays optional.
        if (mode == SimulationModeIds.Replay && string.IsNullOrWhiteSpace(this.ReplayDataFolder))
        {
            throw new ArgumentException("ReplayDataFolder is required for replay simulation.", nameof(ReplayDataFolder));
        }

        // Outside replay mode, a non-blank value in either folder is rejected.
        if (mode != SimulationModeIds.Replay
            && (!string.IsNullOrWhiteSpace(this.ReplayDataFolder) || !string.IsNullOrWhiteSpace(this.ReplayMarketFolder)))
        {
            throw new ArgumentException("Replay folders are only valid for replay simulation.", nameof(ReplayDataFolder));
        }

        // The receiver is never modified; a new instance holds the normalized values. Blank
        // folders become null and the others are trimmed.
        return new SimulationVenueOptions
        {
            Mode = mode,
            AccountingMode = accountingMode,
            AccountStartingBalanceRaw = this.AccountStartingBalanceRaw,
            AccountMoneyDigits = this.AccountMoneyDigits,
            AccountCurrency = accountCurrency,
            AccountDepositAssetId = this.AccountDepositAssetId,
            Instruments = instList,
            CurrencyConversionRoutes = routes,
            Seed = this.Seed,
            StartTimeUtc = stUtc,
            LiveTickIntervalMs = timer,
            ReplaySpeedMultiplier = this.ReplaySpeedMultiplier,
            ReplayDataFolder = string.IsNullOrWhiteSpace(this.ReplayDataFolder) ? null : this.ReplayDataFolder.Trim(),
            ReplayMarketFolder = string.IsNullOrWhiteSpace(this.ReplayMarketFolder) ? null : this.ReplayMarketFolder.Trim(),
        };
    }

    /// <summary>Maps to option-aware replay feeds.</summary>
    public SimulationMarketDataOptions ToMarketDataOptions()
    {
        // Normalize throws on invalid input, so Seed and StartTimeUtc are non-null by the time the
        // `!` operators run.
        var o = this.Normalize();
        return new SimulationMarketDataOptions
        {
            Mode = o.Mode,
            Instruments = o.Instruments,
            Seed = o.Seed!.Value,
            StartTimeUtc = o.StartTimeUtc!.Value,
            ReplayDataFolder = o.ReplayDataFolder,
            ReplayMarketFolder = o.ReplayMarketFolder,
        };
    }

    /// <summary>
    /// Returns the routes in input order with trimmed ids and instrument ids and normalized
    /// currencies; a null or empty input gives an empty array. Any rule violation throws
    /// InvalidDataException.
    /// </summary>
    private static CurrencyConversionRouteConfig[] NormalizeRoutes(
        CurrencyConversionRouteConfig[]? routes,
        IReadOnlyList<SimulationInstrumentContract> instruments)
    {
        // ToDictionary throws if two instruments share an InstrumentId under ordinal comparison.
        var contractsByInstrument = instruments.ToDictionary(
            static instrument => instrument.InstrumentId,
            StringComparer.Ordinal);
        var routeIds = new HashSet<string>(StringComparer.Ordinal);
        // Tracks (from, to) pairs so that two routes with different ids cannot cover the same
        // conversion.
        var sourcePairs = new HashSet<(string FromCurrency, string ToCurrency)>();
        var normalized = new List<CurrencyConversionRouteConfig>((routes ?? []).Length);
        foreach (var route in routes ?? [])
        {
            if (route is null)
            {
                throw new InvalidDataException("Currency conversion route configuration must not contain null entries.");
            }

            if (string.IsNullOrWhiteSpace(route.Id))
            {
                throw new InvalidDataException("Currency conversion route id is required.");
            }

            var id = route.Id.Trim();
            if (string.IsNullOrWhiteSpace(route.InstrumentId))
            {
                throw new InvalidDataException($"Currency conversion route '{id}' instrument id is required.");
            }

            var instrumentId = route.InstrumentId.Trim();
            // The crypto flag passed to NormalizeIdentifier is true only when the route's
            // instrument is known and of class Crypto. An unknown instrument gets false here and
            // is then rejected by the lookup further down.
            var sourceIsCrypto = contractsByInstrument.TryGetValue(instrumentId, out var candidate)
                && candidate.InstrumentClass == SimulationInstrumentClass.Crypto;
            var fromCurrency = SimulationInstrumentContract.NormalizeIdentifier(
                route.FromCurrency, "FromCurrency", sourceIsCrypto);
            var toCurrency = SimulationInstrumentContract.NormalizeIdentifier(
                route.ToCurrency, "ToCurrency", sourceIsCrypto);
            // Ids are compared after trimming, so "A" and " A " collide.
            if (!routeIds.Add(id))
            {
                throw new InvalidDataException($"Duplicate currency conversion route id '{id}'.");
            }
            // A route converting USD to USD is rejected, as is a second USD->EUR route even if its
            // id differs.
            if (string.Equals(fromCurrency, toCurrency, StringComparison.Ordinal)
                || !sourcePairs.Add((fromCurrency, toCurrency)))
            {
                throw new InvalidDataException(
                    $"Duplicate or self-converting currency conversion route source pair '{fromCurrency}'->'{toCurrency}'.");
            }
            // Enum.IsDefined catches integers cast to the enum that match no named member. A zero
            // or negative MaxQuoteAge is rejected as well.
            if (!Enum.IsDefined(route.Direction) || route.MaxQuoteAge <= TimeSpan.Zero)
            {
                throw new InvalidDataException(
                    $"Currency conversion route '{id}' has an invalid direction or a non-positive max quote age.");
            }
            // The ticker check ignores case, so a route ticker "eurusd" matches an instrument
            // symbol "EURUSD".
            if (!contractsByInstrument.TryGetValue(instrumentId, out var source)
                || !string.Equals(route.Symbol.Ticker, source.SymbolName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"Currency conversion route '{id}' references an unknown instrument or a mismatched ticker.");
            }

            // Symbol, SourceResolution, Direction and MaxQuoteAge are passed through as given;
            // only the id, instrument id and currencies are rewritten.
            normalized.Add(new CurrencyConversionRouteConfig
            {
                Id = id,
                FromCurrency = fromCurrency,
                ToCurrency = toCurrency,
                InstrumentId = instrumentId,
                Symbol = route.Symbol,
                SourceResolution = route.SourceResolution,
                Direction = route.Direction,
                MaxQuoteAge = route.MaxQuoteAge,
            });
        }

        return normalized.ToArray();
    }
}
