using System.Collections.Generic;

namespace WELVORO.Algorithms;

/// <summary>
/// Represents an option for an indicator parameter.
/// </summary>
public sealed record PluginIndicatorParameterOption
{
    /// <summary>
    /// Gets the option value.
    /// </summary>
    public required string Value { get; init; }

    /// <summary>
    /// Gets the option label.
    /// </summary>
    public required string Label { get; init; }
}

/// <summary>
/// Represents the indicator parameter definition.
/// </summary>
public sealed record PluginIndicatorParameterDefinition
{
    /// <summary>
    /// Gets the name.
    /// </summary>
    public required string Name { get; init; }
    /// <summary>
    /// Gets the label.
    /// </summary>
    public required string Label { get; init; }
    /// <summary>
    /// Gets the type value.
    /// </summary>
    public required string Type { get; init; }
    /// <summary>
    /// Gets the default value.
    /// </summary>
    public decimal? DefaultValue { get; init; }
    /// <summary>
    /// Gets the default string value.
    /// </summary>
    public string? DefaultStringValue { get; init; }
    /// <summary>
    /// Gets the min.
    /// </summary>
    public decimal? Min { get; init; }
    /// <summary>
    /// Gets the max.
    /// </summary>
    public decimal? Max { get; init; }

    /// <summary>
    /// Gets the options.
    /// </summary>
    public IReadOnlyList<PluginIndicatorParameterOption> Options { get; init; } = [];

}
