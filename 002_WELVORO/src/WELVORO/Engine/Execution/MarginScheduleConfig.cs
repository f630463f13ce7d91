/*
 * Validates a margin schedule's identity, currency, recalculation mode and leverage tiers, then
 * builds a native tiered-leverage schedule that CalculateMargin delegates to. Tiers are copied
 * into a private array so the exposed Tiers list and the native schedule both reflect the values
 * present at construction.
 */
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Execution;

public sealed class MarginScheduleConfig
{
    public const int CurrentSchemaVersion = 1;

    private readonly NativeTieredLeverageSchedule _nativeSchedule;

    /// <summary>
    /// Forwards with allowCryptoAssetCurrency false, so this overload accepts only a three-letter
    /// uppercase notional currency.
    /// </summary>
    public MarginScheduleConfig(
        string id,
        int schemaVersion,
        string executionAccountId,
        string notionalCurrency,
        decimal accountLeverage,
        MarginRecalculationMode recalculationMode,
        IReadOnlyList<LeverageTierConfig> tiers)
        : this(
            id,
            schemaVersion,
            executionAccountId,
            notionalCurrency,
            accountLeverage,
            recalculationMode,
            tiers,
            allowCryptoAssetCurrency: false)
    {
    }

    public MarginScheduleConfig(
        string id,
        int schemaVersion,
        string executionAccountId,
        string notionalCurrency,
        decimal accountLeverage,
        MarginRecalculationMode recalculationMode,
        IReadOnlyList<LeverageTierConfig> tiers,
        bool allowCryptoAssetCurrency)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // A null, empty or whitespace id fails the check above; a 65-character id passes it but is
        // rejected here as out of range.
        if (id.Length > 64)
        {
            throw new ArgumentOutOfRangeException(nameof(id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(executionAccountId);
        if (executionAccountId.Length > 64)
        {
            throw new ArgumentOutOfRangeException(nameof(executionAccountId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(notionalCurrency);
        // With the crypto flag set, codes of 2 to 12 characters using A-Z or 0-9 pass; "USDT" is
        // accepted, while "usdt" is rejected for its lowercase letters.
        if (allowCryptoAssetCurrency &&
            (notionalCurrency.Length is < 2 or > 12 ||
             notionalCurrency.Any(static b => !(b is >= 'A' and <= 'Z' || b is >= '0' and <= '9'))))
        {
            throw new ArgumentException(
                "Notional currency must be an uppercase ASCII currency or asset code.",
                nameof(notionalCurrency));
        }

        // Without the flag, exactly three A-Z letters are required; "EUR" passes but "USDT" fails
        // on length and "US1" fails on the digit.
        if (!allowCryptoAssetCurrency &&
            (notionalCurrency.Length != 3 ||
             !notionalCurrency.All(static b => b is >= 'A' and <= 'Z')))
        {
            throw new ArgumentException(
                "Crypto asset notional currencies require an explicit pair crypto exception.",
                nameof(notionalCurrency));
        }

        // Rejects integer values cast to MarginRecalculationMode that match no declared member.
        if (!Enum.IsDefined(recalculationMode))
        {
            throw new ArgumentOutOfRangeException(nameof(recalculationMode));
        }

        ArgumentNullException.ThrowIfNull(tiers);

        // Both arrays share the input count; an empty tiers list produces empty arrays that are
        // passed on unchanged.
        var nativeTiers = new NativeLeverageTier[tiers.Count];
        var copiedTiers = new LeverageTierConfig[tiers.Count];
        for (var i = 0; i < tiers.Count; i++)
        {
            var tier = tiers[i] ?? throw new ArgumentException(
                "Leverage tiers must not contain null entries.",
                nameof(tiers));
            // The record with-expression makes a member-wise copy of each tier, and the new array
            // means replacing entries in the caller's list later does not change Tiers.
            copiedTiers[i] = tier with { };
            nativeTiers[i] = new NativeLeverageTier(tier.UpToNotional, tier.Leverage);
        }

        // schemaVersion and accountLeverage are not checked in this constructor and reach the
        // native schedule as given; no property is assigned until it is built.
        _nativeSchedule = new NativeTieredLeverageSchedule(
            schemaVersion,
            accountLeverage,
            nativeTiers);

        Id = id;
        SchemaVersion = schemaVersion;
        ExecutionAccountId = executionAccountId;
        NotionalCurrency = notionalCurrency;
        AccountLeverage = accountLeverage;
        RecalculationMode = recalculationMode;
        Tiers = Array.AsReadOnly(copiedTiers);
    }

    public string Id { get; }

    public int SchemaVersion { get; }

    public string ExecutionAccountId { get; }

    public string NotionalCurrency { get; }

    public decimal AccountLeverage { get; }

    public MarginRecalculationMode RecalculationMode { get; }

    public IReadOnlyList<LeverageTierConfig> Tiers { get; }

    /// <summary>
    /// Passes both exposures straight to the native schedule with no checks at this level.
    /// </summary>
    public decimal CalculateMargin(decimal exposureBefore, decimal exposureAfter) =>
        _nativeSchedule.CalculateMargin(exposureBefore, exposureAfter);
}
