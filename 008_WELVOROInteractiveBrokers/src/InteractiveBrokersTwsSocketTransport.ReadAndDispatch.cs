/*
 * Decodes one incoming socket message field by field from a MessageReader, following the server
 * version given for the connection, and forwards the result to DispatchMessage. ReadAndDispatch
 * consumes fields strictly in wire order. It reads an id and a nested block via ReadExecutionData,
 * then a long run of typed fields, discarding unused ones through Skip and helper methods, and
 * then a second group of state fields. Version checks decide which optional fields are present.
 * The values are packed into two TwsObject maps keyed by strings from Resources.Messages and
 * dispatched with the id and nested block under the connection id.
 */
using System;
using WELVORO.Core.Models;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsSocketTransport : IInteractiveBrokersTwsTransport, IDisposable
{
    /// <summary>
    /// Every read or skip advances the shared reader, so the order of calls here must match the
    /// field order the server sends. Reading one field too many or too few shifts every later
    /// value. The reader is taken by ref so each helper call continues from the position the
    /// previous step left.
    /// </summary>
    private void ReadAndDispatch(ref MessageReader reader, int serverVersion, long connectionId)
    {
        int orderId = reader.ReadInt();
        // The nested block comes from its own helper and is passed through unchanged as the second
        // dispatch argument.
        TwsObject details = ReadExecutionData(ref reader);
        string field01 = reader.ReadNext();
        decimal field02 = reader.ReadDecimalOrZero();
        string field03 = reader.ReadNext();
        double field04 = reader.ReadDoubleOrMax();
        double field05 = reader.ReadDoubleOrMax();
        string field06 = reader.ReadNext();
        string field07 = reader.ReadNext();
        string field08 = reader.ReadNext();
        string field09 = reader.ReadNext();
        int field10 = reader.ReadInt();
        string field11 = reader.ReadNext();
        int field12 = reader.ReadInt();
        long field13 = reader.ReadLong();
        bool field14 = reader.ReadBool();
        bool field15 = reader.ReadBool();
        double field16 = reader.ReadDouble();
        string field17 = reader.ReadNext();
        // Skip(n) discards n fields without parsing them, keeping the position aligned for the
        // next read.
        reader.Skip(1);
        string field18 = reader.ReadNext();
        string field19 = reader.ReadNext();
        string field20 = reader.ReadNext();
        // Servers older than ServerVersion177 send one extra field here, so it is skipped only for
        // them.
        if (serverVersion < ServerVersion177)
            reader.Skip(1);

        string field21 = reader.ReadNext();
        string field22 = reader.ReadNext();
        string field23 = reader.ReadNext();
        double field24 = reader.ReadDoubleOrMax();
        string field25 = reader.ReadNext();
        int field26 = reader.ReadInt();
        string field27 = reader.ReadNext();
        int field28 = reader.ReadInt();
        int field29 = reader.ReadInt();
        // These two consecutive skips drop five fields in total.
        reader.Skip(3);
        reader.Skip(2);
        int field30 = reader.ReadIntOrMax();
        bool field31 = reader.ReadBool();
        bool field32 = reader.ReadBool();
        bool field33 = reader.ReadBool();
        int field34 = reader.ReadIntOrMax();
        int field35 = reader.ReadInt();
        reader.Skip(3);
        int field36 = reader.ReadInt();
        int field37 = reader.ReadInt();
        // From here on, helpers skip variable-length sections. Each works out for itself how many
        // fields to consume, so no fixed count appears at this level.
        SkipTagBlock(ref reader, true);
        double field38 = reader.ReadDoubleOrMax();
        double field39 = reader.ReadDoubleOrMax();
        reader.Skip(2);
        ReadSkipSection(ref reader);
        SkipPriceFields(ref reader);
        SkipStringField(ref reader);
        reader.Skip(1);
        reader.Skip(2);
        reader.Skip(1);
        SkipOptionalBlock(ref reader);
        SkipCountedFields(ref reader);
        reader.Skip(1);
        bool field40 = reader.ReadBool();

        // This second group of values is gathered into stateFields rather than orderFields.
        string state01 = reader.ReadNext();
        string state02 = reader.ReadNext();
        string state03 = reader.ReadNext();
        string state04 = reader.ReadNext();
        string state05 = reader.ReadNext();
        string state06 = reader.ReadNext();
        string state07 = reader.ReadNext();
        string state08 = reader.ReadNext();
        string state09 = reader.ReadNext();
        string state10 = reader.ReadNext();
        double state11 = reader.ReadDoubleOrMax();
        double state12 = reader.ReadDoubleOrMax();
        double state13 = reader.ReadDoubleOrMax();
        string state14 = reader.ReadNext();
        // The defaults from Resources.Messages.cl stand when the server is older than
        // ServerVersion195 and does not send these two fields.
        string state15 = Resources.Messages.cl();
        string state16 = Resources.Messages.cl();
        if (serverVersion >= ServerVersion195)
        {
            state15 = reader.ReadNext();
            reader.Skip(9);
            reader.Skip(1);
            state16 = reader.ReadNext();
            // The count is multiplied by seven fields per entry: a count of 3 skips 21 fields,
            // while zero or less skips nothing.
            int tagCount = reader.ReadCount(7, Resources.Messages.Jv());
            if (tagCount > 0)
                reader.Skip(tagCount * 7);
        }

        string state17 = reader.ReadNext();
        reader.Skip(2);
        // An ordinal comparison of field03 against Resources.Messages.JW decides whether five
        // extra fields follow.
        if (string.Equals(field03, Resources.Messages.JW(), StringComparison.Ordinal))
            reader.Skip(5);

        ReadErrorDetails(ref reader);
        reader.Skip(1);
        reader.Skip(1);
        // A later field can replace field38. double.MaxValue is treated as absent, so the earlier
        // value is then kept: a read of 1.5 replaces field38, while MaxValue leaves it unchanged.
        double overrideValue = reader.ReadDoubleOrMax();
        if (overrideValue != double.MaxValue)
            field38 = overrideValue;

        reader.Skip(5);
        reader.Skip(3);
        double field41 = reader.ReadDoubleOrMax();
        reader.Skip(1);
        reader.Skip(1);
        reader.Skip(1);
        reader.Skip(1);
        // For servers below these versions the fields are not on the wire, so nothing is read and
        // int.MaxValue is used instead.
        int field42 = serverVersion >= 158 ? reader.ReadIntOrMax() : int.MaxValue;
        int field43 = serverVersion >= 160 ? reader.ReadIntOrMax() : int.MaxValue;
        // The && short-circuits, so ReadBool runs only when the version allows it. Otherwise no
        // field is consumed and the result is false, which keeps older messages aligned.
        bool field44 = serverVersion >= 162 && reader.ReadBool();
        if (serverVersion >= ServerVersion170)
            reader.Skip(5);

        string field45 = serverVersion >= ServerVersion183 ? reader.ReadNext() : Resources.Messages.cl();
        bool field46 = serverVersion >= ServerVersion184 && reader.ReadBool();
        if (serverVersion >= MessageCode185)
            reader.Skip(1);

        bool field47 = serverVersion >= ServerVersion189 && reader.ReadBool();
        string field48 = Resources.Messages.cl();
        int field49 = int.MaxValue;
        // Both fields appear together from MarketDataCode on, which is used here as a version
        // threshold; otherwise they keep their defaults.
        if (serverVersion >= MarketDataCode)
        {
            field48 = reader.ReadNext();
            field49 = reader.ReadIntOrMax();
        }

        string field50 = serverVersion >= ServerVersion198 ? reader.ReadNext() : Resources.Messages.cl();
        bool field51 = serverVersion >= ServerVersion199 && reader.ReadBool();

        // Each key from Resources.Messages is paired with its decoded value. The HX entry is
        // always true, whatever the input.
        TwsObject orderFields = TwsObject.Of(new (string, object)[]
        {
            (Resources.Messages.bD(), orderId),
            (Resources.Messages.HV(), field01),
            (Resources.Messages.Hv(), field02),
            (Resources.Messages.CD(), field03),
            (Resources.Messages.Hx(), field04),
            (Resources.Messages.HY(), field05),
            (Resources.Messages.Hw(), field06),
            (Resources.Messages.hu(), field07),
            (Resources.Messages.Ht(), field08),
            (Resources.Messages.Jw(), field09),
            (Resources.Messages.JX(), field10),
            (Resources.Messages.Hu(), field11),
            (Resources.Messages.HU(), field12),
            (Resources.Messages.hQ(), field13),
            (Resources.Messages.Cg(), field14),
            (Resources.Messages.Jx(), field15),
            (Resources.Messages.JY(), field16),
            (Resources.Messages.Jy(), field17),
            (Resources.Messages.JZ(), field18),
            (Resources.Messages.Jz(), field19),
            (Resources.Messages.jA(), field20),
            (Resources.Messages.JG(), field21),
            (Resources.Messages.ja(), field22),
            (Resources.Messages.jB(), field23),
            (Resources.Messages.jb(), field24),
            (Resources.Messages.jC(), field25),
            (Resources.Messages.jc(), field26),
            (Resources.Messages.jD(), field27),
            (Resources.Messages.jd(), field28),
            (Resources.Messages.jE(), field29),
            (Resources.Messages.je(), field30),
            (Resources.Messages.jF(), field31),
            (Resources.Messages.jf(), field32),
            (Resources.Messages.jG(), field33),
            (Resources.Messages.jg(), field34),
            (Resources.Messages.hV(), field35),
            (Resources.Messages.hv(), field36),
            (Resources.Messages.jH(), field37),
            (Resources.Messages.jh(), field38),
            (Resources.Messages.jI(), field39),
            (Resources.Messages.HX(), true),
            (Resources.Messages.ji(), field40),
            (Resources.Messages.jJ(), field41),
            (Resources.Messages.jj(), field42),
            (Resources.Messages.jK(), field43),
            (Resources.Messages.jk(), field44),
            (Resources.Messages.jL(), field45),
            (Resources.Messages.jl(), field46),
            (Resources.Messages.jM(), field47),
            (Resources.Messages.jm(), field48),
            (Resources.Messages.jN(), field49),
            (Resources.Messages.Jh(), field50),
            (Resources.Messages.jn(), field51)
        });

        // state11 through state14 are each stored twice, under two different keys, while the other
        // state values get one key each.
        TwsObject stateFields = TwsObject.Of(new (string, object)[]
        {
            (Resources.Messages.hS(), state01),
            (Resources.Messages.jO(), state02),
            (Resources.Messages.jo(), state03),
            (Resources.Messages.jP(), state04),
            (Resources.Messages.jp(), state05),
            (Resources.Messages.jQ(), state06),
            (Resources.Messages.jq(), state07),
            (Resources.Messages.jR(), state08),
            (Resources.Messages.jr(), state09),
            (Resources.Messages.jS(), state10),
            (Resources.Messages.Ia(), state11),
            (Resources.Messages.IA(), state11),
            (Resources.Messages.js(), state12),
            (Resources.Messages.jT(), state12),
            (Resources.Messages.jt(), state13),
            (Resources.Messages.jU(), state13),
            (Resources.Messages.ju(), state14),
            (Resources.Messages.jV(), state14),
            (Resources.Messages.jv(), state15),
            (Resources.Messages.jW(), state16),
            (Resources.Messages.jw(), state17)
        });

        // The four values go out in a fixed order (id, nested details, order map, state map) under
        // the connection id and the key from Resources.Messages.cd.
        DispatchMessage(connectionId, Resources.Messages.cd(), new object[] { orderId, details, orderFields, stateFields });
    }
}
