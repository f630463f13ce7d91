/*
 * Immutable records describe the inputs of a factor risk calculation, with every property settable
 * only at initialization and given a default. The input record bundles the valuation date, base
 * currency, portfolio value, asset and factor lists, one settings record and named scenarios, and
 * the settings record holds the default window lengths and numeric parameters.
 */
namespace WELVORO.Core.Risk;

public sealed record FactorRiskSettings
{
    public int LookbackObservations
    {
        get;
        init;
    } = 252;

    public int MinimumObservations
    {
        get;
        init;
    } = 60;

    public double HalfLifeObservations
    {
        get;
        init;
    } = 63.0d;

    /// <summary>
    /// Nullable, so a caller may set it to null instead of the default 126.
    /// </summary>
    public double? CorrelationHalfLifeObservations
    {
        get;
        init;
    } = 126.0d;

    public double RidgePenalty
    {
        get;
        init;
    } = 1.0e-6d;

    /// <summary>
    /// No initializer, so this defaults to 0.
    /// </summary>
    public double CovarianceShrinkage
    {
        get;
        init;
    }

    /// <summary>
    /// Also no initializer, so this defaults to 0.
    /// </summary>
    public double ResidualCovarianceShrinkage
    {
        get;
        init;
    }

    public int AnnualizationDays
    {
        get;
        init;
    } = 252;

    public int HorizonDays
    {
        get;
        init;
    } = 1;

    public int ValidationObservations
    {
        get;
        init;
    } = 250;

    public int MinimumValidationObservations
    {
        get;
        init;
    } = 20;
}

public sealed record FactorRiskScenario
{
    public string Name
    {
        get;
        init;
    } = "Gate2";

    public IReadOnlyDictionary<string, double> FactorShocks
    {
        get;
        init;
    } =
        new Dictionary<string, double>(StringComparer.Ordinal);
}

public sealed record FactorRiskInput
{
    public DateOnly AsOf
    {
        get;
        init;
    }

    public string BaseCurrency
    {
        get;
        init;
    } = "USD";

    public double PortfolioValue
    {
        get;
        init;
    } = 1.0d;

    public IReadOnlyList<FactorRiskAsset> Assets
    {
        get;
        // Defaults to an empty array rather than null, as do the factor and scenario lists.
        init;
    } =
        Array.Empty<FactorRiskAsset>();

    public IReadOnlyList<FactorRiskFactor> Factors
    {
        get;
        init;
    } =
        Array.Empty<FactorRiskFactor>();

    public FactorRiskSettings Settings
    {
        get;
        init;
    } =
        new();

    public IReadOnlyList<FactorRiskScenario> Scenarios
    {
        get;
        init;
    } =
        Array.Empty<FactorRiskScenario>();
}
