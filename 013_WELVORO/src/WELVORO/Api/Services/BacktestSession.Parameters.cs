namespace Analytics.Series;

internal sealed partial class BacktestSession
{
    /// <summary>The run's parameters: the named values, with the fixed parameters set over them.</summary>
    internal static Dictionary<string, object?> MergeParameters(
        IReadOnlyDictionary<string, object?> parameters,
        IReadOnlyDictionary<string, object>? fixedParameters)
    {
        var merged = new Dictionary<string, object?>(parameters, StringComparer.Ordinal);
        foreach (var (name, value) in fixedParameters ?? new Dictionary<string, object>())
            merged[name] = value;
        return merged;
    }
}
