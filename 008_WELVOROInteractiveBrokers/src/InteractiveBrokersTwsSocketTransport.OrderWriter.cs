/*
 * Serializes one order and its contract into a MessageWriter as a flat, ordered run of values, and
 * the writer calls carry values only with no field keys. Each value is pulled from the contract,
 * the order or their nested objects through the typed Get helpers, keyed by Messages entries. Some
 * blocks are written only when a contract or order value selects them, and the tail depends on
 * serverVersion. Because nothing labels a value, reordering, adding or dropping any write shifts
 * every value after it.
 */
using System;
using System.Collections.Generic;
using Trading;
using Messages = Resources.Messages;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsSocketTransport : IInteractiveBrokersTwsTransport, IDisposable
{
    /// <summary>
    /// Writes the message as one fixed sequence: the leading integer and orderId, the contract, the
    /// core order fields, then conditional blocks, and finally fields gated on serverVersion.
    /// GetInt, GetBool and GetDouble calls here pass a literal third argument, such as 0, false,
    /// true or -1, per field.
    /// </summary>
    private static void WriteOrder(MessageWriter writer, int orderId, object contract, object order, int serverVersion)
    {
        // The integer literal goes out before orderId and the contract, so it is always the first
        // value of the message.
        writer.WriteInt(3);
        writer.WriteInt(orderId);
        // Two more contract strings are written right after WriteContract's output, before any
        // order field.
        WriteContract(writer, contract);
        writer.WriteString(GetString(contract, Messages.Kp()));
        writer.WriteString(GetString(contract, Messages.KQ()));

        // orderType is read once and used twice: its own slot is written two fields later, and the
        // later order-type branches compare against the same value.
        string orderType = GetString(order, Messages.CD());
        writer.WriteString(GetString(order, Messages.HV()));
        writer.WriteDecimal(GetDecimal(order, Messages.Hv()));
        writer.WriteString(orderType);
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.Hx()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.HY()));
        writer.WriteString(GetString(order, Messages.Hw()));
        writer.WriteString(GetString(order, Messages.hu()));
        writer.WriteString(GetString(order, Messages.Ht()));
        writer.WriteString(GetString(order, Messages.Jw()));
        writer.WriteInt(GetInt(order, Messages.JX(), 0));
        writer.WriteString(GetString(order, Messages.Hu()));
        // Unlike the other booleans in this run, this one is passed true as its literal argument.
        writer.WriteBool(GetBool(order, Messages.HX(), true));
        writer.WriteInt(GetInt(order, Messages.hv(), 0));
        writer.WriteBool(GetBool(order, Messages.jF(), false));
        writer.WriteBool(GetBool(order, Messages.jf(), false));
        writer.WriteNullableInt(GetNullableInt(order, Messages.je()));
        writer.WriteInt(GetInt(order, Messages.jH(), 0));
        writer.WriteBool(GetBool(order, Messages.Cg(), false));
        writer.WriteBool(GetBool(order, Messages.Jx(), false));

        // The combo section is written only when this contract string equals Messages.KS() under
        // an ordinal, case-sensitive match. Each of its three lists is written as a count followed
        // by its items. For example, 2 contract legs, 0 order legs and 1 routing parameter give 2,
        // then 16 leg values, then 0, then 1 and 2 strings.
        if (string.Equals(GetString(contract, Messages.HF()), Messages.KS(), StringComparison.Ordinal))
        {
            List<object> comboLegs = GetList(contract, Messages.Ks());
            // The count comes before the items so the number of values that follow is fixed. An
            // empty list writes just 0.
            writer.WriteInt(comboLegs.Count);
            foreach (object leg in comboLegs)
            {
                writer.WriteInt(GetInt(leg, Messages.hq(), 0));
                writer.WriteInt(GetInt(leg, Messages.KT(), 0));
                writer.WriteString(GetString(leg, Messages.HV()));
                writer.WriteString(GetString(leg, Messages.HH()));
                writer.WriteInt(GetInt(leg, Messages.Jw(), 0));
                writer.WriteInt(GetInt(leg, Messages.jc(), 0));
                writer.WriteString(GetString(leg, Messages.jD()));
                // This last per-leg integer is passed -1 as its literal argument, not 0.
                writer.WriteInt(GetInt(leg, Messages.jd(), -1));
            }

            List<object> orderComboLegs = GetList(order, Messages.KU());
            writer.WriteInt(orderComboLegs.Count);
            foreach (object leg in orderComboLegs)
            {
                // Each order combo leg contributes exactly one nullable double.
                writer.WriteNullableDouble(GetNullableDouble(leg, Messages.hY()));
            }

            List<object> smartComboRoutingParams = GetList(order, Messages.Ku());
            writer.WriteInt(smartComboRoutingParams.Count);
            foreach (object param in smartComboRoutingParams)
            {
                writer.WriteString(GetString(param, Messages.KV()));
                writer.WriteString(GetString(param, Messages.Kv()));
            }
        }

        // This value comes from Messages rather than from the order or contract and is written on
        // every call. The same call reappears in the version-gated block near the end.
        writer.WriteString(Messages.cl());

        writer.WriteDouble(GetDouble(order, Messages.JY(), 0d));
        writer.WriteString(GetString(order, Messages.Jy()));
        writer.WriteString(GetString(order, Messages.ja()));
        writer.WriteString(GetString(order, Messages.JZ()));
        writer.WriteString(GetString(order, Messages.Jz()));
        writer.WriteString(GetString(order, Messages.jA()));
        // Servers at or above ServerVersion177 get no slot here, so every later field sits one
        // position earlier for them.
        if (serverVersion < ServerVersion177)
        {
            writer.WriteString(GetString(order, Messages.KW()));
        }

        writer.WriteString(GetString(order, Messages.JG()));
        writer.WriteInt(GetInt(order, Messages.jc(), 0));
        writer.WriteString(GetString(order, Messages.jD()));
        // As with the combo legs, this integer is passed -1 as its literal argument.
        writer.WriteInt(GetInt(order, Messages.jd(), -1));
        writer.WriteInt(GetInt(order, Messages.hV(), 0));
        writer.WriteString(GetString(order, Messages.jB()));
        writer.WriteString(GetString(order, Messages.jC()));
        writer.WriteBool(GetBool(order, Messages.jG(), false));
        writer.WriteNullableInt(GetNullableInt(order, Messages.jg()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.jb()));
        // Two false flags and an empty nullable double are written as constants, not read from the
        // order. Each still occupies a position.
        writer.WriteBool(false);
        writer.WriteBool(false);
        writer.WriteNullableDouble(default(double?));
        writer.WriteInt(GetInt(order, Messages.jE(), 0));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.Kw()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.KX()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.Kx()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.KY()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.Ky()));
        writer.WriteBool(GetBool(order, Messages.KZ(), false));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.Kz()));
        writer.WriteNullableInt(GetNullableInt(order, Messages.kA()));

        // Only the type and the following nullable double are always written. The eight fields
        // inside the block are written only when the type string is non-empty, so an empty type
        // writes 2 values here instead of 10.
        string deltaNeutralOrderType = GetString(order, Messages.ka());
        writer.WriteString(deltaNeutralOrderType);
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.kB()));
        if (deltaNeutralOrderType.Length > 0)
        {
            writer.WriteInt(GetInt(order, Messages.kb(), 0));
            writer.WriteString(GetString(order, Messages.kC()));
            writer.WriteString(GetString(order, Messages.kc()));
            writer.WriteString(GetString(order, Messages.kD()));
            writer.WriteString(GetString(order, Messages.kd()));
            writer.WriteBool(GetBool(order, Messages.kE(), false));
            writer.WriteInt(GetInt(order, Messages.ke(), 0));
            writer.WriteString(GetString(order, Messages.kF()));
        }

        writer.WriteBool(GetBool(order, Messages.kf(), false));
        writer.WriteNullableInt(GetNullableInt(order, Messages.kG()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.jh()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.jI()));
        writer.WriteNullableInt(GetNullableInt(order, Messages.kg()));
        writer.WriteNullableInt(GetNullableInt(order, Messages.kH()));

        // The increment is always written. The seven scale fields follow only when it holds a
        // value strictly between 0 and double.MaxValue. For example, 0.05 adds seven values, while
        // null, 0, a negative number or double.MaxValue adds none. NaN also adds none, because
        // both comparisons are false.
        double? scalePriceIncrement = GetNullableDouble(order, Messages.kh());
        writer.WriteNullableDouble(scalePriceIncrement);
        if (scalePriceIncrement.HasValue)
        {
            double increment = scalePriceIncrement.GetValueOrDefault();
            if (increment > 0d && increment < double.MaxValue)
            {
                writer.WriteNullableDouble(GetNullableDouble(order, Messages.kI()));
                writer.WriteNullableInt(GetNullableInt(order, Messages.ki()));
                writer.WriteNullableDouble(GetNullableDouble(order, Messages.kJ()));
                writer.WriteBool(GetBool(order, Messages.kj(), false));
                writer.WriteNullableInt(GetNullableInt(order, Messages.kK()));
                writer.WriteNullableInt(GetNullableInt(order, Messages.kk()));
                writer.WriteBool(GetBool(order, Messages.kL(), false));
            }
        }

        writer.WriteString(GetString(order, Messages.kl()));
        writer.WriteString(GetString(order, Messages.kM()));
        writer.WriteString(GetString(order, Messages.km()));
        // A non-empty hedge type adds exactly one further string, and an empty one adds nothing.
        string hedgeType = GetString(order, Messages.kN());
        writer.WriteString(hedgeType);
        if (hedgeType.Length > 0)
        {
            writer.WriteString(GetString(order, Messages.kn()));
        }

        writer.WriteBool(GetBool(order, Messages.kO(), false));
        writer.WriteString(GetString(order, Messages.ko()));
        writer.WriteString(GetString(order, Messages.kP()));
        writer.WriteBool(GetBool(order, Messages.kp(), false));
        // The contract member is passed raw, not through a typed getter, so WriteOptional decides
        // how it is encoded.
        WriteOptional(writer, ValueReader.ReadMember(contract, Messages.Kt()));

        // Algorithm parameters are written, as a count and then key/value string pairs, only when
        // the strategy is non-empty. An empty strategy writes no count at all, unlike the
        // routing-parameter list in the combo section, which always writes its count. The pairs
        // use the same two keys as those routing parameters.
        string algoStrategy = GetString(order, Messages.kQ());
        writer.WriteString(algoStrategy);
        if (algoStrategy.Length > 0)
        {
            List<object> algoParams = GetList(order, Messages.kq());
            writer.WriteInt(algoParams.Count);
            foreach (object param in algoParams)
            {
                writer.WriteString(GetString(param, Messages.KV()));
                writer.WriteString(GetString(param, Messages.Kv()));
            }
        }

        writer.WriteString(GetString(order, Messages.kR()));
        writer.WriteBool(GetBool(order, Messages.ji(), false));
        // The order member is handed to WriteValue as an untyped object, so its encoding depends
        // on its runtime value.
        writer.WriteValue(ValueReader.ReadMember(order, Messages.kr()));
        writer.WriteBool(GetBool(order, Messages.kS(), false));
        writer.WriteBool(GetBool(order, Messages.ks(), false));
        writer.WriteBool(GetBool(order, Messages.kT(), false));

        // These five fields appear only when orderType matches Messages.JW() ordinally. For other
        // order types the slots are absent, not empty.
        if (string.Equals(orderType, Messages.JW(), StringComparison.Ordinal))
        {
            writer.WriteInt(GetInt(order, Messages.kt(), 0));
            writer.WriteBool(GetBool(order, Messages.kU(), false));
            writer.WriteNullableDouble(GetNullableDouble(order, Messages.ku()));
            writer.WriteNullableDouble(GetNullableDouble(order, Messages.kV()));
            writer.WriteString(GetString(order, Messages.kv()));
        }

        // A constant 0 is written here regardless of the order's contents.
        writer.WriteInt(0);
        writer.WriteString(GetString(order, Messages.kW()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.kw()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.kX()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.kx()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.kY()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.ky()));
        writer.WriteInt(GetInt(order, Messages.kZ(), 0));
        writer.WriteString(GetString(order, Messages.jm()));

        // The nested object is read once, and both strings are taken from it. Its second key is
        // the same one used for the value of each parameter pair.
        object softDollarTier = ValueReader.ReadMember(order, Messages.kz());
        writer.WriteString(GetString(softDollarTier, Messages.LA()));
        writer.WriteString(GetString(softDollarTier, Messages.Kv()));
        writer.WriteNullableDouble(GetNullableDouble(order, Messages.jJ()));
        writer.WriteString(GetString(order, Messages.La()));
        writer.WriteString(GetString(order, Messages.LB()));
        writer.WriteString(GetString(order, Messages.Lb()));
        writer.WriteString(GetString(order, Messages.LC()));
        writer.WriteBool(GetBool(order, Messages.Lc(), false));
        writer.WriteBool(GetBool(order, Messages.LD(), false));
        writer.WriteBool(GetBool(order, Messages.Ld(), false));
        writer.WriteNullableBool(GetNullableBool(order, Messages.LE()));

        // The version checks below are independent ifs in ascending threshold order, not else-ifs.
        // A server meeting every threshold receives all of these fields in this order, and an
        // older one receives only those whose thresholds it meets.
        if (serverVersion >= 158)
        {
            writer.WriteNullableInt(GetNullableInt(order, Messages.jj()));
        }

        if (serverVersion >= 160)
        {
            writer.WriteNullableInt(GetNullableInt(order, Messages.jK()));
        }

        if (serverVersion >= 162)
        {
            writer.WriteBool(GetBool(order, Messages.jk(), false));
        }

        if (serverVersion >= ServerVersion166)
        {
            writer.WriteString(GetString(order, Messages.Le()));
        }

        if (serverVersion >= MessageCode169)
        {
            writer.WriteString(GetString(order, Messages.LF()));
        }

        if (serverVersion >= ServerVersion170)
        {
            // Within the ServerVersion170 block, one nullable int is written only when this
            // contract string equals Messages.Lf().
            if (string.Equals(GetString(contract, Messages.HH()), Messages.Lf(), StringComparison.Ordinal))
            {
                writer.WriteNullableInt(GetNullableInt(order, Messages.LG()));
            }

            // Mid offsets are sent when orderType equals Messages.LI(), or when it equals
            // Messages.Lg() and the offset just written is positive infinity. For example, an Lg()
            // order with offset 0.01 writes 2 values here, with infinity 4, and with null 2.
            bool sendMidOffsets = false;
            if (string.Equals(orderType, Messages.Lg(), StringComparison.Ordinal))
            {
                writer.WriteNullableInt(GetNullableInt(order, Messages.LH()));
                double? competeAgainstBestOffset = GetNullableDouble(order, Messages.Lh());
                writer.WriteNullableDouble(competeAgainstBestOffset);
                if (competeAgainstBestOffset.HasValue && double.IsPositiveInfinity(competeAgainstBestOffset.Value))
                {
                    sendMidOffsets = true;
                }
            }
            else if (string.Equals(orderType, Messages.LI(), StringComparison.Ordinal))
            {
                sendMidOffsets = true;
            }

            if (sendMidOffsets)
            {
                writer.WriteNullableDouble(GetNullableDouble(order, Messages.Li()));
                writer.WriteNullableDouble(GetNullableDouble(order, Messages.LJ()));
            }
        }

        if (serverVersion >= ServerVersion183)
        {
            writer.WriteString(GetString(order, Messages.jL()));
        }

        if (serverVersion >= ServerVersion184)
        {
            writer.WriteBool(GetBool(order, Messages.jl(), false));
        }

        // This pair is written only in the window from MessageCode187 up to, but not including,
        // FractionalPositionsVersion. Both values are constants: the same Messages string as
        // earlier and a null int.
        if (serverVersion >= MessageCode187 && serverVersion < FractionalPositionsVersion)
        {
            writer.WriteString(Messages.cl());
            writer.WriteNullableInt(default(int?));
        }

        if (serverVersion >= ServerVersion189)
        {
            writer.WriteBool(GetBool(order, Messages.jM(), false));
        }

        if (serverVersion >= MessageCode192)
        {
            writer.WriteNullableInt(GetNullableInt(order, Messages.jN()));
        }

        if (serverVersion >= ServerVersion199)
        {
            // This is the final field, so the message ends here for servers at or above
            // ServerVersion199.
            writer.WriteBool(GetBool(order, Messages.jn(), false));
        }
    }
}
