/*
 * Reads and writes the compact binary fields of the quote archive through BinaryReader and
 * BinaryWriter. The formats are 7-bit varints up to 128 bits, zigzag signed integers, capped
 * integer lists, length-prefixed UTF-8 strings, and non-negative decimals. Each decimal is stored
 * as a scale byte plus either its full magnitude or a delta from the previous decimal. The decimal
 * pair shares a caller-held previous value passed by ref, so a reader must start from the writer's
 * starting value and visit decimals in the same order. The readers check lengths and ranges and
 * throw instead of returning partial values.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace WELVORO.Massive
{
    public static partial class MassiveQuoteArchive
    {
        /// <summary>
        /// Fills the six omitted field names, the seven archive block names and the JSON options
        /// once, before any member of the class is first used.
        /// </summary>
        static MassiveQuoteArchive()
        {
            OmittedSourceFieldNames =
            [
                Resources.Messages.bY(), Resources.Messages.CE(), Resources.Messages.dr(),
                Resources.Messages.dS(), Resources.Messages.ds(), Resources.Messages.Hq()
            ];
            ArchiveBlockNames =
            [
                Resources.Messages.GN(), Resources.Messages.Gn(), Resources.Messages.GO(),
                Resources.Messages.Go(), Resources.Messages.GP(), Resources.Messages.Gp(),
                Resources.Messages.GQ()
            ];
            // With the camelCase policy, a property such as QuoteId is written and read as
            // quoteId.
            JsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
        }

        /// <summary>
        /// Layout is a one-byte presence flag followed by an eight-byte value only when the flag is
        /// true.
        /// </summary>
        private static long? ReadNullableInt64(BinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadInt64() : null;
        }

        /// <summary>
        /// Reuses the 64-bit layout; the checked narrowing throws OverflowException for stored
        /// values outside the int range.
        /// </summary>
        private static int? ReadNullableInt32(BinaryReader reader)
        {
            long? value = ReadNullableInt64(reader);
            return value.HasValue ? checked((int)value.Value) : null;
        }


        /// <summary>
        /// Emits seven bits per byte, lowest group first, with 0x80 marking that more bytes follow;
        /// for example, 300 becomes 0xAC then 0x02.
        /// </summary>
        private static void WriteVarUInt128(BinaryWriter writer, UInt128 value)
        {
            while (value >= 128)
            {
                writer.Write((byte)((byte)(value & 0x7F) | 0x80));
                value >>= 7;
            }

            writer.Write((byte)value);
        }

        private static UInt128 ReadVarUInt128(BinaryReader reader)
        {
            UInt128 result = 0;
            // Accepts at most nineteen bytes, at shifts 0, 7 and so on up to 126.
            for (int shift = 0; shift < 128; shift += 7)
            {
                byte value = reader.ReadByte();
                // At shift 126 only two bits of the 128 remain, so any higher bit, including the
                // continuation bit, is rejected.
                if (shift == 126 && (value & 0xFC) != 0)
                {
                    throw new InvalidDataException(Resources.Messages.Hk());
                }

                result |= (UInt128)(value & 0x7F) << shift;
                if ((value & 0x80) == 0)
                {
                    return result;
                }
            }

            throw new InvalidDataException(Resources.Messages.HL());
        }


        private static void WriteZigZagInt64(BinaryWriter writer, long value)
        {
            // Zigzag maps 0, -1, 1 and -2 to 0, 1, 2 and 3, so small values of either sign stay
            // short as varints.
            WriteVarUInt128(writer, unchecked((ulong)((value << 1) ^ (value >> 63))));
        }

        private static long ReadZigZagInt64(BinaryReader reader)
        {
            // The checked cast throws OverflowException when the varint holds more than 64 bits.
            ulong value = checked((ulong)ReadVarUInt128(reader));
            // Undoes the zigzag; for example, 3 gives 1 ^ -1, which is -2.
            return (long)(value >>> 1) ^ -(long)(value & 1);
        }


        /// <summary>
        /// decimal.GetBits yields three 32-bit magnitude words and a flags word whose bits 16 to 23
        /// hold the scale; the sign bit is ignored here.
        /// </summary>
        private static (UInt128 unscaled, byte scale) SplitDecimalBits(decimal value)
        {
            Span<int> bits = stackalloc int[4];
            decimal.GetBits(value, bits);
            UInt128 magnitude = (uint)bits[0] | ((UInt128)(uint)bits[1] << 32) |
                                ((UInt128)(uint)bits[2] << 64);
            var scale = (byte)((bits[3] >> 16) & 0xFF);
            return (magnitude, scale);
        }

        private static void WriteDecimal(BinaryWriter writer, decimal value, ref decimal previous)
        {
            // Only non-negative values are accepted, since the encoding carries no sign.
            if (value < decimal.Zero)
            {
                throw new InvalidDataException(Resources.Messages.Hl());
            }

            (UInt128 currentMagnitude, byte currentScale) = SplitDecimalBits(value);
            (UInt128 previousMagnitude, byte previousScale) = SplitDecimalBits(previous);
            // Scale sits in the low seven bits, and 0x80 flags that a delta follows. With previous
            // 1.25 (125, scale 2) and value 1.30 (130, scale 2), the header is 0x82 and the zigzag
            // delta 5 is written as 10. The value 1.3 has scale 1, so it writes header 0x01 and
            // magnitude 13.
            writer.Write((byte)(currentScale | (currentScale == previousScale ? 0x80 : 0)));
            if (currentScale != previousScale)
            {
                WriteVarUInt128(writer, currentMagnitude);
            }
            else
            {
                Int128 delta = (Int128)currentMagnitude - (Int128)previousMagnitude;
                // Magnitudes fit in 96 bits, so the signed difference and its zigzag shift cannot
                // overflow Int128.
                WriteVarUInt128(writer, unchecked((UInt128)((delta << 1) ^ (delta >> 127))));
            }

            // Updating previous keeps the writer in step with ReadDecimal, which updates its own
            // copy the same way.
            previous = value;
        }

        private static decimal ReadDecimal(BinaryReader reader, ref decimal previous)
        {
            byte header = reader.ReadByte();
            var scale = (byte)(header & 0x7F);
            // A decimal scale cannot exceed 28.
            if (scale > 28)
            {
                throw new InvalidDataException(Resources.Messages.HM());
            }

            UInt128 raw = ReadVarUInt128(reader);
            UInt128 magnitude;
            if ((header & 0x80) == 0)
            {
                magnitude = raw;
            }
            else
            {
                (UInt128 previousMagnitude, byte previousScale) = SplitDecimalBits(previous);
                // A delta is only meaningful against a previous value with the same scale,
                // matching the writer's rule.
                if (previousScale != scale)
                {
                    throw new InvalidDataException(Resources.Messages.Hm());
                }

                // Reverses the 128-bit zigzag used by WriteDecimal.
                Int128 delta = (Int128)(raw >> 1) ^ -((Int128)raw & 1);
                Int128 sum = checked((Int128)previousMagnitude + delta);
                if (sum < 0)
                {
                    throw new InvalidDataException(Resources.Messages.HN());
                }

                magnitude = (UInt128)sum;
            }

            // A decimal magnitude has 96 bits, so any higher bit means the stream is malformed.
            if (magnitude >> 96 != 0)
            {
                throw new InvalidDataException(Resources.Messages.Hn());
            }

            // Rebuilds a positive decimal from the three 32-bit words and the scale, and stores it
            // as the base for the next delta.
            previous = new decimal(unchecked((int)(uint)magnitude), unchecked((int)(uint)(magnitude >> 32)),
                unchecked((int)(uint)(magnitude >> 64)), false, scale);
            return previous;
        }

        private static void WriteIntList(BinaryWriter writer, IReadOnlyList<int> values)
        {
            // The 4096 cap is the same limit ReadIntArrayWithLength enforces.
            if (values.Count > 4096)
            {
                throw new InvalidDataException(Resources.Messages.HO());
            }

            WriteVarUInt128(writer, (UInt128)(uint)values.Count);
            foreach (int value in values)
            {
                WriteZigZagInt64(writer, value);
            }
        }

        private static int[] ReadIntArrayWithLength(BinaryReader reader)
        {
            // The checked cast throws OverflowException for counts beyond int before the 4096
            // check is reached.
            int count = checked((int)ReadVarUInt128(reader));
            if (count > 4096)
            {
                throw new InvalidDataException(Resources.Messages.HO());
            }

            var values = new int[count];
            for (int index = 0; index < count; index++)
            {
                values[index] = checked((int)ReadZigZagInt64(reader));
            }

            return values;
        }

        private static string ReadUtf8String(BinaryReader reader)
        {
            // Byte length prefix, as BinaryWriter writes before a string; at most 262144 bytes are
            // accepted.
            int length = reader.Read7BitEncodedInt();
            if (length < 0 || length > 262144)
            {
                throw new InvalidDataException(Resources.Messages.Ho());
            }

            byte[] payload = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at end of stream rather than throwing, hence the
            // length check.
            if (payload.Length != length)
            {
                throw new EndOfStreamException(Resources.Messages.HP());
            }

            // The second argument makes decoding throw on invalid UTF-8 instead of substituting
            // replacement characters.
            string value = new UTF8Encoding(false, true).GetString(payload);
            if (value.Length > 65536)
            {
                throw new InvalidDataException(Resources.Messages.Ho());
            }

            return value;
        }

        /// <summary>
        /// A separate fixed-width format: a four-byte count, where -1 means null, then four-byte
        /// elements, with counts from 0 to 4096.
        /// </summary>
        private static int[]? ReadNullableIntArray(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count == -1)
            {
                return null;
            }

            if (count >= 0 && count <= 4096)
            {
                var values = new int[count];
                for (int index = 0; index < count; index++)
                {
                    values[index] = reader.ReadInt32();
                }

                return values;
            }

            throw new InvalidDataException(Resources.Messages.Hp());
        }

        private static bool IsHex64(string value)
        {
            // Requires exactly 64 characters, each a hex digit in either case.
            return value.Length == 64 && value.All(Uri.IsHexDigit);
        }

        private static bool IsMatchingPath(string path, string fileName)
        {
            // Backslashes are turned into forward slashes so both separator styles compare alike;
            // the comparisons are ordinal.
            string normalized = path.Replace('\\', '/');
            if (normalized == Resources.Messages.HQ() + fileName)
            {
                return true;
            }

            return normalized.EndsWith(Resources.Messages.Do() + fileName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text through ComputeSha256Hex.
        /// </summary>
        internal static string ComputeHashHex(string text)
        {
            return ComputeSha256Hex(Encoding.UTF8.GetBytes(text));
        }


        /// <summary>
        /// Wraps an int list; its own equality compares the list with the default comparer, while
        /// QuoteGroupComparer compares the contents through AreIndexListsEqual.
        /// </summary>
        private readonly struct QuoteGroup : IEquatable<MassiveQuoteArchive.QuoteGroup>
        {
            private readonly IReadOnlyList<int> values;

            public QuoteGroup(IReadOnlyList<int> Values)
            {
                this.values = Values;
            }


            public IReadOnlyList<int> Values
            {
                get => values;
                init => values = value;
            }

            public override string ToString()
            {
                var builder = new StringBuilder();
                builder.Append(Resources.Messages.Qk());
                builder.Append(Resources.Messages.av());
                // AppendValues always returns true, so a space always precedes the closing brace.
                if (AppendValues(builder))
                {
                    builder.Append(' ');
                }

                builder.Append('}');
                return builder.ToString();
            }

            private bool AppendValues(StringBuilder builder)
            {
                builder.Append(Resources.Messages.QL());
                builder.Append(Values);
                return true;
            }

            public static bool operator !=(MassiveQuoteArchive.QuoteGroup left,
                MassiveQuoteArchive.QuoteGroup right)
            {
                return !(left == right);
            }

            public static bool operator ==(MassiveQuoteArchive.QuoteGroup left,
                MassiveQuoteArchive.QuoteGroup right)
            {
                return left.Equals(right);
            }

            public override int GetHashCode()
            {
                return EqualityComparer<IReadOnlyList<int>>.Default.GetHashCode(values);
            }

            public override bool Equals(object? obj)
            {
                return obj is MassiveQuoteArchive.QuoteGroup && Equals((MassiveQuoteArchive.QuoteGroup)obj);
            }

            public bool Equals(MassiveQuoteArchive.QuoteGroup other)
            {
                return EqualityComparer<IReadOnlyList<int>>.Default.Equals(values,
                    other.values);
            }

            public void CopyValues(out IReadOnlyList<int> result)
            {
                result = Values;
            }
        }

        private sealed partial class QuoteGroupComparer : IEqualityComparer<MassiveQuoteArchive.QuoteGroup>
        {
            /// <summary>
            /// Delegates to AreIndexListsEqual over the two Values lists.
            /// </summary>
            public bool Equals(MassiveQuoteArchive.QuoteGroup x, MassiveQuoteArchive.QuoteGroup y)
            {
                return AreIndexListsEqual(x.Values, y.Values);
            }
        }
    }
}
