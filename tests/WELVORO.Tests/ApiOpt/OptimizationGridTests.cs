/*
 * Checks ParameterRange validation. Inverted, zero-step and fractional int grids each give an
 * exact message, and GetValueCount throws an ArgumentException carrying that message instead of
 * counting. Discrete values are converted to the parameter type before duplicates are looked for.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using Xunit;

namespace WELVORO.Tests.ApiOpt;

public class OptimizationGridTests
{
    /// <summary>
    /// Every range built here is of type int, so Min, Max and Step must all be whole numbers.
    /// </summary>
    private static ParameterRange Range(string name, decimal min, decimal max, decimal step) =>
        new(min, max, step) { Name = name, ParameterType = "int" };

    [Fact]
    public void InvertedOrMalformedGridsAreRefusedBeforeAnyValueIsCounted()
    {
        Assert.Equal("Parameter 'SlowPeriod' Min (40) must be less than or equal to Max (20).", Range("SlowPeriod", 40, 20, 5).Validate());
        Assert.Equal("Parameter 'FastPeriod' Step must be greater than 0.", Range("FastPeriod", 5, 15, 0).Validate());
        Assert.Equal("Parameter 'FastPeriod' int range must use whole numbers for Min, Max and Step.", Range("FastPeriod", 5, 15, 2.5m).Validate());
        // Counting on the invalid 40..20 range throws rather than returning a count.
        var inverted = Assert.Throws<ArgumentException>(() => Range("SlowPeriod", 40, 20, 5).GetValueCount());
        Assert.StartsWith("Parameter 'SlowPeriod' Min (40)", inverted.Message);
    }

    [Fact]
    public void DiscreteValuesCountOnceAfterConversionToTheParameterType()
    {
        // Deserialized into object, the JSON numbers arrive as JsonElement values, which must be
        // converted to int before the 3 values are counted.
        var values = JsonSerializer.Deserialize<List<object>>("[5, 10, 15]")!;
        var fast = new ParameterRange { Name = "FastPeriod", ParameterType = "int", DiscreteValues = values };
        Assert.Null(fast.Validate());
        Assert.Equal(3, fast.GetValueCount());

        // 5 and 5.0 become the same int after conversion, so they count as a duplicate.
        var duplicate = new ParameterRange { Name = "FastPeriod", ParameterType = "int", DiscreteValues = JsonSerializer.Deserialize<List<object>>("[5, 5.0]")! };
        Assert.Equal("Parameter 'FastPeriod' DiscreteValues must not contain duplicate values.", duplicate.Validate());
    }
}
