namespace WELVORO.Api.Models;

/// <summary>A settable algorithm parameter: its default and the default range and step for optimization.</summary>
public sealed record ParameterInfo
{
    public string Name { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public object? DefaultValue { get; init; }
    public string? Description { get; init; }
    public decimal? Min { get; init; }
    public decimal? Max { get; init; }
    public decimal Step { get; init; }
}
