/*
 * Maps crypto data providers to fixed basis codes, and builds or parses per-provider variants
 * whose final two characters give the volume scale as a count of decimal digits. The same codes
 * are checked against AMMB file headers, and validated provider, ticker and resolution segments
 * become zip file paths under a crypto folder. TryParseDataBasis is the inverse of
 * GetAdaptiveDataBasis, and the provider comparison and header check rely on it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WELVORO.Data.Loading;

public static partial class CryptoDataPaths
{
    public const string AlpacaProvider = "alpaca-crypto";
    public const string AlpacaDataBasis = "ALPACA_CRY09";
    public const string BinanceGlobalProvider = "binance-global";
    public const string BinanceUsProvider = "binance-us";
    public const string BinanceTestnetProvider = "binance-testnet";
    public const string InteractiveBrokersProvider = "interactivebrokers";

    /// <summary>
    /// The profile is trimmed and case-folded, so " US " selects binance-us; null, like any unknown
    /// value, falls to the throwing arm.
    /// </summary>
    public static string GetBinanceProvider(string? profile) =>
        profile?.Trim().ToLowerInvariant() switch
        {
            "global" => BinanceGlobalProvider,
            "us" => BinanceUsProvider,
            "testnet" => BinanceTestnetProvider,
            _ => throw new ArgumentException("Unsupported Binance profile. Expected global, us, or testnet.", nameof(profile))
        };

    public static string GetDataBasis(string provider) =>
        provider.ToLowerInvariant() switch
        {
            AlpacaProvider => AlpacaDataBasis,
            BinanceGlobalProvider => "BINGBL01",
            BinanceUsProvider => "BINUSD01",
            BinanceTestnetProvider => "BINTST01",
            InteractiveBrokersProvider => "IBKRCFD09",
            _ => throw new ArgumentException("Unsupported crypto data provider.", nameof(provider))
        };

    public static string GetBinanceDataBasis(string provider, long volumeScale) =>
        GetAdaptiveDataBasis(GetBinanceProvider(provider), volumeScale);

    /// <summary>
    /// Builds a basis from the provider's code, replacing its last two characters with the scale's
    /// digit count.
    /// </summary>
    public static string GetAdaptiveDataBasis(string provider, long volumeScale)
    {
        var scaleDigits = 0;
        var candidateScale = 1L;
        // Counts powers of ten up to 10^9; 1000 stops at 3 digits, while zero, negatives or values
        // past 10^9 leave the candidate unequal and throw below.
        while (candidateScale < volumeScale && scaleDigits < 9)
        {
            candidateScale *= 10L;
            scaleDigits++;
        }

        if (candidateScale != volumeScale)
            throw new ArgumentException("Native volume scale must be a power of ten within the WELVORO data-basis limit.", nameof(volumeScale));
        if (provider.ToLowerInvariant() == AlpacaProvider)
            throw new ArgumentException("Alpaca crypto data does not support an adaptive data basis.", nameof(provider));

        var dataBasis = GetDataBasis(provider);
        // For binance-us with scale 1000, "BINUSD01" becomes "BINUSD" + "03", giving "BINUSD03".
        return dataBasis[..^2] + scaleDigits.ToString("D2", CultureInfo.InvariantCulture);
    }

    public static bool TryParseDataBasis(string? basis, out string provider, out long volumeScale)
    {
        provider = string.Empty;
        volumeScale = 1L;
        // Alpaca matches only its exact code; it is absent from the list below, so any other
        // Alpaca suffix fails to parse.
        if (basis == AlpacaDataBasis)
        {
            provider = AlpacaProvider;
            volumeScale = 1_000_000_000L;
            return true;
        }

        string[] known = [BinanceGlobalProvider, BinanceUsProvider, BinanceTestnetProvider, InteractiveBrokersProvider];
        for (var i = 0; i < known.Length; i++)
        {
            var basisPrefix = GetDataBasis(known[i]);
            // A basis matches only with the prefix's length, its first characters and a '0' in the
            // second-last place, so only scales 10^0 to 10^9 parse.
            if (basis is null || basis.Length != basisPrefix.Length ||
                !basis.StartsWith(basisPrefix[..^2], StringComparison.Ordinal) ||
                basis[^2] != '0')
                continue;

            var lastDigit = basis[^1];
            if (lastDigit is < '0' or > '9')
                continue;

            provider = known[i];
            var scaleDigits = lastDigit - '0';
            // "BINUSD03" yields binance-us with 10 × 10 × 10 = 1000.
            while (scaleDigits > 0)
            {
                volumeScale *= 10L;
                scaleDigits--;
            }

            return true;
        }

        return false;
    }

    public static bool SameProviderDataBasis(string? actual, string expected)
    {
        // Exact equality is tested first, so two equal strings match even when neither parses.
        if (actual == expected)
            return true;
        // Scales are ignored: "BINUSD03" and "BINUSD01" count as the same provider.
        return TryParseDataBasis(actual, out var actualProvider, out _) &&
            TryParseDataBasis(expected, out var expectedProvider, out _) &&
            actualProvider == expectedProvider;
    }

    /// <summary>
    /// Returns the data basis stored in an AMMB file's header (bytes 18 to 31 of a version 2
    /// header) after checking that it names the same provider as <paramref name="expected"/>.
    /// </summary>
    public static string RequireDataBasis(string filePath, string expected)
    {
        // The file may be open elsewhere for writing or deletion, and a header shorter than 32
        // bytes is rejected rather than read partly.
        var header = new byte[32];
        using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length
                || !header.AsSpan(0, 4).SequenceEqual("AMMB"u8) || BitConverter.ToUInt16(header, 4) != 2)
                throw new InvalidDataException($"'{filePath}' has no version 2 AMMB header carrying a data basis.");
        // Trailing NUL padding is trimmed; the returned basis may carry a different scale than the
        // expected one.
        var actual = System.Text.Encoding.ASCII.GetString(header, 18, 14).TrimEnd('\0');
        if (!SameProviderDataBasis(actual, expected))
            throw new InvalidDataException($"'{filePath}' holds data basis '{actual}', not '{expected}'.");
        return actual;
    }

    public static long GetVolumeScale(string? basis)
    {
        if (!TryParseDataBasis(basis, out _, out var volumeScale))
            throw new InvalidDataException($"Unsupported crypto data basis '{basis}'.");
        return volumeScale;
    }

    public static string GetFileNameStem(string ticker)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ticker);
        // " btc/usd " becomes "BTC" and "USD", then "btc-usd"; empty sides or any non-alphanumeric
        // character, inner spaces included, are rejected.
        var parts = ticker.Trim().ToUpperInvariant().Split('/');
        if (parts.Length != 2 || parts.Any(p => p.Length == 0 || p.Any(c => !char.IsAsciiLetterOrDigit(c))))
            throw new ArgumentException("Crypto ticker must use BASE/QUOTE syntax.", nameof(ticker));
        return string.Join('-', parts).ToLowerInvariant();
    }

    public static string GetFilePath(string dataFolder, string provider, string ticker, string resolutionFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        ValidatePathSegment(provider, nameof(provider));
        ValidatePathSegment(resolutionFolder, nameof(resolutionFolder));
        // Yields dataFolder/crypto/binance-us/minute/btc-usd.zip; the provider is lowercased, the
        // resolution folder kept as given.
        return Path.Combine(
            dataFolder,
            "crypto",
            provider.ToLowerInvariant(),
            resolutionFolder,
            GetFileNameStem(ticker) + ".zip");
    }

    private static void ValidatePathSegment(string value, string name)
    {
        // Permits only ASCII letters, digits, '-' and '_', so a segment holds no path separators.
        var invalid = string.IsNullOrWhiteSpace(value) ||
            value is "." or ".." ||
            value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_');
        if (invalid)
            throw new ArgumentException("Invalid crypto path segment.", name);
    }
}
