using App.Conversion;
using WELVORO.Algorithms;

namespace WELVORO.Api.Services;

public static partial class ChartIndicatorSeriesBuilder
{
    /// <summary>
    /// The chart indicators the run's algorithm declares under its parameters, with their API
    /// descriptions; none when no algorithm is named or none is created.
    /// </summary>
    public static ChartIndicatorDeclarations ResolveDeclarations(
        AlgorithmFactory factory,
        string? algorithm,
        IReadOnlyDictionary<string, object>? parameters,
        string? folder)
    {
        if (string.IsNullOrWhiteSpace(algorithm))
            return ChartIndicatorDeclarations.Empty;
        List<ChartIndicatorDefinition>? declared = factory.Create(algorithm, parameters, folder)?.ChartIndicators.ToList();
        return declared is null
            ? ChartIndicatorDeclarations.Empty
            : new ChartIndicatorDeclarations(declared, declared.Select(AlgorithmMetadata.ToIndicatorInfo).ToList());
    }
}
