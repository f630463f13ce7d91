/*
 * Serializes outgoing order-cancel, contract and delta-neutral blocks into a MessageWriter, with
 * the server version deciding which fields are written. Those writers read loosely typed members
 * by name through ValueReader.ReadMember and turn the results into strings, numbers, bools or
 * lists using invariant-culture rules. A static constructor builds the fixed prefix and suffix
 * byte arrays. MessageReader walks an array of received fields by position and checks element
 * counts against the fields that are left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using WELVORO.Core;
using Resources;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsSocketTransport : IInteractiveBrokersTwsTransport, IDisposable
{
    /// <summary>
    /// These are two separate lock objects, so a thread holding one of them does not block a thread
    /// holding the other.
    /// </summary>
    private readonly object sendLock = new();
    private readonly object receiveLock = new();

    /// <summary>
    /// orderCancel is either a string, used directly as the manual cancel time, or an object whose
    /// members are read by name. The fields written after the order id depend on serverVersion. For
    /// example, a version at or above MessageCode187 but below FractionalPositionsVersion adds two
    /// Messages.cl() strings and a null int.
    /// </summary>
    private static void WriteOrderCancel(MessageWriter writer, int orderId, object orderCancel, int serverVersion)
    {
        string manualCancelTime;
        string? cancelText;
        // 4 is the outgoing message code. The version field of 1 that follows it is only written
        // for servers below MessageCode192.
        writer.WriteInt(4);
        if (serverVersion < MessageCode192)
        {
            writer.WriteInt(1);
        }
        writer.WriteInt(orderId);
        cancelText = orderCancel as string;
        manualCancelTime = cancelText == null ? GetString(orderCancel, Messages.Lj()) : cancelText;
        if (serverVersion >= MessageCode169)
        {
            writer.WriteString(manualCancelTime);
        }
        if (serverVersion >= MessageCode187 && serverVersion < FractionalPositionsVersion)
        {
            writer.WriteString(Messages.cl());
            writer.WriteString(Messages.cl());
            writer.WriteNullableInt(default(int?));
        }
        // A plain string carries no further members, so in that case these two fields are written
        // as Messages.cl() and null.
        if (serverVersion >= MessageCode192)
        {
            writer.WriteString(orderCancel is string ? Messages.cl() : GetString(orderCancel, Messages.jm()));
            writer.WriteNullableInt(orderCancel is string ? null : GetNullableInt(orderCancel, Messages.jN()));
        }
    }

    /// <summary>
    /// Writes twelve contract fields in a fixed wire order. A strike that GetNullableDouble reports
    /// as missing, such as NaN or Double.MaxValue, is written as 0.
    /// </summary>
    private static void WriteContract(MessageWriter writer, object contract)
    {
        writer.WriteInt(GetInt(contract, Messages.hq(), 0));
        writer.WriteString(GetString(contract, Messages.Hf()));
        writer.WriteString(GetString(contract, Messages.HF()));
        writer.WriteString(GetString(contract, Messages.Hi()));
        double? strike = GetNullableDouble(contract, Messages.ip());
        writer.WriteDouble(strike.GetValueOrDefault());
        writer.WriteString(GetString(contract, Messages.iQ()));
        writer.WriteString(GetString(contract, Messages.iq()));
        writer.WriteString(GetString(contract, Messages.HH()));
        string venue = GetString(contract, Messages.iR());
        // If the first member gives zero-length text, the venue written comes from the second
        // member name instead.
        if (venue.Length == 0)
        {
            venue = GetString(contract, Messages.LK());
        }
        writer.WriteString(venue);
        writer.WriteString(GetString(contract, Messages.HG()));
        writer.WriteString(GetString(contract, Messages.Hg()));
        writer.WriteString(GetString(contract, Messages.ir()));
    }

    /// <summary>
    /// A leading bool flags whether the block is present. A null argument writes only false, and no
    /// other fields follow it.
    /// </summary>
    private static void WriteOptional(MessageWriter writer, object? deltaNeutral)
    {
        if (deltaNeutral == null)
        {
            writer.WriteBool(false);
            return;
        }

        writer.WriteBool(true);
        writer.WriteInt(GetInt(deltaNeutral, Messages.hq(), 0));
        writer.WriteDouble(GetDouble(deltaNeutral, Messages.Kx(), 0.0));
        writer.WriteDouble(GetDouble(deltaNeutral, Messages.hY(), 0.0));
    }

    /// <summary>
    /// Only a shortfall throws; passing more arguments than minimum is accepted.
    /// </summary>
    private static void ValidateArgumentCount(string operation, object[] args, int minimum)
    {
        if (args.Length >= minimum) return;
        throw new ArgumentException(
            $"{Messages.Lk()}{operation}{Messages.LL()}{minimum}{Messages.Ll()}{args.Length}{Messages.aE()}",
            Messages.LM());
    }

    private static string ToInvariantString(object? value)
    {
        if (value != null)
        {
            string? text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return text == null ? Messages.cl() : text;
        }

        return Messages.cl();
    }

    /// <summary>
    /// Both long and double use checked casts, so values outside the int range throw
    /// OverflowException. A decimal outside that range also throws. Doubles and decimals truncate
    /// toward zero, so 3.9 becomes 3. An empty string gives 0, and text such as "1.5" makes
    /// Int32.Parse throw FormatException.
    /// </summary>
    private static int ConvertToInt(object? value)
    {
        if (value == null)
        {
            return 0;
        }

        if (value is int intValue)
        {
            return intValue;
        }

        if (value is long longValue)
        {
            return checked((int)longValue);
        }

        if (value is decimal decimalValue)
        {
            return (int)decimalValue;
        }

        if (value is double doubleValue)
        {
            return checked((int)doubleValue);
        }

        if (value is bool boolValue)
        {
            return boolValue ? 1 : 0;
        }

        if (value is string text)
        {
            return text.Length == 0 ? 0 : Int32.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A string counts as true unless it is empty, ordinally equal to Messages.fH(), or equal to
    /// Messages.Lm() ignoring case. Types not handled above go through Convert.ToBoolean.
    /// </summary>
    private static bool ConvertToBool(object? value)
    {
        if (value == null)
        {
            return false;
        }

        if (value is bool boolValue)
        {
            return boolValue;
        }

        if (value is int intValue)
        {
            return intValue != 0;
        }

        if (value is long longValue)
        {
            return longValue != 0;
        }

        if (value is string text)
        {
            return text.Length > 0
                && text != Messages.fH()
                && !text.Equals(Messages.Lm(), StringComparison.OrdinalIgnoreCase);
        }

        return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
    }

    private static string GetString(object? container, string name)
    {
        object? value = ValueReader.ReadMember(container, name);
        return value == null ? Messages.cl() : Convert.ToString(value, CultureInfo.InvariantCulture) ?? Messages.cl();
    }

    /// <summary>
    /// The default is used only when the member value is null. An empty string still goes through
    /// ConvertToInt and gives 0, so GetInt(x, name, 5) returns 0 for "" and 5 for null.
    /// </summary>
    private static int GetInt(object? container, string name, int defaultValue = 0)
    {
        object? value = ValueReader.ReadMember(container, name);
        if (value != null) return ConvertToInt(value);
        return defaultValue;
    }

    /// <summary>
    /// Null, blank text and Int32.MaxValue all come back as null, so the maximum value is read as
    /// unset rather than as a number.
    /// </summary>
    private static int? GetNullableInt(object? container, string name)
    {
        object? value = ValueReader.ReadMember(container, name);
        if (value == null)
        {
            return null;
        }

        if (value is string text && String.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        int number = ConvertToInt(value);
        return number == Int32.MaxValue ? null : number;
    }

    /// <summary>
    /// Unlike GetNullableBool, blank text gets no special handling here and is passed straight to
    /// ConvertToBool.
    /// </summary>
    private static bool GetBool(object? container, string name, bool defaultValue = false)
    {
        object? value = ValueReader.ReadMember(container, name);
        return value != null ? ConvertToBool(value) : defaultValue;
    }

    private static bool? GetNullableBool(object? container, string name)
    {
        object? value = ValueReader.ReadMember(container, name);
        if (value == null)
        {
            return null;
        }

        if (value is string text && String.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        return ConvertToBool(value);
    }

    private static double GetDouble(object? container, string name, double defaultValue = 0)
    {
        object? value = ValueReader.ReadMember(container, name);
        if (value == null)
        {
            return defaultValue;
        }

        if (value is string text && String.IsNullOrWhiteSpace(text))
        {
            return defaultValue;
        }

        return Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }

    private static double? GetNullableDouble(object? container, string name)
    {
        object? value = ValueReader.ReadMember(container, name);
        if (value == null)
        {
            return null;
        }

        if (value is string text && String.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        // NaN and Double.MaxValue are both reported as null, the same way Int32.MaxValue is
        // handled in GetNullableInt.
        return Double.IsNaN(number) || number == Double.MaxValue ? null : number;
    }

    private static decimal GetDecimal(object? container, string name)
    {
        object? value = ValueReader.ReadMember(container, name);
        if (value == null)
        {
            return 0m;
        }

        if (value is decimal number)
        {
            return number;
        }

        // Non-decimal values are turned into invariant text and then parsed with
        // NumberStyles.Float. Exponents are accepted, so "1E3" becomes 1000m.
        string? text = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (String.IsNullOrWhiteSpace(text))
        {
            return 0m;
        }

        return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static List<object?> GetList(object? container, string name)
    {
        List<object?> items = new List<object?>();
        // Strings are excluded even though they are IEnumerable of char. A null or non-enumerable
        // member gives an empty list rather than null.
        if (ValueReader.ReadMember(container, name) is IEnumerable sequence && sequence is not string)
        {
            foreach (object? item in sequence)
            {
                items.Add(item);
            }
        }

        return items;
    }

    static InteractiveBrokersTwsSocketTransport()
    {
        // The prefix is the four ASCII bytes of "API" followed by a zero byte.
        ReadOnlySpan<byte> bom = "API\0"u8;
        ApiPrefixBytes = bom.ToArray();
        // The suffix is the ASCII encoding of Messages.LN(), the number 157, Messages.Ix() and
        // MessageCode200 joined in that order.
        MessageSuffix = Encoding.ASCII.GetBytes($"{Messages.LN()}{157}{Messages.Ix()}{MessageCode200}");
    }

    private ref partial struct MessageReader
    {
        private readonly string[] fields;
        /// <summary>
        /// This is the index of the next field to read, and it never moves past fields.Length.
        /// </summary>
        private int position;

        public MessageReader(string[] fields)
        {
            position = 0;
            this.fields = fields;
        }

        /// <summary>
        /// Clamped at zero, so Remaining is never negative.
        /// </summary>
        public int Remaining => Math.Max(0, fields.Length - position);

        /// <summary>
        /// The count field is consumed first, and is then checked against the fields left after it.
        /// A fieldsPerItem below 1 is treated as 1. For example, with 3 fields per item and 10
        /// remaining, counts up to 3 pass and 4 throws InvalidDataException.
        /// </summary>
        public int ReadCount(int fieldsPerItem, string name)
        {
            int count = ReadInt();
            if (count < 0 || count > Remaining / Math.Max(1, fieldsPerItem))
            {
                throw new InvalidDataException(
                    $"{Messages.qc()}{name}{Messages.DI()}{count}{Messages.qD()}{Remaining}{Messages.qd()}");
            }

            return count;
        }

        /// <summary>
        /// Reading past the end returns Messages.cl() instead of throwing, so a message that ends
        /// early reads that value in each missing field.
        /// </summary>
        public string ReadNext()
        {
            if (position >= fields.Length)
            {
                return Messages.cl();
            }

            return fields[position++];
        }

        public void Skip(int count = 1)
        {
            position = Math.Min(fields.Length, position + count);
        }
    }
}
