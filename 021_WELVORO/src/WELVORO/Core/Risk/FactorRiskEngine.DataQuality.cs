/*
 * Holds the fixed numbers and wording used for the risk engine's data-quality text: standard
 * normal quantiles and English message fragments, shared as private constants across the partial
 * class.
 */
using WELVORO.Core.Models;

namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine
{
    /// <summary>
    /// These are inverse standard normal CDF values at the one-sided probabilities in the trailing
    /// comments.
    /// </summary>
    private const double Z95 = 1.6448536269514722; // 95%
    private const double Z99 = 2.3263478740408408; // 99%
    private const double Z995 = 2.5758293035489004; // 99.5%
    private const double AdjustedTailZ = 2.3378027922013898;

    /// <summary>
    /// Each prefix ends in a space, so appended text follows it directly.
    /// </summary>
    private const string CovarianceExclusionPrefix =
        "The daily covariance and validation exclude ";

    private const string HistoricalLossPrefix =
        "The historical 99% loss is ";

    private const string AutocorrelationPrefix =
        "Daily portfolio returns have day-to-day correlation ";

    private const string MissingHistoryMessage =
        "Invested assets lack a continuous history of matching return intervals. Historical losses, stress windows and full-period drawdown require a complete portfolio path.";

    private const string OmittedDatesUnavailableMessage =
        "The number of omitted invested-return dates is unavailable for these holdings. Recalculate with the original dated returns to measure it.";
}
