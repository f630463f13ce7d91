/*
 * Checks a historical quote sidecar fingerprint field by field and throws InvalidDataException at
 * the first failed check. It also builds a content identity string from native .ammb metadata, and
 * reads the file's symbol header bytes only for version-2 symbol-metadata files.
 */
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using System.Globalization;

namespace WELVORO.Api.Models;

public static class BacktestMarketDataProvenance
{
    private const string NativeFormatTag = "AMMB";

    /// <summary>
    /// SourceLabel and Sha256 are checked by BacktestContentProvenance, through a content
    /// fingerprint that carries only those two fields; every other rule is checked here in
    /// sequence.
    /// </summary>
    public static void ValidateFingerprint(BacktestMarketDataFingerprint fingerprint)
    {
        ArgumentNullException.ThrowIfNull(fingerprint);
        if (string.IsNullOrWhiteSpace(fingerprint.InstrumentId))
            throw new InvalidDataException(
                "Historical quote sidecar is missing its instrument id.");

        BacktestContentProvenance.ValidateFingerprint(
            new BacktestContentFingerprint
            {
                SourceLabel = fingerprint.SourceLabel,
                Sha256 = fingerprint.Sha256
            });
        if (fingerprint.RecordCount <= 0)
            throw new InvalidDataException(
                $"Historical quote sidecar '{fingerprint.SourceLabel}' reports zero complete " +
                "BID/ASK records.");
        // The Kind must be Utc, so a Local or Unspecified DateTime is rejected even when its clock
        // value is correct.
        if (fingerprint.FirstTimestampUtc.Kind != DateTimeKind.Utc ||
            fingerprint.LastTimestampUtc.Kind != DateTimeKind.Utc)
        {
            throw new InvalidDataException(
                $"Historical quote sidecar '{fingerprint.SourceLabel}' required " +
                "UTC quote metadata is missing.");
        }
        if (fingerprint.FirstTimestampUtc > fingerprint.LastTimestampUtc)
            throw new InvalidDataException(
                $"Historical quote sidecar '{fingerprint.SourceLabel}' reports an " +
                "invalid UTC quote span.");
        // The resolution must survive a parse-and-format round trip with ordinal equality, so any
        // accepted spelling whose canonical text differs is refused.
        var sourceResolution = Timeframe.Parse(fingerprint.SourceResolution);
        if (!string.Equals(sourceResolution.ToString(), fingerprint.SourceResolution, StringComparison.Ordinal))
            throw new InvalidDataException(
                $"Historical quote sidecar '{fingerprint.SourceLabel}' has a " +
                "non-canonical source resolution.");
        var fileFormat = fingerprint.FileFormat;
        // The match is exact and case-sensitive, and a null format matches none of the three
        // strings.
        if (fileFormat is not ("BID/ASK" or "SHARED" or "QUOTES"))
            throw new InvalidDataException(
                $"Historical quote sidecar '{fingerprint.SourceLabel}' has an " +
                "unsupported or missing File format.");
        // The count is checked only when present. BID/ASK files may not declare it at all, not
        // even as zero. Other formats need 0 <= count <= RecordCount: with RecordCount 100, a
        // count of 100 passes and 101 throws.
        if (fingerprint.AdministrativeZeroSizeRecords.HasValue)
        {
            var administrativeZeroSizeRecords = fingerprint.AdministrativeZeroSizeRecords ?? 0;
            if (string.Equals(fingerprint.FileFormat, "BID/ASK", StringComparison.Ordinal))
                throw new InvalidDataException(
                    $"Historical BID/ASK sidecar '{fingerprint.SourceLabel}' must not " +
                    "declare ADMINISTRATIVE_ZERO_SIZE_RECORDS.");
            if (administrativeZeroSizeRecords < 0)
                throw new InvalidDataException(
                    $"Historical quote sidecar '{fingerprint.SourceLabel}' reports negative " +
                    "administrative Size=0.00 records.");
            if (administrativeZeroSizeRecords > fingerprint.RecordCount)
                throw new InvalidDataException(
                    $"Historical quote sidecar '{fingerprint.SourceLabel}' reports more " +
                    "administrative Size=0.00 records than selected shared BID/ASK records.");
        }
        // The schema must be non-blank, at most 512 characters, and free of control characters
        // such as tab or newline.
        var schema = fingerprint.Schema;
        if (string.IsNullOrWhiteSpace(schema) || schema.Length > 512 ||
            schema.Any(char.IsControl))
            throw new InvalidDataException(
                $"Historical quote sidecar '{fingerprint.SourceLabel}' has a missing " +
                "or unsafe Schema.");
    }

    private static string CalculateContentIdentity(
        NativeAmmbMetadata info, string path)
    {
        // Invariant culture keeps the numeric fields free of locale-specific formatting, so the
        // same metadata always yields the same text.
        var identity = string.Create(CultureInfo.InvariantCulture,
            $"{NativeFormatTag}:v={info.Version}:RT={info.RecordType}:TF={info.TimeframeType}:div={info.PriceDivisor}:tz={info.TimezoneId}");
        // All other versions and record types get the metadata-only identity without the file
        // being opened.
        if (info.Version != 2 || info.RecordType != NativeAmmbRecordType.SymbolMetadata)
            return identity;
        // FileShare.ReadWrite lets the read succeed while another handle has the file open for
        // writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new BinaryReader(stream);
        // 14 bytes are read starting at byte offset 18 of the file.
        stream.Seek(18, SeekOrigin.Begin);
        var symbolBytes = reader.ReadBytes(14);
        var padding = System.Text.Encoding.ASCII.GetBytes("____________");
        // An all-zero symbol field is accepted and leaves the identity unchanged.
        if (symbolBytes.AsSpan().IndexOfAnyExcept((byte)0) < 0)
            return identity;
        // A non-zero field must be 12 underscores followed by two zero bytes; a short read of
        // fewer than 14 bytes also throws.
        if (symbolBytes.Length != 14 ||
            !symbolBytes.AsSpan(0, padding.Length).SequenceEqual(padding) ||
            symbolBytes.AsSpan(padding.Length).IndexOfAnyExcept((byte)0) >= 0)
            throw new InvalidDataException(
                $"Native market data file '{path}' has a malformed .ammb symbol header.");
        identity += ":sym=reserved";
        return identity;
    }

    /// <summary>
    /// Being a record, two keys are equal only when all seven fields are equal.
    /// </summary>
    private sealed record MarketDataKey(
        string InstrumentId,
        string SourceResolution,
        long RecordCount,
        DateTime FirstTimestampUtc,
        DateTime LastTimestampUtc,
        string Sha256,
        long FileLength);
}
