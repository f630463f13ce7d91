/*
 * Writes a data-basis id into a fixed-width, zero-padded ASCII field of an AMMB hot-file header,
 * and checks that id when reading a file back. Write emits the id plus zero padding up to the
 * reserved length. Require opens the file, checks the "AMMB" magic and format version 2, and skips
 * the remaining fixed header fields. It then compares the next 14 bytes with the expected id,
 * which must be followed by zero bytes only. Every rejection, including I/O and access errors,
 * surfaces as InvalidDataException.
 */
#nullable disable
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace WELVORO.Data.Loading;

public static class AmmbEmbeddedDataBasis
{
    /// <summary>
    /// Each id is at most 12 ASCII characters, so it fits the 14-byte field that Require reads.
    /// </summary>
    public const string AlpacaRawTradesV1 = "ALPACA_RAW01";
    public const string AlpacaSipQuotesV1 = "ALPACA_SIPQ1";
    public const string InteractiveBrokersTradesV1 = "IBKR_TRADES1";
    public const string InteractiveBrokersCfdReferenceV1 = "IBKR_CFDRF1";

    public static void Write(BinaryWriter writer, string basisId, int reservedLength)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentException.ThrowIfNullOrWhiteSpace(basisId);
        if (reservedLength < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(reservedLength));
        }

        var bytes = Encoding.ASCII.GetBytes(basisId);
        // Encoding.ASCII turns non-ASCII characters into '?', so the length check alone would miss
        // them. NUL is rejected because trailing zeros are read back as padding.
        if (bytes.Length > reservedLength || basisId.Any(static character => character == '\0' || character > 127))
        {
            throw new ArgumentException($"AMMB data-basis id '{basisId}' must be ASCII without NUL bytes and fit in {reservedLength} bytes.", nameof(basisId));
        }

        writer.Write(bytes);
        if (bytes.Length < reservedLength)
        {
            // For example, "IBKR_CFDRF1" (11 bytes) with reservedLength 14 is followed by 3 zero
            // bytes.
            writer.Write(new byte[reservedLength - bytes.Length]);
        }
    }

    public static void Require(string filePath, string expectedBasisId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedBasisId);

        byte[] declared;
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
            var magic = reader.ReadBytes(4);
            if (magic.Length != 4 || !magic.AsSpan().SequenceEqual("AMMB"u8))
            {
                throw Invalid(filePath, expectedBasisId, "hot-file magic was not AMMB");
            }

            // The version and the skipped fields take 14 bytes after the magic, so the id starts
            // at byte offset 18.
            var version = reader.ReadUInt16();
            _ = reader.ReadUInt32();
            _ = reader.ReadUInt32();
            _ = reader.ReadUInt16();
            _ = reader.ReadByte();
            _ = reader.ReadByte();
            if (version != 2)
            {
                throw Invalid(filePath, expectedBasisId, $"incompatible hot-file format version {version}");
            }

            // Files are only accepted if their id field was written with a reserved length of 14.
            declared = reader.ReadBytes(14);
            if (declared.Length != 14)
            {
                throw Invalid(filePath, expectedBasisId, "hot-file header was truncated");
            }
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file shorter than the header raises EndOfStreamException, which is an IOException
            // and is wrapped here.
            throw new InvalidDataException(
                $"Could not inspect '{filePath}' for embedded AMMB data basis {expectedBasisId}. The rebuild source file may be missing or locked.",
                exception);
        }

        var expected = Encoding.ASCII.GetBytes(expectedBasisId);
        // With "ALPACA_RAW01", the field must hold those 12 bytes and then 2 zero bytes. A longer
        // stored id that merely starts with the expected one fails the zero-tail check.
        if (expected.Length > declared.Length ||
            !declared.AsSpan(0, expected.Length).SequenceEqual(expected) ||
            declared.AsSpan(expected.Length).IndexOfAnyExcept((byte)0) >= 0)
        {
            throw Invalid(filePath, expectedBasisId, "hot-file embedded data basis or source fingerprint mismatch");
        }
    }

    private static InvalidDataException Invalid(string filePath, string expected, string reason)
        => new($"AMMB source fingerprint rejected for '{filePath}' using embedded data basis {expected}: {reason}. The hot file was either built with a different data basis or post-build tampering was detected.");
}
