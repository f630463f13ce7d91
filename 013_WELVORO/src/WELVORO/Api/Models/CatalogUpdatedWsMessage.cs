namespace WELVORO.Api.Models;

/// <summary>Tells clients that the algorithm or indicator catalog changed, so they reload it.</summary>
public sealed class CatalogUpdatedWsMessage
{
    public string Type => "catalogUpdated";
    public bool AlgorithmsUpdated { get; init; }
    public bool IndicatorsUpdated { get; init; }
}
