/*
 * Checks whether an AMMB binary's bytes agree with its own header, and moves files that fail out
 * of the discovery path. The header is parsed, then any rich-tick trailing payload chain is
 * scanned, the expected file length is computed and compared with the real length, and the first
 * and last record timestamps are checked. The public entry points layer on top of that check: a
 * read gate, a merge gate that also compares the native metadata probe, and a quarantine path.
 * Files that look like an in-progress write are left in place instead of being moved.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using WELVORO.Engine.Native;
using App.Text;
using Microsoft.Extensions.Logging;
using BarLoading = WELVORO.Data.Loading.BinaryBarReader;

namespace WELVORO.Data.Loading;

/// <summary>
/// Runtime and entry-lock validation for .ammb-compatible file families.
/// </summary>
public static class AmmbFileIntegrity
{
    /// <summary>
    /// Key under which RequireUsableForRead stores, in the thrown exception's Data, whether the
    /// file was moved; WasSafelyQuarantined reads it back.
    /// </summary>
    private const string WasQuarantinedKey = "WELVORO.Data.Loading.AmmbFileIntegrity.WasQuarantined";
    /// <summary>
    /// Fixed bytes before the timezone id in every supported version: magic 4, version 2, record
    /// count 4, a nonzero 32-bit field 4, timezone length 2, then 16 more bytes, for 32 in total.
    /// </summary>
    private const int HeaderSize = 32;
    /// <summary>
    /// Only IOExceptions carrying this HResult are retried by OpenFileWithRetry; every other open
    /// failure propagates at once.
    /// </summary>
    private const int SharingViolationHResult = -2147024864;
    /// <summary>
    /// Sibling generation files written within this window make a failing file count as an active
    /// write in HasRecentGeneration.
    /// </summary>
    private static readonly TimeSpan GenerationActivityWindow = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan QuarantineRetryDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// With 40 attempts and a 250 ms sleep between them, QuarantineCorruptFile waits at most about
    /// 39 × 250 ms = 9.75 s before giving up.
    /// </summary>
    private const int MaxQuarantineAttempts = 40;
    /// <summary>
    /// Time budget and sleep step for OpenFileWithRetry; at 15 ms steps a 2 s budget allows roughly
    /// 130 opens.
    /// </summary>
    private static readonly TimeSpan SharingRetryTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SharingRetryDelay = TimeSpan.FromMilliseconds(15);

    /// <summary>
    /// Confirms that live append discovery can safely use <paramref name="binaryPath"/>.
    ///
    /// Only physically impossible live files are quarantined. A legal older follower is preserved
    /// for the atomic replacement path to refresh; malformed intermediate evidence is conservative.
    /// </summary>
    public static bool RequireUsableForRead(
        string binaryPath,
        ILogger? logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(binaryPath);

        // A missing file is not an error here: the caller gets false and nothing is thrown.
        if (!File.Exists(binaryPath))
            return false;

        // The first check opens with ReadWrite and Delete sharing, so it can run while another
        // process is writing the file.
        if (ValidatePhysicalIntegrity(binaryPath, out var failureReason))
            return true;

        // The second check opens with Read sharing only, which blocks new writers, so bytes that
        // were mid-write during the first check can pass here.
        if (ValidateUnderReadLock(binaryPath, out failureReason))
            return true;

        // If quarantine is skipped because the file looks actively written, one more lenient check
        // gives a finished writer a chance to pass before this method gives up.
        bool wasQuarantined = TryQuarantineIfCorrupt(binaryPath, logger);
        if (!wasQuarantined && File.Exists(binaryPath) && ValidatePhysicalIntegrity(binaryPath, out _))
            return true;

        // The reason reported is the one from the read-lock validation, not from the first check.
        var ex = new InvalidDataException(
            $"Native binary '{binaryPath}' is corrupt and live appends cannot start. Reason: {failureReason}"
            + (wasQuarantined ? " The file was quarantined; rebuild or replace it before using this data path." : ""))
        {
            Data = { [AmmbFileIntegrity.WasQuarantinedKey] = wasQuarantined }
        };
        throw ex;
    }

    /// <summary>
    /// Returns true only when the exception reports that the corrupt file was quarantined.
    /// </summary>
    public static bool WasSafelyQuarantined(Exception exception)
    {
        // Exceptions of any other type, or without the Data entry, return false.
        return exception is InvalidDataException &&
            exception.Data[AmmbFileIntegrity.WasQuarantinedKey] is bool wasQuarantined &&
            wasQuarantined;
    }

    /// <summary>
    /// Confirms that a family file can safely participate in timestamp-ordered aggregation.
    /// </summary>
    public static NativeAmmbMetadata RequireCompatibleForMerge(
        string binaryPath,
        ushort expectedVersion,
        int expectedRecordType,
        NativeAmmbTimeframeType expectedTimeframe,
        uint? expectedPriceDivisor,
        bool requirePowerOfTenPriceDivisor,
        string expectedLayout,
        int? alternateRecordType = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(binaryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedLayout);

        try
        {
            // This message is not wrapped by NewEx, so it carries no layout name.
            if (!File.Exists(binaryPath))
                throw new InvalidDataException("The file does not exist: " + binaryPath);

            // Byte layout is checked before the native probe, so the probe only sees files whose
            // length matches their header.
            if (!ValidatePhysicalIntegrity(binaryPath, out string? failureReason))
                throw NewEx(binaryPath, expectedLayout,
                    failureReason ?? "unknown byte-layout violation");

            var metadata = NativeEngine.ProbeAmmbMetadata(
                binaryPath,
                StringTable.GetCachedString383());
            if (!metadata.IsValid)
                throw NewEx(binaryPath, expectedLayout,
                    "Native metadata probe failed.");

            if (metadata.Version != expectedVersion)
                throw NewEx(binaryPath, expectedLayout,
                    $"Header version is {metadata.Version}; expected {expectedVersion}.");

            // An optional alternate record type lets one family accept two record types; the error
            // text names only the primary one.
            bool recordTypeMatches = metadata.RecordType == (NativeAmmbRecordType)expectedRecordType
                || (alternateRecordType is int alternate && metadata.RecordType == (NativeAmmbRecordType)alternate);
            if (!recordTypeMatches)
            {
                throw NewEx(binaryPath, expectedLayout,
                    $"Header record type is {(int)metadata.RecordType}; expected {expectedRecordType}.");
            }

            if (metadata.TimeframeType != expectedTimeframe)
                throw NewEx(binaryPath, expectedLayout,
                    $"Header timeframe type is {(int)metadata.TimeframeType}; expected {(int)expectedTimeframe}.");

            // A null expected divisor skips the equality check; the power-of-ten rule below is
            // controlled separately.
            if (expectedPriceDivisor.HasValue && metadata.PriceDivisor != expectedPriceDivisor.Value)
                throw NewEx(binaryPath, expectedLayout,
                    $"Header price divisor {metadata.PriceDivisor} differs from source divisor {expectedPriceDivisor.Value}.");

            if (requirePowerOfTenPriceDivisor && !IsPowerOfTen(metadata.PriceDivisor))
                throw NewEx(binaryPath, expectedLayout,
                    $"Header price divisor {metadata.PriceDivisor} is not a positive power of ten.");

            return metadata;
        }
        catch (InvalidDataException)
        {
            // InvalidDataException from the checks above is rethrown unchanged so it is not
            // wrapped a second time by the filter below.
            throw;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or NativeEngineException or NotSupportedException)
        {
            // File-system, access and native-engine failures are turned into the same
            // InvalidDataException shape, keeping the original as the inner exception.
            throw NewEx(binaryPath, expectedLayout, ex.Message, ex);
        }
    }

    /// <summary>
    /// Runs the managed byte-layout preflight used before a native batch can accept family data.
    /// It checks the same start, tail, divisor, record, count, and timezone boundaries enforced by
    /// the native binary reader.
    /// </summary>
    public static bool ValidatePhysicalIntegrity(string binaryPath, out string? failureReason)
    {
        failureReason = null;

        if (string.IsNullOrWhiteSpace(binaryPath))
        {
            failureReason = "The family path is empty.";
            return false;
        }

        // A missing file counts as passing; callers that care check File.Exists themselves.
        if (!File.Exists(binaryPath))
            return true;

        try
        {
            using var fs = new FileStream(
                binaryPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // ValidateStream can throw, for example InvalidDataException from the timestamp check;
            // the filter below turns that into false with the message as the reason.
            return ValidateStream(fs, out failureReason);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            failureReason = ex.Message;
            return false;
        }
    }

    private static bool ValidateStream(Stream stream, out string? failureReason)
    {
        failureReason = null;
        // Below 8 bytes the file cannot hold the 4-byte magic plus the version and part of the
        // count, so it fails before any parsing.
        long length = stream.Length;
        if (length < 8)
        {
            failureReason = $"The header is truncated: the physical file is {length} byte(s) and the AMMB magic is not present.";
            return false;
        }
        if (!ReadHeader(stream, out var header, out string? headerFailure))
        {
            failureReason = headerFailure ?? "The AMMB header could not be parsed.";
            return false;
        }

        long expectedLength;
        try
        {
            // Worked example: a timezone length of 3 gives DataOffset 35; with 10 records of 28
            // bytes and no trailing payload, the file must be exactly 35 + 280 + 0 = 315 bytes.
            expectedLength = checked(header.DataOffset + (long)header.RecordCount * header.RecordSize + header.TrailingPayloadSize);
        }
        catch (OverflowException)
        {
            failureReason = "The recorded family geometry overflows the addressable file size.";
            return false;
        }
        // Both too long and too short fail. The "shorter than" wording is matched text in
        // IsLikelyActiveWrite, so changing it changes quarantine decisions.
        if (length != expectedLength)
        {
            string kind = length > expectedLength
                ? "the physical file has trailing bytes after the final record"
                : "the physical file is shorter than the recorded record section";
            failureReason =
                $"The {kind}: {length} physical bytes, {expectedLength} recorded bytes, " +
                $"record count {header.RecordCount}, record size {header.RecordSize}.";
            return false;
        }

        // With zero records there are no timestamps to read.
        if (header.RecordCount == 0)
            return length == header.DataOffset;

        // Timezone resolution runs before any record is read, so an unknown id fails the check
        // through whatever ResolveTimeZone raises.
        TimeZoneInfo timeZone = AmmbHeaderReader.ResolveTimeZone(header.TimezoneId);
        // Only the first and last records are sampled, not every record in between.
        CheckRecordTime(header.DataOffset);
        CheckRecordTime(header.DataOffset + (header.RecordCount - 1L) * header.RecordSize);
        return true;

        void CheckRecordTime(long offset)
        {
            // Each record starts with two little-endian int32 values: the first is passed to ToUtc
            // with the millisecond of the day, and the second is that millisecond count.
            Span<byte> buffer = stackalloc byte[8];
            stream.Position = offset;
            stream.ReadExactly(buffer);
            // The valid range is 0 to 86,399,999, which is 24 × 60 × 60 × 1000 milliseconds minus
            // one.
            int millisecondOfDay = BinaryPrimitives.ReadInt32LittleEndian(buffer[4..]);
            if (millisecondOfDay is < 0 or >= 86400000)
                throw new InvalidDataException(
                    $"{StringTable.GetCachedString437()}{offset}{StringTable.GetCachedString438()}{millisecondOfDay}.");

            // The converted value is discarded; the call matters only if ToUtc rejects the values
            // by throwing.
            AmmbHeaderReader.ToUtc(BinaryPrimitives.ReadInt32LittleEndian(buffer), millisecondOfDay, timeZone);
        }
    }

    /// <summary>
    /// Same as ValidateStream but returns false with the exception message instead of throwing. It
    /// does not catch UnauthorizedAccessException, unlike ValidatePhysicalIntegrity.
    /// </summary>
    private static bool TryValidateStream(Stream c, out string? failureReason)
    {
        try
        {
            return ValidateStream(c, out failureReason);
        }
        catch (Exception exception)
            when (exception is IOException or InvalidDataException or ArgumentException)
        {
            failureReason = exception.Message;
            return false;
        }
    }

    private static bool ValidateUnderReadLock(string binaryPath, out string? failureReason)
    {
        try
        {
            // Read-plus-Delete sharing fails while another handle has write access, so the open is
            // retried for up to SharingRetryTimeout.
            using var stream = AmmbFileIntegrity.OpenFileWithRetry(binaryPath, FileShare.Read | FileShare.Delete);
            return AmmbFileIntegrity.TryValidateStream(stream, out failureReason);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            failureReason = exception.Message;
            return false;
        }
    }

    private static InvalidDataException NewEx(string path, string layout, string reason, Exception? innerException = null)
    {
        // Example message: "<layout> '<path>' is unusable: <reason>".
        string message = $"{layout} '{path}' is unusable: {reason}";
        if (innerException is null)
            return new InvalidDataException(message);
        return new InvalidDataException(message, innerException);
    }

    private static bool IsPowerOfTen(uint value)
    {
        // Zero would loop forever below, so it is rejected first.
        if (value == 0)
            return false;

        // Strips trailing factors of ten: 1000 reduces to 1 (true), 1500 to 15 (false), and 1
        // stays 1 (true).
        while (value % 10 == 0)
            value /= 10;
        return value == 1;
    }

    /// <summary>
    /// Quarantines <paramref name="binaryPath"/> when it fails the byte-layout preflight and no
    /// writer appears to be producing it.
    /// </summary>
    public static bool TryQuarantineIfCorrupt(string binaryPath, ILogger? logger)
    {
        if (!File.Exists(binaryPath))
            return false;

        // A file that the atomic writer is producing is never touched, even when it is invalid.
        if (AmmbAtomicFileWriter.IsWriteInFlight(binaryPath))
        {
            if (logger is not null)
                logger.LogDebug(StringTable.GetCachedString409(), binaryPath);
            return false;
        }

        if (ValidatePhysicalIntegrity(binaryPath, out string? failureReason))
            return false;

        // A failing file is still left in place when the failure looks like a write in progress.
        if (IsLikelyActiveWrite(binaryPath, failureReason))
        {
            if (logger is not null)
                logger.LogDebug(StringTable.GetCachedString410(), binaryPath, failureReason);
            return false;
        }

        // QuarantineCorruptFile repeats the validation under its own lock, so the file is checked
        // again before it is moved.
        return QuarantineCorruptFile(binaryPath, logger, out _);
    }

    /// <summary>
    /// Moves a definitively unusable live file out of the discovery path under a timestamped
    /// name, protecting operators from accidentally using a partial root file. The original
    /// bytes remain available for forensic recovery and are never silently overwritten.
    /// </summary>
    public static bool QuarantineCorruptFile(string binaryPath, ILogger? logger, out string? failureReason)
    {
        failureReason = null;
        if (!File.Exists(binaryPath))
            return false;

        // Valid bytes clear the reason so the caller does not get a stale message with a false
        // result.
        if (ValidatePhysicalIntegrity(binaryPath, out failureReason))
        {
            failureReason = null;
            return false;
        }

        string? quarantinePath = null;
        for (int attempt = 1; attempt <= MaxQuarantineAttempts; attempt++)
        {
            // If another process moved or deleted the file between attempts, the work is done by
            // someone else and nothing is reported as quarantined.
            if (!File.Exists(binaryPath))
                return false;

            try
            {
                // Holding this Read-plus-Delete handle keeps writers out while the file is checked
                // again and moved; Delete sharing is what lets File.Move rename the file while the
                // handle is still open.
                using var stream = new FileStream(binaryPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                // This recheck catches a writer that finished between the earlier preflight and
                // this lock.
                if (TryValidateStream(stream, out failureReason))
                {
                    if (logger is not null)
                        logger.LogDebug("[AmmbFileIntegrity] Source {Path} changed to valid bytes before publication while preflight reported byte layout failure. Keeping it live.",
                            binaryPath);
                    return false;
                }

                if (AmmbAtomicFileWriter.IsWriteInFlight(binaryPath) || IsLikelyActiveWrite(binaryPath, failureReason))
                {
                    if (logger is not null)
                        logger.LogDebug("[AmmbFileIntegrity] Preserving active writer discovery file {Path}. Reason: {Reason}",
                            binaryPath, failureReason);
                    return false;
                }

                // An IOException from the move, such as an existing backup name, falls into the
                // retry path below; the next attempt builds a new timestamped name.
                quarantinePath = MoveToQuarantine(binaryPath);
                if (logger is not null)
                    logger.LogWarning("[AmmbFileIntegrity] Quarantined corrupt .ammb {Original} to {Backup}. Reason: {Reason}",
                        binaryPath, quarantinePath, failureReason);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The final failure is not slept on; the loop exits and the error is logged once.
                if (attempt >= MaxQuarantineAttempts)
                    break;
                if (logger is not null)
                    logger.LogDebug(exception, "[AmmbFileIntegrity] Attempt {Attempt}/{Max}: source lock for {Path} was busy; backing off.",
                        attempt, MaxQuarantineAttempts, binaryPath);
                Thread.Sleep(QuarantineRetryDelay);
            }
        }

        // failureReason here is the last validation reason, not the IO error that blocked the
        // move.
        logger?.LogError("[AmmbFileIntegrity] Could not quarantine corrupt .ammb {Path}. Reason: {Reason}",
            binaryPath, failureReason);
        return false;
    }

    /// <summary>
    /// Opens the file for reading, retrying briefly while another process holds a conflicting
    /// sharing lock.
    /// </summary>
    internal static FileStream OpenFileWithRetry(string path, FileShare share)
    {
        long started = Stopwatch.GetTimestamp();
        while (true)
        {
            try
            {
                // The caller owns and disposes the returned stream.
                return new FileStream(path, FileMode.Open, FileAccess.Read, share);
            }
            catch (IOException ex) when (ex.HResult == SharingViolationHResult && Stopwatch.GetElapsedTime(started) < SharingRetryTimeout)
            {
                // Once the elapsed time reaches the timeout, the filter no longer matches and the
                // sharing violation propagates to the caller.
                Thread.Sleep(SharingRetryDelay);
            }
        }
    }

    private static bool IsLikelyActiveWrite(string path, string? failureReason)
    {
        // Without a failure reason the file is not treated as being written.
        if (!string.IsNullOrWhiteSpace(failureReason))
        {
            // A file shorter than its header promises matches the shape of an append still in
            // progress, so it is preserved.
            if (failureReason.Contains("the physical file is shorter than the recorded record section", StringComparison.OrdinalIgnoreCase))
                return true;

            if (AmmbAtomicFileWriter.IsWriteInFlight(path))
                return true;

            // Fallback: recent sibling generation files mean a writer is probably working on this
            // path.
            return HasRecentGeneration(path);
        }

        return false;
    }

    private static bool HasRecentGeneration(string path)
    {
        string? directory = Path.GetDirectoryName(path);
        // A path with no parent directory, such as a root, has no siblings to inspect.
        if (string.IsNullOrWhiteSpace(directory))
            return false;

        string fileName = Path.GetFileName(path);
        // Generation files are looked for as hidden-style siblings named with a leading dot, then
        // the target file name, then a fixed suffix pattern.
        string pattern = $".{fileName}.{StringTable.GetCachedString419()}";

        foreach (string generation in Directory.EnumerateFiles(directory, pattern))
        {
            try
            {
                // Any one generation written within 90 seconds is enough.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(generation) <= GenerationActivityWindow)
                    return true;
            }
            catch (IOException)
            {
                // An unreadable timestamp is treated as activity, which leaves the file in place.
                return true;
            }
        }

        return false;
    }

    private static string MoveToQuarantine(string path)
    {
        string directory = Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException($"Path has no parent directory: {path}");
        // Backups sit in a corrupt_backups folder beside the original, so they leave the discovery
        // directory's top level but stay on the same volume.
        string backupDirectory = Path.Combine(directory, "corrupt_backups");
        Directory.CreateDirectory(backupDirectory);

        string fileName = Path.GetFileNameWithoutExtension(path);
        // The UTC timestamp goes down to 100-nanosecond ticks, which keeps repeated quarantines of
        // the same file name from colliding in most cases.
        string backupPath = Path.Combine(
            backupDirectory,
            $"{fileName}.{DateTime.UtcNow:yyyyMMdd_HHmmss_fffffff}{StringTable.Literal91()}");
        // File.Move without overwrite never replaces an existing backup; a clash throws instead.
        File.Move(path, backupPath);
        return backupPath;
    }

    private static bool ReadHeader(Stream stream, out ParsedAmmbHeader header, out string? failureReason)
    {
        header = default;
        failureReason = null;
        try
        {
            // leaveOpen keeps the caller's stream usable for the length and record reads that
            // follow. BinaryReader reads little-endian.
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            // If the file has fewer than 4 bytes, ReadBytes returns a shorter array, which also
            // fails this comparison.
            ReadOnlySpan<byte> magic = reader.ReadBytes(4);
            if (!magic.SequenceEqual("AMMB"u8))
            {
                failureReason = StringTable.GetCachedString420();
                return false;
            }

            // Only versions 1 through 3 are accepted.
            ushort version = reader.ReadUInt16();
            if (version is < 1 or > 3)
            {
                failureReason = $"{StringTable.GetCachedString421()}{version}.";
                return false;
            }

            uint recordCount = reader.ReadUInt32();
            // This 32-bit field only has to be nonzero; its value is not used further, and version
            // 1 uses a fixed record size of 28.
            if (reader.ReadUInt32() == 0)
            {
                failureReason = StringTable.GetCachedString422();
                return false;
            }

            ushort timezoneLength = reader.ReadUInt16();
            // Version 1 skips the 16 type and reserved bytes and always parses as Trade records
            // with no trailing payload.
            if (version < 2)
            {
                reader.ReadBytes(16);
                string legacyTimezoneId = Encoding.UTF8.GetString(reader.ReadBytes(timezoneLength));
                header = new ParsedAmmbHeader(version, recordCount, HeaderSize + timezoneLength, 28, BarLoading.BarType.Trade, 0L, legacyTimezoneId);
                return true;
            }

            // In version 2 and later, the 16 bytes after the timezone length hold the record type,
            // one unused byte, and 14 reserved bytes.
            var recordType = (BarLoading.BarType)reader.ReadByte();
            reader.ReadByte();
            byte[] reserved = reader.ReadBytes(14);
            // BitConverter uses machine byte order, unlike the BinaryReader fields, which are
            // little-endian.
            ushort metadataSize = version >= 3 && reserved.Length >= 2
                ? BitConverter.ToUInt16(reserved, 0)
                : (ushort)0;

            // Version 2 rich-tick files get metadataSize 0, and GetRecordSize then returns 0 for
            // them, so they are rejected below.
            bool hasRichMetadata = version >= 3
                && recordType is BarLoading.BarType.RichTradeTick or BarLoading.BarType.WideRichTradeTick;
            if (hasRichMetadata && metadataSize != 112)
            {
                failureReason = $"{StringTable.GetCachedString423()}{metadataSize}{StringTable.GetCachedString424()}";
                return false;
            }

            int recordSize = GetRecordSize(recordType, metadataSize);
            if (recordSize <= 0)
            {
                failureReason = $"{StringTable.GetCachedString425()}{(byte)recordType}.";
                return false;
            }

            string timezoneId = Encoding.UTF8.GetString(reader.ReadBytes(timezoneLength));
            int dataOffset = HeaderSize + timezoneLength;
            // uint times int promotes to long here, so this product cannot wrap.
            long minimumLength = dataOffset + recordCount * recordSize;
            // Checked before the trailing scan so ScanTrailingPayload never reads past the end of
            // the record section.
            if (stream.Length < minimumLength)
            {
                failureReason =
                    $"{StringTable.GetCachedString426()}{stream.Length}{StringTable.GetCachedString427()}{minimumLength} recorded bytes, " +
                    $"record count {recordCount}, record size {recordSize}.";
                return false;
            }

            long trailingPayloadSize = 0L;
            if (recordType is BarLoading.BarType.RichTradeTick or BarLoading.BarType.WideRichTradeTick)
            {
                if (!ScanTrailingPayload(stream, dataOffset, recordCount, recordSize, out trailingPayloadSize, out failureReason))
                    return false;
            }

            header = new ParsedAmmbHeader(version, recordCount, dataOffset, recordSize, recordType, trailingPayloadSize, timezoneId);
            return true;
        }
        catch (EndOfStreamException)
        {
            failureReason = StringTable.GetCachedString428();
            return false;
        }
        catch (Exception exception)
        {
            // Any other exception, not only IO ones, becomes a parse failure with its message as
            // the reason.
            failureReason = exception.Message;
            return false;
        }
    }

    private static int GetRecordSize(BarLoading.BarType recordType, ushort metadataSize)
    {
        // Unknown record type bytes map to 0, which ReadHeader reports as an unsupported type.
        return recordType switch
        {
            BarLoading.BarType.Trade => 28,
            BarLoading.BarType.Quote => 48,
            BarLoading.BarType.TradeTick => 20,
            BarLoading.BarType.QuoteTick => 28,
            BarLoading.BarType.TradeBarWithCount => 40,
            BarLoading.BarType.RichTradeTick or BarLoading.BarType.WideRichTradeTick => metadataSize == 112 ? 112 : 0,
            BarLoading.BarType.TradeBarWide => 48,
            BarLoading.BarType.WideTradeTick => 32,
            BarLoading.BarType.WideQuoteTick => 40,
            BarLoading.BarType.TradeBarWithExactMetadata => 72,
            _ => 0,
        };
    }

    private static bool ScanTrailingPayload(
        Stream stream,
        long dataOffset,
        uint recordCount,
        int recordSize,
        out long trailingPayloadSize,
        out string? failureReason)
    {
        trailingPayloadSize = 0L;
        failureReason = null;
        if (recordCount == 0)
            return true;

        // Records are read in blocks of 4096; for 112-byte records that is 458,752 bytes per
        // block. Rent can return a larger array, so only the first batch × recordSize bytes are
        // used.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(4096 * recordSize);
        try
        {
            stream.Position = dataOffset;
            for (long first = 0L; first < recordCount; first += 4096L)
            {
                // The last block is smaller, for example 10,000 records gives batches of 4096,
                // 4096 and 1808.
                int batch = (int)Math.Min(4096L, recordCount - first);
                stream.ReadExactly(buffer.AsSpan(0, batch * recordSize));
                for (int index = 0; index < batch; index++)
                {
                    long recordIndex = first + index;
                    var (payloadOffset, payloadLength) = ReadTrailerInfo(buffer.AsSpan(index * recordSize, recordSize));
                    // Offset -1 with length 0 marks a record with no payload; it is skipped
                    // without moving the running total.
                    if (payloadOffset == -1L && payloadLength == 0)
                        continue;

                    if (payloadOffset < 0L || payloadLength <= 0)
                    {
                        failureReason =
                            $"{StringTable.GetCachedString429()}{recordIndex}{StringTable.GetCachedString430()}" +
                            $"{StringTable.GetCachedString431()}{payloadOffset}{StringTable.GetCachedString432()}{payloadLength}.";
                        return false;
                    }

                    // Payloads must be packed in record order: each offset must equal the sum of
                    // the earlier lengths. For example, lengths 10 and 5 need offsets 0 and 10,
                    // giving a total of 15.
                    if (payloadOffset != trailingPayloadSize)
                    {
                        failureReason =
                            $"{StringTable.GetCachedString429()}{recordIndex}{StringTable.GetCachedString433()}{payloadOffset}" +
                            $"{StringTable.GetCachedString434()}{StringTable.GetCachedString435()}{trailingPayloadSize}.";
                        return false;
                    }

                    trailingPayloadSize = checked(trailingPayloadSize + payloadLength);
                }
            }
        }
        catch (OverflowException)
        {
            // checked addition keeps an enormous chain of lengths from wrapping the total.
            failureReason = StringTable.GetCachedString436();
            return false;
        }
        finally
        {
            // The rented buffer is returned on every exit, including the early false returns.
            ArrayPool<byte>.Shared.Return(buffer);
        }

        return true;
    }

    /// <summary>
    /// Geometry taken from the header: DataOffset is 32 plus the timezone length, and
    /// TrailingPayloadSize is the sum of payload lengths past the record section, or 0 for non-rich
    /// types.
    /// </summary>
    private readonly record struct ParsedAmmbHeader(
        ushort Version,
        uint RecordCount,
        int DataOffset,
        int RecordSize,
        BarLoading.BarType RecordType,
        long TrailingPayloadSize,
        string TimezoneId);

    /// <summary>
    /// Reads the trailing-payload offset and length stored in one rich tick record.
    /// </summary>
    internal static (long PayloadOffset, int PayloadLength) ReadTrailerInfo(ReadOnlySpan<byte> block)
    {
        // The payload offset sits at bytes 92–99 and the length at bytes 100–103 of a rich record,
        // both little-endian; the block must be at least 104 bytes.
        long payloadOffset = BinaryPrimitives.ReadInt64LittleEndian(block[92..]);
        int payloadLength = BinaryPrimitives.ReadInt32LittleEndian(block[100..]);
        return (payloadOffset, payloadLength);
    }
}
