using System.Security.Cryptography;

namespace WELVORO.Api.Models;

/// <summary>
/// Fingerprints the files a backtest reads (their SHA-256 under a source label) and checks a file
/// still holds what its fingerprint recorded.
/// </summary>
public static class BacktestContentProvenance
{
    public static BacktestContentFingerprint CaptureFile(string path, string sourceLabel)
    {
        var fingerprint = new BacktestContentFingerprint { SourceLabel = sourceLabel, Sha256 = ComputeSha256(path) };
        ValidateFingerprint(fingerprint);
        return fingerprint;
    }

    /// <summary>A fingerprint needs a label and a 64-digit lower-case hex SHA-256.</summary>
    public static void ValidateFingerprint(BacktestContentFingerprint? fingerprint)
    {
        ArgumentNullException.ThrowIfNull(fingerprint);
        if (string.IsNullOrWhiteSpace(fingerprint.SourceLabel))
            throw new InvalidDataException("Content fingerprint is missing its source label.");
        if (fingerprint.Sha256 is not { Length: 64 } sha || !sha.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new InvalidDataException($"Content fingerprint '{fingerprint.SourceLabel}' has no valid SHA-256.");
    }

    /// <summary>Throws when the file no longer holds the content its fingerprint recorded.</summary>
    public static void EnsureUnchanged(BacktestContentFingerprint? fingerprint, string path)
    {
        ValidateFingerprint(fingerprint);
        if (!string.Equals(ComputeSha256(path), fingerprint!.Sha256, StringComparison.Ordinal))
            throw new InvalidDataException($"Content of '{fingerprint.SourceLabel}' changed since the backtest read it.");
    }

    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
