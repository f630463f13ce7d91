namespace WalkForwardAudit;

/// <summary>The name normalizers that BuildParametersKey calls: trimmed, lower-case invariant.</summary>
internal static partial class CacheKeys
{
    private static string NormalizeName(string? name) => (name ?? string.Empty).Trim().ToLowerInvariant();

    private static string NormalizeParameterName(string? name) => (name ?? string.Empty).Trim().ToLowerInvariant();
}
