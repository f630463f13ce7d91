/*
 * Checks that a stored factor-risk snapshot matches an optimization request, then scores candidate
 * weights against that request's factor-risk limits. ValidateBinding throws on the first mismatch
 * and returns nothing. Apply turns the given weights into grown weights through CurrentWeights and
 * reweights the snapshot's analysis. It then appends limit breaches to the caller's violation list
 * and writes a volatility penalty into the caller's penalty map. CurrentWeights and Apply index
 * CapitalGrowth for every asset, which ValidateBinding's last loop guarantees will succeed.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.Resources;
using WELVORO.Core.Risk;
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Services;

/// <summary>Pure portfolio binding and risk evaluation for named factor-risk snapshots.</summary>
public static class PortfolioFactorRiskEvaluator
{
    public static void ValidateBinding(FactorRiskStoredSnapshot snapshot, string sourceFingerprint, PortfolioOptimizationRequest request)
    {
        var limits = request.FactorRisk ?? throw new ArgumentException(ProviderCatalog.aze());
        limits.Validate();
        // The snapshot must have the expected source kind, match the given fingerprint and be
        // marked eligible. Its own eligibility reason becomes the message when one is present.
        if (snapshot.SourceKind != ProviderCatalog.aBR() || snapshot.SourceFingerprint != sourceFingerprint || !snapshot.EligibleForOptimization)
            throw new FactorRiskException(ProviderCatalog.azF(), snapshot.EligibilityReason ?? ProviderCatalog.azf());
        // Any non-null description counts as a failure. Null coverage is passed as an empty array.
        var diagnostic = FactorRiskAnalysisService.DescribeRiskResult(snapshot.Analysis, snapshot.Coverage ?? Array.Empty<FactorRiskDataCoverage>());
        if (diagnostic != null) throw new FactorRiskException(ProviderCatalog.azF(), diagnostic);
        if (snapshot.Analysis.BaseCurrency != request.PortfolioReportingCurrency)
            throw new FactorRiskException(ProviderCatalog.azG(), ProviderCatalog.azg());
        // Ordinal sets make id matching case-sensitive.
        var factors = snapshot.Analysis.Factors.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        var groups = snapshot.Analysis.Groups.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var id in limits.MaxAbsoluteFactorExposures.Keys.Concat(limits.MaxFactorRiskContributionPct.Keys))
            if (!factors.Contains(id)) throw new FactorRiskException(ProviderCatalog.azH(), ProviderCatalog.azh() + id + ProviderCatalog.azI());
        foreach (var id in limits.MaxGroupRiskContributionPct.Keys)
            if (!groups.Contains(id)) throw new FactorRiskException(ProviderCatalog.azi(), ProviderCatalog.azJ() + id + ProviderCatalog.azI());
        // Ids are compared as sorted sequences, so order is ignored but duplicates count: {A,B}
        // matches {B,A}, while {A,A,B} does not match {A,B}.
        if (!snapshot.Analysis.Assets.Select(x => x.Id).Order(StringComparer.Ordinal).SequenceEqual(request.Strategies.Select(x => x.Id).Order(StringComparer.Ordinal)))
            throw new FactorRiskException(ProviderCatalog.azG(), ProviderCatalog.azj());
        foreach (var asset in snapshot.Analysis.Assets)
            if (!snapshot.CapitalGrowth.TryGetValue(asset.Id, out var growth) || growth <= 0d || !double.IsFinite(growth))
                throw new FactorRiskException(ProviderCatalog.azK(), ProviderCatalog.azk());
    }

    /// <summary>
    /// Weights are each initial weight times its capital growth, divided by the total of those
    /// products; every initialWeights key must exist in capital growth. Initial weights 0.5 and
    /// 0.5 with growth 1.2 and 0.8 give weights 0.6 and 0.4.
    /// </summary>
    public static Dictionary<string, double> CurrentWeights(FactorRiskStoredSnapshot snapshot, IReadOnlyDictionary<string, double> initialWeights)
    {
        if (initialWeights.Any(x => !snapshot.CapitalGrowth.ContainsKey(x.Key))) throw new FactorRiskException(ProviderCatalog.azL(), ProviderCatalog.azl());
        // A weight key that is not an analysis asset still adds to the total but gets no output
        // entry, so the returned weights then sum below one.
        var total = initialWeights.Sum(x => x.Value * snapshot.CapitalGrowth[x.Key]);
        if (total <= 0 || !double.IsFinite(total)) throw new FactorRiskException(ProviderCatalog.azM(), ProviderCatalog.azm());
        // Assets missing from initialWeights get weight 0, but their growth is still looked up by
        // indexer.
        return snapshot.Analysis.Assets.ToDictionary(x => x.Id, x => (initialWeights.TryGetValue(x.Id, out var w) ? w : 0d) * snapshot.CapitalGrowth[x.Id] / total, StringComparer.Ordinal);
    }

    /// <summary>
    /// Violations are added only when the observed value is strictly above its limit, so a value
    /// equal to the limit passes.
    /// </summary>
    public static void Apply(FactorRiskStoredSnapshot snapshot, PortfolioFactorRiskConstraints limits, IReadOnlyDictionary<string, double> weights, List<RiskViolation> violations, Dictionary<string, double> penalties)
    {
        var result = new FactorRiskEngine().Reweight(snapshot.Analysis, CurrentWeights(snapshot, weights));
        // The robust volatility is used when present.
        var volatility = result.RobustAnnualizedVolatility ?? result.AnnualizedVolatility;
        void Add(string code, string message, double observed, double limit)
        {
            if (observed > limit)
                violations.Add(new RiskViolation { Code = code, Message = message, ObservedValue = observed, Limit = limit });
        }
        // Volatility is a fraction, so 0.12 becomes 12 before comparison with a percent limit.
        if (limits.MaxAnnualizedVolatilityPct is { } volLimit) Add(ProviderCatalog.azN(), ProviderCatalog.azn(), volatility * 100d, volLimit);
        foreach (var factor in result.Factors)
        {
            // Exposure is taken as an absolute value, so -0.8 breaches a 0.5 limit.
            if (limits.MaxAbsoluteFactorExposures.TryGetValue(factor.Id, out var limit)) Add(ProviderCatalog.azO(), ProviderCatalog.azo() + factor.Name + ProviderCatalog.azP(), Math.Abs(factor.PortfolioExposure), limit);
            // A missing variance fraction counts as 0.
            if (limits.MaxFactorRiskContributionPct.TryGetValue(factor.Id, out limit)) Add(ProviderCatalog.azp(), factor.Name + ProviderCatalog.azQ(), (factor.Contribution.VarianceFraction ?? 0) * 100, limit);
        }
        foreach (var group in result.Groups)
            if (limits.MaxGroupRiskContributionPct.TryGetValue(group.Id, out var limit))
                Add(ProviderCatalog.azq(), group.Name + ProviderCatalog.azQ(), (group.VarianceFraction ?? 0) * 100, limit);
        // The penalty overwrites its key: volatility 0.12 with weight 2 gives 24.
        if (limits.AnnualizedVolatilityPenaltyWeight > 0d) penalties[ProviderCatalog.azR()] = volatility * 100d * limits.AnnualizedVolatilityPenaltyWeight;
    }
}
