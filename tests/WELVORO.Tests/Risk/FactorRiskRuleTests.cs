using System.Reflection;
using WELVORO.Core.Risk;
using Xunit;

namespace WELVORO.Tests.Risk;

/// <summary>
/// The factor-risk engine's rules that run without its hidden-string tables: the series check
/// that Calculate applies to every input series, and the breach test of its validation.
/// Calculate and Reweight themselves stop at their first table read.
/// </summary>
public class FactorRiskRuleTests
{
    private static object? Call(string name, params object?[] args)
    {
        var method = typeof(FactorRiskEngine).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Single(m => m.Name == name && m.GetParameters().Length == args.Length);
        try { return method.Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    [Fact]
    public void A_series_is_checked_whole_and_kept_up_to_its_date()
    {
        var day = new DateOnly(2025, 1, 1);
        IReadOnlyList<FactorRiskObservation> rows = [new(day, 0.01), new(day.AddDays(1), 0.02), new(day.AddDays(2), 0.03)];
        var kept = (Dictionary<DateOnly, double>)Call("YearKey", "SPY", rows, day.AddDays(1))!;
        Assert.Equal([day, day.AddDays(1)], kept.Keys.Order());

        // A duplicate after the cut-off still rejects the series, as does a previous date that is not earlier.
        IReadOnlyList<FactorRiskObservation> duplicate = [.. rows, new(day.AddDays(2), 0.04)];
        Assert.Throws<FactorRiskException>(() => Call("YearKey", "SPY", duplicate, day));
        IReadOnlyList<FactorRiskObservation> backwards = [new(day, 0.01, day)];
        Assert.Throws<FactorRiskException>(() => Call("YearKey", "SPY", backwards, day));
    }

    [Fact]
    public void Excess_breach_probability_is_the_binomial_upper_tail()
    {
        // Validation fails a 95% model when P(X >= breaches) < 5%: one breach in 100 is no evidence, twelve are.
        Assert.Equal(1 - Math.Pow(0.95, 100), (double)Call("Binomial", 100, 1, 0.05)!, 12);
        Assert.Equal(1d, (double)Call("Binomial", 100, 0, 0.05)!);
        Assert.InRange((double)Call("Binomial", 100, 12, 0.05)!, 0.001, 0.05);
    }
}
