namespace App.Datafeeds;

/// <summary>Path and message helpers of the history sources.</summary>
internal static class PathHelper
{
    /// <summary>Both paths name the same file once made full; case is ignored on Windows only.</summary>
    public static bool PathsEqual(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;
        return string.Equals(
            Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>A download's errors by symbol, one "symbol: error" each, joined by the separator.</summary>
    public static string Join(IReadOnlyDictionary<string, string>? errors, string separator) =>
        string.Join(separator, (errors ?? new Dictionary<string, string>()).Select(static error => $"{error.Key}: {error.Value}"));

    /// <summary>A download's errors by symbol, one a line, or the fallback message when it gives none.</summary>
    public static string JoinErrors(IReadOnlyDictionary<string, string>? errors, string fallback) =>
        errors is { Count: > 0 } ? Join(errors, Environment.NewLine) : fallback;
}
