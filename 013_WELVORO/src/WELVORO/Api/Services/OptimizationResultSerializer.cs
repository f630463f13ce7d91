/*
 * Checks that a run manifest agrees in every respect with the request it carries, and rejects it
 * otherwise. ValidateRemoteManifest normalizes the embedded request and then requires the stored
 * request to already be in that normalized form. It then compares each "effective" setting the
 * manifest reports against the normalized request: engine runtime, dispatch mode, history depth,
 * equity-curve retention, execution accounts, margin schedules and instruments. It also checks
 * that the provenance fingerprints are well-formed and cover the expected sources. The first
 * mismatch throws InvalidDataException with a localized message; passing returns nothing.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization;
using App.Conversion;
using Localization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public partial class OptimizationResultSerializer
{
    public const int MaxCandidatePageSize = 500;

    private System.Action _primaryCallback;
    private System.Action _secondaryCallback;
    private const string DatabaseFileName = "optimization.sqlite";
    private const int StorageSchemaVersion = 9;
    private const int SummarySchemaVersion = 8;
    private const string CompressionMethod = "c11";
    private const string IndexCompressionMethod = "m6";
    private const string SummaryCompressionMethod = "m7";
    private const string TicksSuffix = "ticks";
    private const long MaterializationTimeoutTicksPerSecond = 100000000;
    private const decimal CandidateIdentityMaterializationTimeoutSeconds = 100000000m;
    private readonly string _databasePath;
    private readonly ILogger<OptimizationResultSerializer> _logger;
    private long _candidateIdentityMaterializationLeaseTicks;
    /// <summary>
    /// ValidateRemoteManifest serializes both the stored and the normalized request with these
    /// options, so the two can be compared as JSON trees.
    /// </summary>
    private static readonly JsonSerializerOptions DatabaseIndexSerializerOptions;
    private static readonly JsonSerializerOptions EngineRequestSerializerOptions;
    private static readonly JsonSerializerOptions DatabaseSummarySerializerOptions;
    private const string RemoteTransferValidityMarker = ".optimization.remote-transfer-";
    private const string RemoteImportDatabaseFileName = ".optimization.remote-import.sqlite";
    /// <summary>
    /// The bounds are the largest finite double magnitude, so a value compared with this range
    /// passes only when it lies inside the finite double range.
    /// </summary>
    private const string FloatingPointPersistenceFilter = "BETWEEN -1.7976931348623157e308 AND 1.7976931348623157e308";

    private static void ValidateRemoteManifest(BacktestRunManifest manifest)
    {
        // Normalization and every comparison below read the request, so a missing request is
        // rejected before any of them run.
        if (manifest.Request == null) throw new InvalidDataException(Messages.RequestIdentityMissing());
        var normalized = BacktestRequestNormalizer.ValidateAndNormalize(manifest.Request);
        // Both requests are serialized with the same options and compared structurally. Any field
        // that normalization would fill in or rewrite makes the two trees differ, so only a
        // request already in canonical form passes.
        if (!JsonElement.DeepEquals(JsonSerializer.SerializeToElement(manifest.Request, DatabaseIndexSerializerOptions), JsonSerializer.SerializeToElement(normalized, DatabaseIndexSerializerOptions))) throw new InvalidDataException(Messages.CanonicalRequestIdentityMismatch());
        // The runtime must equal the localized C# engine runtime text exactly, by ordinal
        // comparison.
        if (!string.Equals(manifest.EffectiveEngineRuntime, Messages.CsharpEngineRuntime(), StringComparison.Ordinal)) throw new InvalidDataException(Messages.EffectiveOptionMismatch());
        if (!string.Equals(manifest.EffectiveAlgorithmDispatchMode, normalized.AlgorithmDispatchMode, StringComparison.Ordinal) || manifest.EffectiveIndicatorHistoryDepth != normalized.IndicatorHistoryDepth)
            throw new InvalidDataException(Messages.EffectiveOptionMismatch());
        // Enum.TryParse also accepts the numeric form of a member. For example, "1" parses, but
        // retention.ToString() gives the member name, so the round-trip check rejects it. Only the
        // exact member name counts as canonical.
        var retentionIsCanonical = Enum.TryParse<EquityCurveRetentionMode>(manifest.EffectiveEquityCurveRetention, false, out var retention) &&
            retention.ToString() == manifest.EffectiveEquityCurveRetention;
        // Of the retention modes, only None and Downsampled are accepted; any other parsed mode is
        // treated as a corrupt envelope.
        if (!retentionIsCanonical || retention is not (EquityCurveRetentionMode.None or EquityCurveRetentionMode.Downsampled))
            throw new InvalidDataException(Messages.RetainedEquityCurveEnvelopeCorrupt());
        if (!EquityCurveDownsampler.IsSupportedPersistenceContract(manifest.PersistedEquityCurveContract))
            throw new InvalidDataException(Messages.RetainedEquityCurveEnvelopeCorrupt());
        // Equal counts plus distinct ids mean the lookup loop below proves a one-to-one match
        // between effective and requested accounts. The distinct check also keeps the ToDictionary
        // call that follows from throwing on a duplicate id.
        if (manifest.EffectiveExecutionAccounts.Count != normalized.ExecutionAccounts.Count ||
            manifest.EffectiveExecutionAccounts.Select(account => account.Id).Distinct(StringComparer.Ordinal).Count() != manifest.EffectiveExecutionAccounts.Count)
            throw new InvalidDataException(Messages.EffectiveExecutionAccountCoverageInvalid());
        var effectiveAccounts = manifest.EffectiveExecutionAccounts.ToDictionary(account => account.Id, StringComparer.Ordinal);
        for (var index = 0; index < normalized.ExecutionAccounts.Count; index++)
        {
            var accountRequest = normalized.ExecutionAccounts[index];
            // Every account setting must match exactly. The last condition ties swaps to
            // provenance: EnableSwaps must be true exactly when a swap-rate fingerprint is
            // present.
            if (!effectiveAccounts.TryGetValue(accountRequest.Id, out var effectiveAccount) ||
                !string.Equals(effectiveAccount.BrokerId, accountRequest.BrokerId, StringComparison.Ordinal) ||
                !string.Equals(effectiveAccount.BrokerAccountId, accountRequest.BrokerAccountId, StringComparison.Ordinal) ||
                !string.Equals(effectiveAccount.AccountCurrency, accountRequest.AccountCurrency, StringComparison.Ordinal) ||
                effectiveAccount.StartingCash != accountRequest.StartingCash ||
                !string.Equals(effectiveAccount.AccountingMode, accountRequest.AccountingMode, StringComparison.Ordinal) ||
                !string.Equals(effectiveAccount.TotalMarginCalculationMode, accountRequest.TotalMarginCalculationMode, StringComparison.Ordinal) ||
                effectiveAccount.EnforceMargin != accountRequest.EnforceMargin ||
                effectiveAccount.StopOutLevelPct != accountRequest.StopOutLevelPct ||
                !string.Equals(effectiveAccount.MarginLiquidationPolicy, accountRequest.MarginLiquidationPolicy, StringComparison.Ordinal) ||
                effectiveAccount.EnableSwaps != accountRequest.EnableSwaps ||
                effectiveAccount.PercentageSwapValuation != accountRequest.PercentageSwapValuation ||
                effectiveAccount.EnableSwaps != (effectiveAccount.SwapRatesFingerprint != null))
                throw new InvalidDataException(Messages.EffectiveExecutionAccountPrefix() + accountRequest.Id + Messages.TopologyMismatchSuffix());
            // A present fingerprint must be well-formed. Its label must be the swap-rate prefix
            // followed by this account's id, which binds the fingerprint to the account it is
            // reported under.
            if (effectiveAccount.SwapRatesFingerprint != null)
            {
                BacktestContentProvenance.ValidateFingerprint(effectiveAccount.SwapRatesFingerprint);
                if (!string.Equals(effectiveAccount.SwapRatesFingerprint.SourceLabel, Messages.ExecutionAccountSwapRateLabelPrefix() + accountRequest.Id, StringComparison.Ordinal))
                    throw new InvalidDataException(Messages.EffectiveExecutionAccountPrefix() + accountRequest.Id + Messages.SwapRateEnvelopeMismatchSuffix());
            }
        }

        // Unlike accounts, schedules are matched by position: the id sequence must equal the
        // normalized one in the same order, so a reordered list is rejected. A null list is
        // rejected outright.
        if (manifest.EffectiveMarginSchedules == null ||
            manifest.EffectiveMarginSchedules.Count != normalized.MarginSchedules.Count ||
            !manifest.EffectiveMarginSchedules.Select(schedule => schedule.Id).SequenceEqual(normalized.MarginSchedules.Select(schedule => schedule.Id), StringComparer.Ordinal))
            throw new InvalidDataException(Messages.EffectiveMarginScheduleCoverageInvalid());
        for (var index = 0; index < normalized.MarginSchedules.Count; index++)
        {
            var scheduleRequest = normalized.MarginSchedules[index];
            var schedule = manifest.EffectiveMarginSchedules[index];
            // Tiers are compared element by element in order with their default equality, and the
            // schedule's schema version must also match the request's.
            if (!string.Equals(schedule.Id, scheduleRequest.Id, StringComparison.Ordinal) ||
                !string.Equals(schedule.ExecutionAccountId, scheduleRequest.ExecutionAccountId, StringComparison.Ordinal) ||
                !string.Equals(schedule.NotionalCurrency, scheduleRequest.NotionalCurrency, StringComparison.Ordinal) ||
                schedule.AccountLeverage != scheduleRequest.AccountLeverage ||
                !string.Equals(schedule.RecalculationMode, scheduleRequest.RecalculationMode, StringComparison.Ordinal) ||
                !schedule.Tiers.SequenceEqual(scheduleRequest.Tiers) ||
                schedule.SchemaVersion != scheduleRequest.SchemaVersion)
                throw new InvalidDataException(Messages.EffectiveMarginSchedulePrefix() + scheduleRequest.Id + Messages.TopologyMismatchSuffix());
        }

        // Labels come from the instruments' configured market-schedule fingerprints; an instrument
        // without one adds a null entry. Each manifest fingerprint must be valid, appear only once
        // and be one of these labels. Not every configured label has to appear.
        var configuredMarketFingerprintLabels = normalized.Instruments.Select(instrument => instrument.MarketScheduleFingerprint?.SourceLabel).ToHashSet(StringComparer.Ordinal);
        var normalizedMarketFingerprintLabels = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fingerprint in manifest.MarketScheduleFingerprints)
        {
            BacktestContentProvenance.ValidateFingerprint(fingerprint);
            if (!normalizedMarketFingerprintLabels.Add(fingerprint.SourceLabel) ||
                !configuredMarketFingerprintLabels.Contains(fingerprint.SourceLabel))
                throw new InvalidDataException(Messages.MarketScheduleEnvelopeInvalid());
        }
        // Instruments with the synthetic source are left out, so only the remaining instruments
        // must carry a market-data fingerprint.
        var engineInstruments = normalized.Instruments
            .Where(instrument => !string.Equals(instrument.Source, BacktestInstrumentRequest.SyntheticSource, StringComparison.Ordinal))
            .ToDictionary(instrument => instrument.Id, StringComparer.Ordinal);
        // Counts must match and labels must be distinct. Each label must also equal the one
        // derived from its instrument below. Together these rule out two fingerprints for one
        // instrument, since both would need the same label, so coverage is exactly one fingerprint
        // per non-synthetic instrument.
        if (manifest.MarketDataFingerprints.Count != engineInstruments.Count ||
            manifest.MarketDataFingerprints.Select(fingerprint => fingerprint.SourceLabel).Distinct(StringComparer.Ordinal).Count() != manifest.MarketDataFingerprints.Count)
            throw new InvalidDataException(Messages.MarketDataEnvelopeCoverageInvalid());
        foreach (var fingerprint in manifest.MarketDataFingerprints)
        {
            BacktestMarketDataProvenance.ValidateFingerprint(fingerprint);
            if (!engineInstruments.TryGetValue(fingerprint.InstrumentId, out var instrument))
                throw new InvalidDataException(Messages.MarketDataEnvelopeInstrumentMissing());
            // The resolution is parsed from the instrument. The fingerprint must then carry the
            // parsed value's canonical text, not merely an equivalent spelling.
            var resolution = Timeframe.Parse(instrument.SourceResolution);
            // The expected label is built from the normalized feed venue, the feed account, the
            // instrument id and the resolution. A fingerprint recorded under any other feed or
            // account therefore fails.
            var expectedLabel = ProviderMarketDataProvenance.CreateSourceLabel(TradingVenueIds.Normalize(instrument.DataFeedId), instrument.DataFeedAccountId, instrument.Id, resolution);
            if (!string.Equals(fingerprint.SourceLabel, expectedLabel, StringComparison.Ordinal) ||
                !string.Equals(fingerprint.SourceResolution, resolution.ToString(), StringComparison.Ordinal))
                throw new InvalidDataException(Messages.MarketDataEnvelopeInstrumentPrefix() + instrument.Id + Messages.TopologyMismatchSuffix());
        }

        // This is the same count-and-distinct pattern as for accounts. It makes the dictionary
        // below safe to build and the per-instrument lookups a full one-to-one check.
        if (manifest.EffectiveInstruments.Count != normalized.Instruments.Count ||
            manifest.EffectiveInstruments.Select(instrument => instrument.Id).Distinct(StringComparer.Ordinal).Count() != manifest.EffectiveInstruments.Count)
            throw new InvalidDataException(Messages.EffectiveInstrumentCoverageInvalid());
        var effectiveInstruments = manifest.EffectiveInstruments.ToDictionary(instrument => instrument.Id, StringComparer.Ordinal);
        var executionAccounts = normalized.ExecutionAccounts.ToDictionary(account => account.Id, StringComparer.Ordinal);
        foreach (var instrument in normalized.Instruments)
        {
            // The engine symbol is rebuilt from the instrument and its execution account. The
            // effective provider symbol and engine identity must equal what this construction
            // yields.
            var symbol = BacktestRequestNormalizer.CreateEngineSymbol(instrument, executionAccounts);
            if (!effectiveInstruments.TryGetValue(instrument.Id, out var effectiveInstrument))
                throw new InvalidDataException(Messages.EffectiveInstrumentPrefix() + instrument.Id + Messages.TopologyMismatchSuffix());
            // AddedAtUtc must be absent on both sides or present and equal on both. Commission
            // schedules use an equivalence check rather than plain equality. PriceIncrementRules
            // must be non-null before the ordered SequenceEqual. Extended hours are effective only
            // when both the instrument requests them and the algorithm allows them: a requested
            // true with a disallowing algorithm must be reported as false.
            if (effectiveInstrument.AddedAtUtc.HasValue != instrument.AddedAtUtc.HasValue ||
                (instrument.AddedAtUtc.HasValue && effectiveInstrument.AddedAtUtc.GetValueOrDefault() != instrument.AddedAtUtc.GetValueOrDefault()) ||
                !string.Equals(effectiveInstrument.ExecutionAccountId, instrument.ExecutionAccountId, StringComparison.Ordinal) ||
                !string.Equals(effectiveInstrument.ProviderSymbol, symbol.ToProviderSymbol().ToString(), StringComparison.Ordinal) ||
                !string.Equals(effectiveInstrument.EngineInstrumentIdentity, symbol.EngineIdentity.Value.Value, StringComparison.Ordinal) ||
                !(effectiveInstrument.PipSize == instrument.PipSize) ||
                !string.Equals(effectiveInstrument.ProfitCurrency, instrument.ProfitCurrency, StringComparison.Ordinal) ||
                !(effectiveInstrument.UnitsPerLot == instrument.UnitsPerLot) ||
                !string.Equals(effectiveInstrument.QuantityUnit, instrument.QuantityUnit, StringComparison.Ordinal) ||
                !(effectiveInstrument.MinimumQuantity == instrument.MinimumQuantity) ||
                !(effectiveInstrument.MaximumQuantity == instrument.MaximumQuantity) ||
                !(effectiveInstrument.QuantityStep == instrument.QuantityStep) ||
                effectiveInstrument.EnforceQuantityStep != instrument.EnforceQuantityStep ||
                !(effectiveInstrument.MinimumPriceVariation == instrument.MinimumPriceVariation) ||
                !(effectiveInstrument.ContractMultiplier == instrument.ContractMultiplier) ||
                !(effectiveInstrument.Leverage == instrument.Leverage) ||
                !string.Equals(effectiveInstrument.MarginScheduleId, instrument.MarginScheduleId, StringComparison.Ordinal) ||
                !(effectiveInstrument.InitialMarginPerContract == instrument.InitialMarginPerContract) ||
                effectiveInstrument.Source != instrument.Source ||
                !string.Equals(effectiveInstrument.SpreadModel, instrument.SpreadModel, StringComparison.Ordinal) ||
                !(effectiveInstrument.SpreadValue == instrument.SpreadValue) ||
                !string.Equals(effectiveInstrument.SlippageModel, instrument.SlippageModel, StringComparison.Ordinal) ||
                !(effectiveInstrument.SlippageValue == instrument.SlippageValue) ||
                !(effectiveInstrument.RecordedQuoteScenario == instrument.RecordedQuoteScenario) ||
                !string.Equals(effectiveInstrument.InvalidTickQuotePolicy, instrument.InvalidTickQuotePolicy, StringComparison.Ordinal) ||
                effectiveInstrument.RoundPricesToTick != instrument.RoundPricesToTick ||
                effectiveInstrument.PriceIncrementRules == null ||
                !effectiveInstrument.PriceIncrementRules.SequenceEqual(instrument.PriceIncrementRules) ||
                !BacktestRequestNormalizer.HasEquivalentCommissionSchedule(effectiveInstrument.CommissionSchedule, instrument.CommissionSchedule) ||
                effectiveInstrument.EnableExtendedHours != (instrument.EnableExtendedHours && manifest.AlgorithmAllowsExtendedHoursTrades))
                throw new InvalidDataException(Messages.EffectiveInstrumentPrefix() + instrument.Id + Messages.TopologyMismatchSuffix());
            // Market-depth fingerprints are checked per instrument against both its requested and
            // effective form.
            global::b.BacktestMarketDepthFingerprintContract.Validate(Messages.RemoteMarketDepthContext(), instrument, effectiveInstrument, manifest.MarketDepthFingerprints);
        }

        // After the loop, the same contract is checked once more over the whole instrument list,
        // so anything that spans instruments is validated after each one has passed individually.
        global::b.BacktestMarketDepthFingerprintContract.Validate(Messages.RemoteMarketDepthContext(), normalized.Instruments, manifest.MarketDepthFingerprints);
    }
}
