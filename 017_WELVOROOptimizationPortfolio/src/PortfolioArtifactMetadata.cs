namespace WELVORO.Core.Artifacts;

/// <summary>
/// Fixed texts of the portfolio artifacts: the factor-risk constraint defaults and the messages of
/// their validation.
/// </summary>
public static class PortfolioArtifactMetadata
{
    public static class FactorRisk
    {
        /// <summary>No snapshot is chosen until the request names one.</summary>
        public const string SnapshotId = "";

        public const string InvalidSnapshotIdError = "Factor risk snapshotId must be 64 lowercase hexadecimal characters.";
        public const string InvalidVolatilityLimitError = "Factor risk maxAnnualizedVolatilityPct must be finite, positive and at most 10000.";
        public const string InvalidVolatilityPenaltyWeightError = "Factor risk annualizedVolatilityPenaltyWeight must be finite and non-negative.";
        public const string NoConstraintsError = "Factor risk constraints must set at least one limit or a positive volatility penalty weight.";

        // Names of the limit maps, as the request spells them.
        public const string InvalidFactorExposureLimitError = "maxAbsoluteFactorExposures";
        public const string InvalidFactorRiskContributionLimitError = "maxFactorRiskContributionPct";
        public const string InvalidGroupRiskContributionLimitError = "maxGroupRiskContributionPct";

        public const string DictionaryName = "Factor risk map ";
        public const string TooManyEntriesError = " must be present and hold at most 100 entries.";
        public const string LimitPrefix = "Factor risk limit ";
        public const string LimitKeySeparator = ".";
        public const string InvalidLimitError = " must have a trimmed key and a finite, non-negative value (at most 10000 for percentages).";
    }
}
