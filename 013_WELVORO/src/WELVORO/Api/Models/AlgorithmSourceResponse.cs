namespace WELVORO.Api.Models;

/// <summary>The source of an algorithm that a loaded plug-in carries, found through its symbols.</summary>
public sealed record AlgorithmSourceResponse
{
    public string AlgorithmId { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
}
