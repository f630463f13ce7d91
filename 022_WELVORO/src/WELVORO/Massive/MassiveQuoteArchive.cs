using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

/// <summary>
/// UTC-day Massive quote archive producer.
/// </summary>
public static partial class MassiveQuoteArchive
{
    public const string FullStorageSchema = "full-provider-fields-v1";
    public const string CoreStorageSchema = "execution-core-v1";
    public const string CoreEligibilityPolicy = "massive-strict-quote-v1";
    public const string StrictEligibilityPolicyV1 = "massive-strict-quote-v1";
    public const string StrictEligibilityPolicyV2 = "massive-strict-quote-v2";

    private static readonly string[] OmittedSourceFieldNames = ["bid_exchange", "ask_exchange", "indicators", "tape", "trf_timestamp", "sequence_number", "trf_id"];
    internal const int MaxArchiveBytes = 32 * 1024 * 1024;

    private static readonly string[] ArchiveBlockNames;
    internal const string SipBlockSchema = "sip-original-ns-daily-blocks-v1";
    internal const int MaxTicksPerBlock = 50_000;
    private const int FormatSeed = 1364020545;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    internal const string RestQuotePathPrefix = "rest-quotes-desc-symbol/";

    internal static ArchiveManifest CreateDescriptor(string symbol, DateTime dayUtc, MassiveQuoteStorageMode storageMode)
    {
        if (!Enum.IsDefined(storageMode)) throw new ArgumentException("Unsupported Massive quote storage mode.", nameof(storageMode));
        // ExecutionCore descriptors get version 2, the core schema, a policy and their own copy of
        // the omitted field names. Other modes get version 1, the full schema, no policy and an
        // empty list.
        return new ArchiveManifest { Symbol = symbol, StartUtc = dayUtc, EndUtc = dayUtc.AddDays(1), Version = storageMode == MassiveQuoteStorageMode.ExecutionCore ? 2 : 1, StorageSchema = storageMode == MassiveQuoteStorageMode.ExecutionCore ? CoreStorageSchema : FullStorageSchema, EligibilityPolicy = storageMode == MassiveQuoteStorageMode.ExecutionCore ? CoreEligibilityPolicy : null, OmittedSourceFields = storageMode == MassiveQuoteStorageMode.ExecutionCore ? OmittedSourceFieldNames.ToArray() : [] };
    }

    /// <summary>
    /// Version and schema must both match.
    /// </summary>
    internal static bool IsExecutionCoreDescriptor(ArchiveManifest descriptor) => descriptor.Version == 2 && descriptor.StorageSchema == CoreStorageSchema;

    /// <summary>
    /// Accepts only 47 characters: a 32-digit hex GUID with no dashes, a '-', six decimal digits,
    /// and a trailing '0'. Characters 39 to 45 are not checked.
    /// </summary>
    internal static bool IsArchiveFileName(string hash) => hash.Length == 47 && Guid.TryParseExact(hash[..32], "N", out _) && hash[32] == '-' && hash[^1] == '0' && hash.AsSpan(33, 6).IndexOfAnyExceptInRange('0', '9') < 0;

    /// <summary>
    /// Prices are compared by decimal bits, so 1.5 and 1.50 count as different ticks, unlike
    /// decimal ==.
    /// </summary>
    internal static bool AreTicksEqual(MassiveQuoteTick first, MassiveQuoteTick second) => first.Ticker == second.Ticker && first.TimestampUtc == second.TimestampUtc && first.AskSize == second.AskSize && first.BidSize == second.BidSize && first.SipTimestampNanoseconds == second.SipTimestampNanoseconds && decimal.GetBits(first.AskPrice).AsSpan().SequenceEqual(decimal.GetBits(second.AskPrice)) && decimal.GetBits(first.BidPrice).AsSpan().SequenceEqual(decimal.GetBits(second.BidPrice)) && AreIndexListsEqual(first.Conditions, second.Conditions) && AreIndexListsEqual(first.Indicators, second.Indicators) && GetQuoteIssue(first) == GetQuoteIssue(second);

    private static UInt128 GreatestCommonDivisor(UInt128 first, UInt128 second)
    {
        while (second != 0)
        {
            (first, second) = (second, first % second);
        }

        return first;
    }

    private static void WriteIntList(BinaryWriter writer, IReadOnlyList<Int128> values)
    {
        // Starting at 0 works because gcd(0, x) = x. For example, values 100 and 250 give divisor
        // 50, stored as 2 and 5.
        var divisor = (UInt128)0;
        foreach (var value in values)
        {
            if (value < 0) throw new InvalidDataException(Resources.Messages.gx());
            divisor = GreatestCommonDivisor(divisor, (UInt128)value);
        }

        // An empty or all-zero list leaves a GCD of 0. Writing 1 instead keeps the reader's
        // positive-scale check passing.
        if (divisor == 0) divisor = 1;
        WriteVarUInt128(writer, divisor);
        // An empty list counts as constant and is stored as a single 0.
        var constant = values.Count == 0 || values.All(value => value == values[0]);
        writer.Write(constant);
        if (constant)
        {
            WriteVarUInt128(writer, values.Count == 0 ? 0 : (UInt128)values[0] / divisor);
            return;
        }

        var previous = (Int128)0;
        foreach (var value in values)
        {
            // This division is exact because the divisor is the GCD of all values.
            var scaled = value / checked((Int128)divisor);
            var delta = checked(scaled - previous);
            // Zigzag maps signed deltas to unsigned: 0→0, -1→1, 1→2, -2→3.
            WriteVarUInt128(writer, (UInt128)(delta << 1 ^ delta >> 127));
            previous = scaled;
        }
    }

    private static Int128[] ReadScaledDeltas(BinaryReader reader, int count)
    {
        var scale = checked((Int128)ReadVarUInt128(reader));
        if (scale <= 0) throw new InvalidDataException("Column scale must be positive.");
        var constant = reader.ReadBoolean();
        var values = new Int128[count];
        if (constant)
        {
            Array.Fill(values, checked((Int128)ReadVarUInt128(reader) * scale));
            return values;
        }

        var current = (Int128)0;
        for (var index = 0; index < count; index++)
        {
            var raw = ReadVarUInt128(reader);
            // Reverses the writer's zigzag mapping.
            var delta = (Int128)(raw >> 1) ^ -((Int128)raw & 1);
            current = checked(current + delta);
            // Negative values are rejected here, matching the writer's refusal of negative inputs.
            if (current < 0) throw new InvalidDataException(Resources.Messages.gy());
            values[index] = checked(current * scale);
        }
        return values;
    }

    private static UInt128 PowerOfTen(int exponent)
    {
        var result = (UInt128)1;
        for (var i = 0; i < exponent; i++) result = checked(result * 10);
        return result;
    }

    /// <summary>
    /// Writes the rescale flag, the decimals byte, mantissas, then flags. ReadDecimals reads them
    /// in this same order.
    /// </summary>
    private static void WriteTickColumns(BinaryWriter writer, IReadOnlyList<MassiveQuoteTick> ticks, bool useBid)
    {
        var decimals = ticks.Count == 0 ? (byte)0 : ticks.Max(tick => SplitDecimalBits(useBid ? tick.BidPrice : tick.AskPrice).Item2);
        var mantissas = new Int128[ticks.Count];
        var flags = new Int128[ticks.Count];
        var rescale = ticks.All(tick =>
        {
            var (mantissa, scale) = SplitDecimalBits(useBid ? tick.BidPrice : tick.AskPrice);
            // Rescaling happens only if every mantissa still fits in Int128 after raising it to
            // the shared scale. Otherwise the raw mantissas are stored.
            return mantissa <= (UInt128)Int128.MaxValue / PowerOfTen(decimals - scale);
        });
        writer.Write(rescale);
        writer.Write(decimals);
        for (var i = 0; i < ticks.Count; i++)
        {
            var price = useBid ? ticks[i].BidPrice : ticks[i].AskPrice;
            var (mantissa, scale) = SplitDecimalBits(price);
            // For example, with decimals 3, the price 1.5 (mantissa 15, scale 1) becomes 1500.
            mantissas[i] = checked((Int128)(mantissa * (rescale ? PowerOfTen(decimals - scale) : 1)));
            var negative = (decimal.GetBits(price)[3] & int.MinValue) != 0;
            // Stores scale*2 plus a sign bit. Scale 2 negative gives 5, and the largest value,
            // scale 28 negative, gives 57.
            flags[i] = scale * 2 + (negative ? 1 : 0);
        }
        WriteIntList(writer, mantissas);
        WriteIntList(writer, flags);
    }

    private static decimal[] ReadDecimals(BinaryReader reader, int count)
    {
        var rescaled = reader.ReadBoolean();
        var decimals = reader.ReadByte();
        if (decimals > 28) throw new InvalidDataException(Resources.Messages.gZ());
        var mantissas = ReadScaledDeltas(reader, count);
        var flags = ReadScaledDeltas(reader, count);
        var values = new decimal[count];
        for (var i = 0; i < count; i++)
        {
            if (flags[i] > 57) throw new InvalidDataException("Optional decimal column contains an invalid value.");
            var scale = (byte)(flags[i] / 2);
            var negative = (flags[i] & 1) != 0;
            if (scale > decimals) throw new InvalidDataException("Decimal column stores an invalid negative scale.");
            var divisor = rescaled ? PowerOfTen(decimals - scale) : 1;
            var mantissa = (UInt128)mantissas[i];
            // Undoing the rescale must divide exactly.
            if (mantissa % divisor != 0) throw new InvalidDataException("Strict decimal scale conflicts with stored metadata.");
            // A decimal holds only a 96-bit mantissa.
            if ((mantissa /= divisor) >> 96 != 0) throw new InvalidDataException("Decimal column value exceeds the 96-bit mantissa.");
            // A negative zero cannot come from the writer, so it is rejected.
            if (negative && mantissa == 0) throw new InvalidDataException(Resources.Messages.HA());
            values[i] = new decimal((int)(uint)mantissa, (int)(uint)(mantissa >> 32), (int)(uint)(mantissa >> 64), negative, scale);
        }
        return values;
    }
}
