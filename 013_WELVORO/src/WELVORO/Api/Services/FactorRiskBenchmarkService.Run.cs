using System.Security.Cryptography;
using System.Text;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>The benchmark ids the comparison knows.</summary>
public static class FactorRiskBenchmarkCatalog
{
    public const string CustomBenchmarkId = "custom";
}

public sealed partial class FactorRiskBenchmarkService
{
    private const string NoConstituentDropsBasis = "no_constituent_drops";

    /// <summary>
    /// Compares a stored run with a benchmark: the operator's own holdings (CustomHoldings), each
    /// of which must stand in the run's portfolio.
    /// </summary>
    public async Task<FactorRiskBenchmarkResponse> RunAsync(FactorRiskBenchmarkRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.SnapshotId))
            throw new ArgumentException("snapshotId is required");
        if (request.CustomHoldings is null)
            throw new ArgumentException("customHoldings are required: no published benchmark source is configured");
        var benchmark = CustomHoldings(request);
        var snapshot = await snapshots.LoadAsync(request.SnapshotId, ct).ConfigureAwait(false);
        return Score(request.SnapshotId, snapshot, benchmark);
    }

    /// <summary>A ticker: 1 to 15 upper-case letters, digits, '.', '-' or '/', starting with a letter or digit.</summary>
    private static bool IsValidSymbol(string symbol) =>
        symbol.Length is > 0 and <= 15 && char.IsAsciiLetterOrDigit(symbol[0]) &&
        symbol.All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c) || c is '.' or '-' or '/');

    private static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
