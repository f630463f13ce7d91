/*
 * Validates the corporate-action ledger of a backtest result and throws InvalidDataException at
 * the first entry that breaks a rule; nothing here writes back to the response.
 * ApplyCorporateActions walks the entries once, in ledger order. It checks the fields every entry
 * shares, that each instrument keeps a single source, and that entries are unique and sorted, then
 * hands each entry to the check for its type. Splits go to ApplySplit, entitlements are stored by
 * dividend key, and each payment is matched to an earlier entitlement. Price grids are built
 * lazily and cached per instrument for one call.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace App.Conversion;

internal static partial class CorporateActionProcessor
{
    private const string SplitActionType = "Split";
    private const string DividendEntitlementActionType = "DividendEntitlement";
    private const string DividendPaymentActionType = "DividendPayment";
    private const string AdjustedMutationKind = "Adjusted";
    private const string CancelledMutationKind = "Cancelled";
    private const string CancelledRemainderMutationKind = "CancelledRemainder";

    /// <summary>
    /// Entries must already be sorted by CompareEntries, so an entitlement has to come before the
    /// payment that settles it. A payment seen first fails as having no entitlement. Entitlements
    /// that are never paid are accepted.
    /// </summary>
    public static void ApplyCorporateActions(BacktestResultResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.CorporateActions == null)
        {
            throw new InvalidDataException(Localization.Messages.BacktestResultPrefix() + response.Id + Localization.Messages.CorporateActionsMissing());
        }

        // ToDictionary throws on a repeated id, so duplicate instrument or account ids fail here
        // before any entry is read.
        var instrumentsById = response.Instruments.ToDictionary(instrument => instrument.Id, StringComparer.Ordinal);
        var accountsById = response.ExecutionAccounts.ToDictionary(account => account.Id, StringComparer.Ordinal);
        // Holds the first (label, SHA-256) pair seen for each instrument; every later entry for
        // that instrument must carry the same pair.
        var sourcesByInstrument = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        var priceGrids = new Dictionary<string, NativePriceGrid>(StringComparer.Ordinal);
        var actionKeys = new HashSet<string>(StringComparer.Ordinal);
        var entitlementsByKey = new Dictionary<string, CorporateActionLedgerEntryDto>(StringComparer.Ordinal);
        var settledEntitlements = new HashSet<string>(StringComparer.Ordinal);
        // Holds the last accepted entry, used to check that the ledger never goes backwards under
        // CompareEntries.
        CorporateActionLedgerEntryDto? previous = null;

        foreach (var entry in response.CorporateActions)
        {
            var actionType = entry.ActionType;
            // These checks apply to every type. Timestamps must be of UTC kind, and a posting
            // time, when present, cannot precede the effective time. The symbol and account must
            // match the instrument's, and the account must exist.
            if (string.IsNullOrWhiteSpace(entry.ActionId)
                || string.IsNullOrWhiteSpace(entry.PolicyVersion)
                || entry.PolicyVersion.Length > 128
                || !(actionType == Localization.Messages.SplitActionType()
                    || actionType == Localization.Messages.DividendPaymentActionType()
                    || actionType == Localization.Messages.DividendEntitlementActionType())
                || !instrumentsById.TryGetValue(entry.InstrumentId, out var instrument)
                || !string.Equals(entry.Symbol, instrument.Symbol, StringComparison.Ordinal)
                || !string.Equals(entry.ExecutionAccountId, instrument.ExecutionAccountId, StringComparison.Ordinal)
                || !accountsById.ContainsKey(entry.ExecutionAccountId)
                || entry.EffectiveAtUtc.Kind != DateTimeKind.Utc
                || (entry.PostedAtUtc.HasValue && entry.PostedAtUtc.Value.Kind != DateTimeKind.Utc)
                || (entry.PostedAtUtc.HasValue && entry.PostedAtUtc.Value < entry.EffectiveAtUtc))
            {
                throw new InvalidDataException(Localization.Messages.BacktestResultPrefix() + response.Id + Localization.Messages.CorporateActionInvalid());
            }

            BacktestContentProvenance.ValidateFingerprint(new BacktestContentFingerprint
            {
                SourceLabel = entry.ActionSourceLabel,
                Sha256 = entry.ActionSourceSha256
            });

            var source = (entry.ActionSourceLabel, entry.ActionSourceSha256);
            if (sourcesByInstrument.TryGetValue(entry.InstrumentId, out var existingSource) && existingSource != source)
            {
                throw new InvalidDataException(Localization.Messages.ActionSourceConflictPrefix() + entry.InstrumentId + Localization.Messages.ActionSourceConflictSuffix());
            }

            sourcesByInstrument[entry.InstrumentId] = source;

            // The null character separates the fields, so ids such as "ab"+"c" and "a"+"bc" give
            // different keys. Times, amounts and policy version are left out, so entries that
            // differ only in those count as duplicates.
            var actionKey = string.Join(
                '\0',
                entry.ActionType,
                entry.ActionId,
                entry.InstrumentId,
                entry.ExecutionAccountId,
                entry.PositionIdentity,
                entry.SplitTargetType,
                entry.SplitMutationKind);
            // Equal comparisons pass the order check. Two entries that tie on every CompareEntries
            // field still fail, because their keys match: the account, the one extra key field, is
            // fixed by the instrument.
            if (!actionKeys.Add(actionKey) || (previous != null && CompareEntries(previous, entry) > 0))
            {
                throw new InvalidDataException(Localization.Messages.BacktestResultPrefix() + response.Id + Localization.Messages.CorporateActionDuplicateOrOutOfOrder());
            }

            previous = entry;

            if (actionType == Localization.Messages.SplitActionType())
            {
                ApplySplit(response.Id, entry, instrument, priceGrids);
            }
            else if (actionType == Localization.Messages.DividendEntitlementActionType())
            {
                ValidateDividendEntitlement(response.Id, entry);
                // Only one entitlement may exist per dividend key; GetDividendKey decides which
                // fields form that key.
                if (!entitlementsByKey.TryAdd(GetDividendKey(entry), entry))
                {
                    throw new InvalidDataException(Localization.Messages.BacktestResultPrefix() + response.Id + Localization.Messages.DividendEntitlementDuplicate());
                }
            }
            else if (actionType == Localization.Messages.DividendPaymentActionType())
            {
                var dividendKey = GetDividendKey(entry);
                // Adding to settledEntitlements makes a second payment for the same key fail in
                // the same way as a payment with no entitlement.
                if (!entitlementsByKey.TryGetValue(dividendKey, out var entitlement) || !settledEntitlements.Add(dividendKey))
                {
                    throw new InvalidDataException(Localization.Messages.BacktestResultPrefix() + response.Id + Localization.Messages.DividendPaymentWithoutEntitlement());
                }

                ValidateDividendPayment(response, entry, entitlement, accountsById[entry.ExecutionAccountId]);
            }
        }
    }

    /// <summary>
    /// Checks one split entry against the ratio SplitTo/SplitFrom. Instrument-level entries carry
    /// only the ratio and are accepted after the field checks. Position and order entries also have
    /// their before and after quantity and price checked.
    /// </summary>
    private static void ApplySplit(
        string resultId,
        CorporateActionLedgerEntryDto entry,
        BacktestInstrumentRequest instrument,
        IDictionary<string, NativePriceGrid> priceGrids)
    {
        var targetType = entry.SplitTargetType;
        var mutationKind = entry.SplitMutationKind;
        var adjustsHolding = targetType == Localization.Messages.SplitTargetPosition()
            || targetType == Localization.Messages.SplitTargetOrder();

        // Splits carry no dividend amounts and no posting time. The negated comparisons also
        // reject a missing SplitFrom or SplitTo, since comparing a null nullable yields false.
        var invalid = entry.PostedAtUtc.HasValue
            || entry.SignedEntitledQuantity != decimal.Zero
            || entry.SourceAmount != decimal.Zero
            || entry.ReportingAmount != decimal.Zero
            || entry.SourceCurrency.Length != 0
            || entry.AccountAmount != decimal.Zero
            || !(entry.SplitFrom > decimal.Zero)
            || !(entry.SplitTo > decimal.Zero)
            || !(targetType == Localization.Messages.SplitTargetInstrument()
                || targetType == Localization.Messages.SplitTargetPosition()
                || targetType == Localization.Messages.SplitTargetOrder())
            || (targetType == Localization.Messages.SplitTargetInstrument()
                && (mutationKind != Localization.Messages.SplitMutationAdjusted()
                    || entry.PositionIdentity.Length != 0
                    || entry.PriceBefore.HasValue
                    || entry.QuantityBefore.HasValue
                    || entry.QuantityAfter.HasValue
                    || entry.PriceAfter.HasValue));

        if (!invalid && adjustsHolding)
        {
            // Holding-level entries need a position identity, positive before values and an after
            // quantity. PriceAfter may be absent here because a cancelled order has none.
            invalid = string.IsNullOrWhiteSpace(entry.PositionIdentity)
                || !(entry.QuantityBefore > decimal.Zero)
                || !(entry.PriceBefore > decimal.Zero)
                || !entry.QuantityAfter.HasValue
                || !(mutationKind == Localization.Messages.SplitMutationAdjusted()
                    || mutationKind == Localization.Messages.SplitMutationCancelled()
                    || mutationKind == Localization.Messages.SplitMutationCancelledRemainder());
        }

        if (invalid)
        {
            throw new InvalidDataException(Localization.Messages.BacktestResultPrefix() + resultId + Localization.Messages.SplitEntryInvalid());
        }

        if (!adjustsHolding)
        {
            return;
        }

        // The null-forgiving reads are covered by the checks above, which required both ratio
        // sides and both before values to be positive and QuantityAfter to be present.
        var splitFrom = entry.SplitFrom!.Value;
        var splitTo = entry.SplitTo!.Value;
        var quantityBefore = entry.QuantityBefore!.Value;
        var quantityAfter = entry.QuantityAfter!.Value;
        var priceBefore = entry.PriceBefore!.Value;

        // Cancelled is handled this way only for order targets; a cancelled position entry falls
        // through to the exact-match check below. Example: 2 units with SplitFrom 3 and SplitTo 1
        // give 2*1/3 = 0.666..., which floors to 0. The entry must then show QuantityAfter 0 and
        // no PriceAfter.
        if (targetType != Localization.Messages.SplitTargetPosition()
            && mutationKind == Localization.Messages.SplitMutationCancelled())
        {
            if (decimal.Floor(quantityBefore * splitTo / splitFrom) != decimal.Zero
                || quantityAfter != decimal.Zero
                || entry.PriceAfter.HasValue)
            {
                throw new InvalidDataException(Localization.Messages.BacktestResultPrefix() + resultId + Localization.Messages.SplitCancellationMismatch());
            }

            return;
        }

        // Quantity scales by SplitTo/SplitFrom and price by the inverse, so a 1-to-2 split of 3
        // units at 10 expects 6 units at 5. Multiplying before dividing keeps results exact where
        // the ratio is not: 6*1/3 is exactly 2, while (1/3)*6 in decimal is slightly below 2.
        var expectedQuantity = quantityBefore * splitTo / splitFrom;
        var expectedPrice = priceBefore * splitFrom / splitTo;

        if (targetType != Localization.Messages.SplitTargetPosition()
            && mutationKind == Localization.Messages.SplitMutationCancelledRemainder())
        {
            // The grid is fetched before the quantity checks, so an instrument without price
            // increment rules fails here even when the quantity is also wrong.
            var flooredPrice = GetPriceGrid(instrument, priceGrids).Floor(expectedPrice);
            if (quantityAfter > expectedQuantity)
            {
                throw new InvalidDataException(Localization.Messages.BacktestResultPrefix() + resultId + Localization.Messages.SplitQuantityExceedsRatio());
            }

            // The reported quantity must be positive and lie within one unit below the expected
            // quantity. With 10 units, SplitFrom 3 and SplitTo 1, the expected value is 3.333...,
            // so QuantityAfter must be above 2.333... and at most 3.333...; 3 passes.
            if (quantityAfter <= decimal.Zero || quantityAfter <= expectedQuantity - decimal.One)
            {
                throw new InvalidDataException(Localization.Messages.BacktestResultPrefix() + resultId + Localization.Messages.SplitRemainderNotFloored());
            }

            // The after price must equal the value the grid's Floor returns for the inverse-scaled
            // price, and that value must be positive.
            if (flooredPrice <= decimal.Zero || entry.PriceAfter != flooredPrice)
            {
                throw new InvalidDataException(Localization.Messages.BacktestResultPrefix() + resultId + Localization.Messages.SplitPriceMismatch());
            }

            return;
        }

        // All remaining holding cases, including every position entry, need exact decimal equality
        // with the scaled values. A missing PriceAfter never equals a value, so it fails here.
        if (quantityAfter != expectedQuantity || entry.PriceAfter != expectedPrice)
        {
            throw new InvalidDataException(Localization.Messages.BacktestResultPrefix() + resultId + Localization.Messages.SplitAdjustmentMismatch());
        }
    }

    /// <summary>
    /// Builds an instrument's price grid on first use and stores it in priceGrids, so later splits
    /// of the same instrument in one ApplyCorporateActions call reuse it. A null rule list or a
    /// non-positive minimum variation fails. An empty list becomes one rule starting at lower edge
    /// zero, with MinimumPriceVariation as the increment.
    /// </summary>
    private static NativePriceGrid GetPriceGrid(BacktestInstrumentRequest instrument, IDictionary<string, NativePriceGrid> priceGrids)
    {
        if (priceGrids.TryGetValue(instrument.Id, out var cachedGrid))
        {
            return cachedGrid;
        }

        if (instrument.PriceIncrementRules == null || instrument.MinimumPriceVariation <= decimal.Zero)
        {
            throw new InvalidDataException(Localization.Messages.InstrumentPrefix() + instrument.Id + Localization.Messages.PriceIncrementRulesMissing());
        }

        IReadOnlyList<PriceIncrementRule> rules = instrument.PriceIncrementRules.Count == 0
            ? [new PriceIncrementRule(decimal.Zero, instrument.MinimumPriceVariation)]
            : instrument.PriceIncrementRules;

        // NativePriceGrid receives the rules as two parallel arrays, with each rule's lower edge
        // and increment at the same index.
        var lowerEdges = new decimal[rules.Count];
        var increments = new decimal[rules.Count];
        for (var index = 0; index < rules.Count; index++)
        {
            lowerEdges[index] = rules[index].LowerEdge;
            increments[index] = rules[index].Increment;
        }

        var grid = new NativePriceGrid(lowerEdges, increments);
        priceGrids.Add(instrument.Id, grid);
        return grid;
    }

    /// <summary>
    /// An entitlement is unposted and has a currency that passes IsValidCurrencyCode. It needs a
    /// non-zero quantity and source amount, no account or reporting amount, and no split fields.
    /// Quantity and amount must share a sign, so a negative quantity comes with a negative amount.
    /// </summary>
    private static void ValidateDividendEntitlement(string resultId, CorporateActionLedgerEntryDto entry)
    {
        if (string.IsNullOrWhiteSpace(entry.PositionIdentity)
            || entry.PostedAtUtc.HasValue
            || !IsValidCurrencyCode(entry.SourceCurrency)
            || entry.AccountAmount != decimal.Zero
            || entry.ReportingAmount != decimal.Zero
            || entry.SignedEntitledQuantity == decimal.Zero
            || entry.SourceAmount == decimal.Zero
            || Math.Sign(entry.SignedEntitledQuantity) != Math.Sign(entry.SourceAmount)
            || HasSplitFields(entry))
        {
            throw new InvalidDataException(Localization.Messages.BacktestResultPrefix() + resultId + Localization.Messages.DividendEntitlementInvalid());
        }
    }

    /// <summary>
    /// A payment must be posted and repeat the entitlement's policy version, source, currency,
    /// amount and quantity. Its source currency must be the account currency, and its account
    /// amount must equal the source amount, so no conversion happens between them. If the account
    /// currency is the reporting currency, the reporting amount must equal the account amount.
    /// Otherwise it must be non-zero with the source amount's sign: 12.50 may report as 11.40, but
    /// not as -11.40 or 0.
    /// </summary>
    private static void ValidateDividendPayment(
        BacktestResultResponse response,
        CorporateActionLedgerEntryDto payment,
        CorporateActionLedgerEntryDto entitlement,
        BacktestExecutionAccountRequest account)
    {
        var reportsInAccountCurrency = string.Equals(account.AccountCurrency, response.PortfolioReportingCurrency, StringComparison.Ordinal);
        if (!payment.PostedAtUtc.HasValue
            || HasSplitFields(payment)
            || !string.Equals(payment.PolicyVersion, entitlement.PolicyVersion, StringComparison.Ordinal)
            || !string.Equals(payment.ActionSourceLabel, entitlement.ActionSourceLabel, StringComparison.Ordinal)
            || !string.Equals(payment.ActionSourceSha256, entitlement.ActionSourceSha256, StringComparison.Ordinal)
            || !string.Equals(payment.SourceCurrency, entitlement.SourceCurrency, StringComparison.Ordinal)
            || payment.SourceAmount != entitlement.SourceAmount
            || payment.SignedEntitledQuantity != entitlement.SignedEntitledQuantity
            || !string.Equals(payment.SourceCurrency, account.AccountCurrency, StringComparison.Ordinal)
            || payment.AccountAmount == decimal.Zero
            || payment.AccountAmount != payment.SourceAmount
            || Math.Sign(payment.AccountAmount) != Math.Sign(payment.SourceAmount)
            || (reportsInAccountCurrency && payment.ReportingAmount != payment.AccountAmount)
            || (!reportsInAccountCurrency
                && (payment.ReportingAmount == decimal.Zero
                    || Math.Sign(payment.ReportingAmount) != Math.Sign(payment.SourceAmount))))
        {
            throw new InvalidDataException(Localization.Messages.BacktestResultPrefix() + response.Id + Localization.Messages.DividendPaymentMismatch());
        }
    }

    /// <summary>
    /// Dividend entries use this to reject split data. The text fields count as unset only when
    /// they are empty strings.
    /// </summary>
    private static bool HasSplitFields(CorporateActionLedgerEntryDto entry)
    {
        return entry.SplitTargetType.Length != 0
            || entry.SplitMutationKind.Length != 0
            || entry.SplitFrom.HasValue
            || entry.SplitTo.HasValue
            || entry.QuantityBefore.HasValue
            || entry.QuantityAfter.HasValue
            || entry.PriceBefore.HasValue
            || entry.PriceAfter.HasValue;
    }

    /// <summary>
    /// Orders entries by posting time, or by effective time when unposted, then by the other
    /// fields, with strings compared ordinally. An entitlement effective at 09:00 sorts before a
    /// payment posted at 10:00, even if the payment is also effective at 09:00.
    /// </summary>
    private static int CompareEntries(CorporateActionLedgerEntryDto left, CorporateActionLedgerEntryDto right)
    {
        var result = (left.PostedAtUtc ?? left.EffectiveAtUtc).CompareTo(right.PostedAtUtc ?? right.EffectiveAtUtc);
        if (result != 0)
        {
            return result;
        }

        // GetActionTypeRank breaks ties between different action types at the same instant.
        result = GetActionTypeRank(left.ActionType).CompareTo(GetActionTypeRank(right.ActionType));
        if (result != 0)
        {
            return result;
        }

        result = StringComparer.Ordinal.Compare(left.InstrumentId, right.InstrumentId);
        if (result != 0)
        {
            return result;
        }

        result = StringComparer.Ordinal.Compare(left.ActionId, right.ActionId);
        if (result != 0)
        {
            return result;
        }

        result = StringComparer.Ordinal.Compare(left.SplitTargetType, right.SplitTargetType);
        if (result != 0)
        {
            return result;
        }

        result = StringComparer.Ordinal.Compare(left.SplitMutationKind, right.SplitMutationKind);
        if (result != 0)
        {
            return result;
        }

        return StringComparer.Ordinal.Compare(left.PositionIdentity, right.PositionIdentity);
    }
}
