/*
 * Converts between typed values and zero-terminated UTF-8 text fields. MessageReader pulls
 * successive fields through ReadNext and parses them with the invariant culture, turning empty,
 * null-token or unparsable fields into a fixed default (0, int.MaxValue, double.MaxValue,
 * decimal.MaxValue or false). MessageWriter appends each value to one in-memory buffer as text
 * followed by a zero byte, writing the unset token for absent values, and ToBytes returns what has
 * been written so far. ConnectionAttempt bundles a transport, stream, connection id and protocol
 * version so that Run can hand them to the transport's ReadMessages.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsSocketTransport : IInteractiveBrokersTwsTransport
{
    private ref partial struct MessageReader
    {
        /// <summary>
        /// Takes the next field and parses it as an invariant-culture integer; empty text, the null
        /// token or unparsable text yields 0, so "-7" gives -7 while "4.5" fails the integer style
        /// and gives 0.
        /// </summary>
        public int ReadInt()
        {
            int num = 0;
            var text = ReadNext();
            if (text.Length == 0)
                return 0;
            if (text.Equals(Resources.Messages.NullToken(), StringComparison.Ordinal))
                return 0;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out num))
                return 0;
            return num;
        }

        /// <summary>
        /// Same parsing as ReadInt, but every absent or unparsable field becomes int.MaxValue, so a
        /// caller can tell a missing value from a real 0; WriteNullableInt writes the unset token
        /// for that same int.MaxValue.
        /// </summary>
        public int ReadIntOrMax()
        {
            int num = 0;
            var text = ReadNext();
            if (text.Length == 0)
                return int.MaxValue;
            if (text.Equals(Resources.Messages.NullToken(), StringComparison.Ordinal))
                return int.MaxValue;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out num))
                return int.MaxValue;
            return num;
        }

        /// <summary>
        /// Long counterpart of ReadInt, so a field such as "3000000000" that overflows int still
        /// parses; absent or bad text gives 0.
        /// </summary>
        public long ReadLong()
        {
            long num = 0;
            var text = ReadNext();
            if (text.Length == 0)
                return 0;
            if (text.Equals(Resources.Messages.NullToken(), StringComparison.Ordinal))
                return 0;
            if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out num))
                return 0;
            return num;
        }

        /// <summary>
        /// Everything except an empty field, the exact false token or the false literal in any
        /// letter case counts as true, including text that is not a recognised boolean at all.
        /// </summary>
        public bool ReadBool()
        {
            var text = ReadNext();
            return text.Length != 0
                && text != Resources.Messages.FalseToken()
                && !text.Equals(Resources.Messages.FalseLiteral(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both infinity spellings are matched case-insensitively before parsing and map to
        /// positive infinity; NumberStyles.Float accepts sign, decimal point and exponent, so
        /// "1.5e3" gives 1500, while "1,5" is rejected under the invariant culture and gives 0.
        /// </summary>
        public double ReadDouble()
        {
            double num = 0;
            var text = ReadNext();
            if (text.Length == 0)
                return 0;
            if (text.Equals(Resources.Messages.NullToken(), StringComparison.Ordinal))
                return 0;
            if (text.Equals(Resources.Messages.InfinityAlias(), StringComparison.OrdinalIgnoreCase))
                return double.PositiveInfinity;
            if (text.Equals(Resources.Messages.InfinityToken(), StringComparison.OrdinalIgnoreCase))
                return double.PositiveInfinity;

            if (double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out num))
                return num;

            return 0;
        }

        /// <summary>
        /// Absent or unparsable fields become double.MaxValue rather than 0, and parsed results at
        /// or above double.MaxValue are clamped to it, so only the infinity tokens produce positive
        /// infinity.
        /// </summary>
        public double ReadDoubleOrMax()
        {
            double num = 0;
            var text = ReadNext();
            if (text.Length == 0)
                return double.MaxValue;
            if (text.Equals(Resources.Messages.NullToken(), StringComparison.Ordinal))
                return double.MaxValue;
            if (text.Equals(Resources.Messages.InfinityAlias(), StringComparison.OrdinalIgnoreCase))
                return double.PositiveInfinity;
            if (text.Equals(Resources.Messages.InfinityToken(), StringComparison.OrdinalIgnoreCase))
                return double.PositiveInfinity;

            if (double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out num))
            {
                if (num >= double.MaxValue)
                    return double.MaxValue;
                return num;
            }

            return double.MaxValue;
        }

        /// <summary>
        /// Uses the broader IsSentinel check and returns decimal.MaxValue for any sentinel or
        /// unparsable field, the same value WriteDecimal writes as the unset token.
        /// </summary>
        public decimal ReadDecimal()
        {
            decimal num = 0;
            var text = ReadNext();
            if (IsSentinel(text))
                return decimal.MaxValue;
            if (!decimal.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out num))
                return decimal.MaxValue;

            return num;
        }

        /// <summary>
        /// Same sentinel check as ReadDecimal, but absent or unparsable fields give 0 instead of
        /// decimal.MaxValue.
        /// </summary>
        public decimal ReadDecimalOrZero()
        {
            decimal num = 0;
            var text = ReadNext();
            if (IsSentinel(text))
                return 0;
            return decimal.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out num)
                ? num
                : 0;
        }

        /// <summary>
        /// An empty field, any of the listed tokens compared ordinally, or any text starting with
        /// the sentinel prefix counts as no value.
        /// </summary>
        private static bool IsSentinel(string text)
        {
            if (text.Length == 0)
                return true;

            return text.Equals(Resources.Messages.SentinelTokenA(), StringComparison.Ordinal)
                || text.Equals(Resources.Messages.SentinelTokenB(), StringComparison.Ordinal)
                || text.Equals(Resources.Messages.NullToken(), StringComparison.Ordinal)
                || text.Equals(Resources.Messages.SentinelTokenC(), StringComparison.Ordinal)
                || text.Equals(Resources.Messages.SentinelTokenD(), StringComparison.Ordinal)
                || text.StartsWith(Resources.Messages.SentinelPrefix(), StringComparison.Ordinal);
        }
    }

    private sealed class MessageWriter
    {
        /// <summary>
        /// Every field ends with a single zero byte; null and empty strings write only that
        /// terminator, so "AB" becomes the bytes 0x41 0x42 0x00.
        /// </summary>
        public void WriteString(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                var bytes = Encoding.UTF8.GetBytes(value);
                buffer.Write(bytes, 0, bytes.Length);
            }

            buffer.WriteByte(0);
        }

        public void WriteInt(int value)
        {
            // Invariant formatting keeps digits and the minus sign independent of the machine
            // culture, matching the invariant parsing in MessageReader.
            WriteString(value.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteBool(bool value)
        {
            WriteString(value ? Resources.Messages.TrueToken() : Resources.Messages.FalseToken());
        }

        public void WriteDouble(double value)
        {
            // Positive infinity is written as the infinity token, which ReadDouble maps back to
            // positive infinity.
            if (double.IsPositiveInfinity(value))
            {
                WriteString(Resources.Messages.InfinityToken());
                return;
            }

            WriteString(value.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteDecimal(decimal value)
        {
            if (value == decimal.MaxValue)
            {
                WriteString(Resources.Messages.UnsetToken());
                return;
            }

            WriteString(value.ToString(Resources.Messages.DecimalFormat(), CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Both null and int.MaxValue are written as unset, mirroring how ReadIntOrMax returns
        /// int.MaxValue for an absent field.
        /// </summary>
        public void WriteNullableInt(int? value)
        {
            if (!value.HasValue)
            {
                WriteString(Resources.Messages.UnsetToken());
                return;
            }

            if (value.Value == int.MaxValue)
            {
                WriteString(Resources.Messages.UnsetToken());
                return;
            }

            WriteInt(value.Value);
        }

        /// <summary>
        /// Null, NaN and double.MaxValue are all written as unset; every other value, including
        /// infinity, goes through WriteDouble.
        /// </summary>
        public void WriteNullableDouble(double? value)
        {
            if (!value.HasValue)
            {
                WriteString(Resources.Messages.UnsetToken());
                return;
            }

            if (double.IsNaN(value.Value))
            {
                WriteString(Resources.Messages.UnsetToken());
                return;
            }

            if (value.Value == double.MaxValue)
            {
                WriteString(Resources.Messages.UnsetToken());
                return;
            }

            WriteDouble(value.Value);
        }

        public void WriteNullableBool(bool? value)
        {
            if (!value.HasValue)
            {
                WriteString(Resources.Messages.UnsetToken());
                return;
            }

            WriteBool(value.Value);
        }

        /// <summary>
        /// The order of checks matters: strings and dictionaries also implement IEnumerable, so
        /// they must be caught before the general enumerable loop.
        /// </summary>
        public void WriteValue(object? value)
        {
            if (value is null)
            {
                WriteString(Resources.Messages.UnsetToken());
                return;
            }

            if (value is string text)
            {
                WriteString(text);
                return;
            }

            var sb = new StringBuilder();

            // Each pair is appended as the key, '=', the value's invariant text and ';', and the
            // whole dictionary becomes one field.
            var dictionary = value as IReadOnlyDictionary<string, object>;
            if (dictionary is not null)
            {
                foreach (var pair in dictionary)
                    sb.Append(pair.Key).Append('=').Append(ToInvariantString(pair.Value)).Append(';');

                WriteString(sb.ToString());
                return;
            }

            var twsObject = value as TwsObject;
            if (twsObject is not null)
            {
                foreach (var pair in twsObject.Values)
                    sb.Append(pair.Key).Append('=').Append(ToInvariantString(pair.Value)).Append(';');

                WriteString(sb.ToString());
                return;
            }

            // A Dictionary<string,string> is not an IReadOnlyDictionary<string,object>, so it
            // reaches this loop, where its entries match the KeyValuePair<string,string> case.
            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable is not null)
            {
                foreach (var entry in enumerable)
                {
                    if (entry is KeyValuePair<string, string> nv)
                    {
                        sb.Append(nv.Key).Append('=').Append(nv.Value).Append(';');
                        continue;
                    }

                    // Other entries have their key and value read by field name; entries whose key
                    // comes back empty are skipped.
                    var key = GetString(entry, Resources.Messages.KeyFieldName());
                    var nvVal = GetString(entry, Resources.Messages.ValueFieldName());
                    if (key.Length > 0)
                        sb.Append(key).Append('=').Append(nvVal).Append(';');
                }
            }

            WriteString(sb.ToString());
        }

        public byte[] ToBytes()
        {
            // MemoryStream.ToArray copies the written bytes, so the writer can keep appending
            // after this call.
            return buffer.ToArray();
        }

        /// <summary>
        /// Starts with 256 bytes of capacity and grows as fields are appended.
        /// </summary>
        private readonly MemoryStream buffer = new MemoryStream(256);
    }

    /// <summary>
    /// Holds the arguments for ReadMessages as fields so that Run takes no parameters; every field
    /// must be set before Run is called.
    /// </summary>
    private sealed class ConnectionAttempt
    {
        public InteractiveBrokersTwsSocketTransport Transport = null!;
        public long ConnectionId;
        public NetworkStream Stream = null!;
        public int ProtocolVersion;

        internal void Run()
        {
            Transport.ReadMessages(Stream, ConnectionId, ProtocolVersion);
        }
    }
}
