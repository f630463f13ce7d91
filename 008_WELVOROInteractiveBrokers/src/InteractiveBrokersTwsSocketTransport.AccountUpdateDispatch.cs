/*
 * Decodes one inbound order-description message into three TwsObject values (contract, order and
 * order state) and passes them to DispatchMessage under the caller's generation.
 * DispatchAccountUpdate reads fields strictly in wire order through one shared MessageReader.
 * ReadExecutionData reads the leading contract fields, and the Skip helpers step past blocks whose
 * contents are thrown away. Each helper consumes a number of fields that depends on values it
 * reads, so the calls must stay in this sequence. serverVersion gates several fields, and two
 * standalone helpers split a dash- or whitespace-separated pair and decode backslash-u escapes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsSocketTransport : IInteractiveBrokersTwsTransport, IDisposable
{
    #region Decoder
    /// <summary>
    /// Every read or Skip advances the shared reader, so adding, dropping or reordering any single
    /// line shifts every later field and corrupts the rest of the decode.
    /// </summary>
    private void DispatchAccountUpdate(ref MessageReader reader, int serverVersion, long generation)
    {
        // The contract comes first on the wire and takes eleven fields.
        var contract = ReadExecutionData(ref reader);
        var action = reader.ReadNext();
        var totalQuantity = reader.ReadDecimalOrZero();
        var orderType = reader.ReadNext();
        var limitPrice = reader.ReadDoubleOrMax();
        var auxPrice = reader.ReadDoubleOrMax();
        var timeInForce = reader.ReadNext();
        var ocaGroup = reader.ReadNext();
        var account = reader.ReadNext();
        var openClose = reader.ReadNext();
        var origin = reader.ReadInt();
        var orderRef = reader.ReadNext();
        var permId = reader.ReadLong();
        var outsideRth = reader.ReadBool();
        var hidden = reader.ReadBool();
        var discretionaryAmount = reader.ReadDouble();
        var goodAfterTime = reader.ReadNext();
        var faGroup = reader.ReadNext();
        var faMethod = reader.ReadNext();
        var faPercentage = reader.ReadNext();
        // Servers below ServerVersion177 send one extra field here, and it is discarded.
        if (serverVersion < ServerVersion177)
        {
            reader.Skip(1);
        }
        var modelCode = reader.ReadNext();
        var goodTillDate = reader.ReadNext();
        var rule80A = reader.ReadNext();
        var percentOffset = reader.ReadDoubleOrMax();
        var settlingFirm = reader.ReadNext();
        var shortSaleSlot = reader.ReadInt();
        var designatedLocation = reader.ReadNext();
        var exemptCode = reader.ReadInt();
        // Together with the next line, this discards five consecutive fields.
        reader.Skip(3);
        reader.Skip(2);
        var displaySize = reader.ReadIntOrMax();
        var sweepToFill = reader.ReadBool();
        var allOrNone = reader.ReadBool();
        var minQty = reader.ReadIntOrMax();
        var ocaType = reader.ReadInt();
        var triggerMethod = reader.ReadInt();
        // Passing false leaves out the four extended fields, so the block takes 6 or 10 fields.
        SkipTagBlock(ref reader, false);
        var trailStopPrice = reader.ReadDoubleOrMax();
        var trailingPercent = reader.ReadDoubleOrMax();
        // Consumes the combo-leg lists, whose lengths come from counts in the stream.
        ReadSkipSection(ref reader);
        SkipPriceFields(ref reader);
        SkipStringField(ref reader);
        reader.Skip(2);
        reader.Skip(1);
        SkipOptionalBlock(ref reader);
        SkipCountedFields(ref reader);
        reader.Skip(1);
        var status = reader.ReadNext();
        reader.Skip(2);
        // Only this order type carries five extra trailing fields in this position.
        if (string.Equals(orderType, Resources.Messages.PegBenchOrderType(), StringComparison.Ordinal))
        {
            reader.Skip(5);
        }
        // Throws InvalidDataException on an unknown condition type, which abandons the whole
        // message.
        ReadErrorDetails(ref reader);
        var stopPrice = reader.ReadDoubleOrMax();
        // double.MaxValue means no value here. For example, a stop price of 101.5 replaces the
        // trailStopPrice read earlier, while MaxValue keeps the earlier value.
        if (stopPrice != double.MaxValue)
        {
            trailStopPrice = stopPrice;
        }
        reader.Skip(1);
        var cashQty = reader.ReadDoubleOrMax();
        reader.Skip(1);
        reader.Skip(1);
        var autoCancelDate = reader.ReadNext();
        var filledQuantity = reader.ReadDecimal();
        reader.Skip(1);
        var autoCancelParent = reader.ReadBool();
        reader.Skip(1);
        var imbalanceOnly = reader.ReadBool();
        reader.Skip(1);
        var parentPermId = reader.ReadLong();
        var completedTime = reader.ReadNext();
        var completedStatus = reader.ReadNext();
        // From ServerVersion170 onward, five more fields come before the version-gated tail.
        if (serverVersion >= ServerVersion170)
        {
            reader.Skip(5);
        }
        var customerAccount = serverVersion >= ServerVersion183 ? reader.ReadNext() : Resources.Messages.DefaultText();
        // The && short-circuits, so below ServerVersion184 no field is consumed and the flag is
        // false.
        var professionalCustomer = serverVersion >= ServerVersion184 && reader.ReadBool();
        var submitter = serverVersion >= ServerVersion198 ? reader.ReadNext() : Resources.Messages.DefaultText();

        // OrderId, ClientId and ParentId are not read from this message; they are set to 0, and
        // Transmit is set to true.
        var order = TwsObject.Of(new (string, object)[]
        {
            (Resources.Messages.OrderId(), 0),
            (Resources.Messages.ClientId(), 0),
            (Resources.Messages.ParentId(), 0),
            (Resources.Messages.Action(), action),
            (Resources.Messages.TotalQuantity(), totalQuantity),
            (Resources.Messages.FilledQuantity(), filledQuantity),
            (Resources.Messages.OrderType(), orderType),
            (Resources.Messages.LimitPrice(), limitPrice),
            (Resources.Messages.AuxPrice(), auxPrice),
            (Resources.Messages.TimeInForce(), timeInForce),
            (Resources.Messages.OcaGroup(), ocaGroup),
            (Resources.Messages.Account(), account),
            (Resources.Messages.OpenClose(), openClose),
            (Resources.Messages.Origin(), origin),
            (Resources.Messages.OrderRef(), orderRef),
            (Resources.Messages.PermId(), permId),
            (Resources.Messages.ParentPermId(), parentPermId),
            (Resources.Messages.OutsideRth(), outsideRth),
            (Resources.Messages.Hidden(), hidden),
            (Resources.Messages.DiscretionaryAmount(), discretionaryAmount),
            (Resources.Messages.GoodAfterTime(), goodAfterTime),
            (Resources.Messages.FaGroup(), faGroup),
            (Resources.Messages.FaMethod(), faMethod),
            (Resources.Messages.FaPercentage(), faPercentage),
            (Resources.Messages.ModelCode(), modelCode),
            (Resources.Messages.GoodTillDate(), goodTillDate),
            (Resources.Messages.Rule80A(), rule80A),
            (Resources.Messages.PercentOffset(), percentOffset),
            (Resources.Messages.SettlingFirm(), settlingFirm),
            (Resources.Messages.ShortSaleSlot(), shortSaleSlot),
            (Resources.Messages.DesignatedLocation(), designatedLocation),
            (Resources.Messages.ExemptCode(), exemptCode),
            (Resources.Messages.DisplaySize(), displaySize),
            (Resources.Messages.SweepToFill(), sweepToFill),
            (Resources.Messages.AllOrNone(), allOrNone),
            (Resources.Messages.MinQty(), minQty),
            (Resources.Messages.OcaType(), ocaType),
            (Resources.Messages.TriggerMethod(), triggerMethod),
            (Resources.Messages.TrailStopPrice(), trailStopPrice),
            (Resources.Messages.TrailingPercent(), trailingPercent),
            (Resources.Messages.Transmit(), true),
            (Resources.Messages.CashQty(), cashQty),
            (Resources.Messages.AutoCancelDate(), autoCancelDate),
            (Resources.Messages.AutoCancelParent(), autoCancelParent),
            (Resources.Messages.ImbalanceOnly(), imbalanceOnly),
            (Resources.Messages.CustomerAccount(), customerAccount),
            (Resources.Messages.ProfessionalCustomer(), professionalCustomer),
            (Resources.Messages.Submitter(), submitter)
        });
        // The order state holds only the three values read above; all other state fields go unset.
        var orderState = TwsObject.Of(new (string, object)[]
        {
            (Resources.Messages.Status(), status),
            (Resources.Messages.CompletedTime(), completedTime),
            (Resources.Messages.CompletedStatus(), completedStatus)
        });
        // The payload array is positional: contract, order, then order state.
        DispatchMessage(generation, Resources.Messages.FromDate(), new object[] { contract, order, orderState });
    }

    /// <summary>
    /// Reads eleven contract fields in fixed order. Strike uses ReadDouble, not the
    /// MaxValue-sentinel variant.
    /// </summary>
    private static TwsObject ReadExecutionData(ref MessageReader reader)
    {
        var conId = reader.ReadInt();
        var symbol = reader.ReadNext();
        var secType = reader.ReadNext();
        var lastTradeDate = reader.ReadNext();
        var strike = reader.ReadDouble();
        var right = reader.ReadNext();
        var multiplier = reader.ReadNext();
        var exchange = reader.ReadNext();
        var currency = reader.ReadNext();
        var localSymbol = reader.ReadNext();
        var tradingClass = reader.ReadNext();
        return TwsObject.Of(new (string, object)[]
        {
            (Resources.Messages.ConId(), conId),
            (Resources.Messages.Symbol(), symbol),
            (Resources.Messages.SecType(), secType),
            (Resources.Messages.LastTradeDate(), lastTradeDate),
            (Resources.Messages.Strike(), strike),
            (Resources.Messages.Right(), right),
            (Resources.Messages.Multiplier(), multiplier),
            (Resources.Messages.Exchange(), exchange),
            (Resources.Messages.Currency(), currency),
            (Resources.Messages.LocalSymbol(), localSymbol),
            (Resources.Messages.TradingClass(), tradingClass)
        });
    }

    /// <summary>
    /// Reads two skipped fields, a type string, and one more skipped field. A non-empty type adds 1
    /// field, plus 4 when includeExtendedFields is set, plus 3. Two fields always close the block,
    /// giving 6, 10 or 14 fields in all.
    /// </summary>
    private static void SkipTagBlock(ref MessageReader reader, bool includeExtendedFields)
    {
        reader.Skip(1);
        reader.Skip(1);
        var orderType = reader.ReadNext();
        reader.Skip(1);
        if (orderType.Length > 0)
        {
            reader.Skip(1);
            if (includeExtendedFields)
            {
                reader.Skip(4);
            }
            reader.Skip(3);
        }
        reader.Skip(2);
    }

    /// <summary>
    /// One skipped field, then three counted lists whose item widths are 8, 1 and 2 fields. For
    /// example, counts 2, 0 and 1 consume 1 + 3 count fields + 16 + 0 + 2 = 22 fields.
    /// </summary>
    private static void ReadSkipSection(ref MessageReader reader)
    {
        reader.Skip(1);
        var legCount = reader.ReadCount(8, Resources.Messages.ComboLegs());
        // A count of zero reads no items; the guard also keeps a zero multiplication out of Skip.
        if (legCount > 0) reader.Skip(legCount * 8);
        var orderLegCount = reader.ReadCount(1, Resources.Messages.OrderComboLegs());
        if (orderLegCount > 0) reader.Skip(orderLegCount);
        var routingParamCount = reader.ReadCount(2, Resources.Messages.SmartComboRoutingParams());
        if (routingParamCount > 0) reader.Skip(routingParamCount * 2);
    }

    /// <summary>
    /// Two skipped fields, then a price value. Only a value strictly between 0 and double.MaxValue
    /// brings seven more fields, so 0, a negative value or the MaxValue sentinel consumes 3 fields,
    /// while 0.5 consumes 10.
    /// </summary>
    private static void SkipPriceFields(ref MessageReader reader)
    {
        reader.Skip(2);
        var priceIncrement = reader.ReadDoubleOrMax();
        if (priceIncrement > 0d && priceIncrement < double.MaxValue)
        {
            reader.Skip(7);
        }
    }

    /// <summary>
    /// A non-empty string means exactly one more field follows it.
    /// </summary>
    private static void SkipStringField(ref MessageReader reader)
    {
        if (reader.ReadNext().Length > 0)
        {
            reader.Skip(1);
        }
    }

    /// <summary>
    /// A true flag means a three-field block follows; false consumes just the flag.
    /// </summary>
    private static void SkipOptionalBlock(ref MessageReader reader)
    {
        if (reader.ReadBool())
        {
            reader.Skip(3);
        }
    }

    /// <summary>
    /// When the leading string is empty, no count field is read at all. Otherwise the count gives
    /// name/value pairs, so a count of 3 skips 6 more fields.
    /// </summary>
    private static void SkipCountedFields(ref MessageReader reader)
    {
        if (reader.ReadNext().Length > 0)
        {
            var count = reader.ReadCount(2, Resources.Messages.AlgoParams());
            if (count > 0)
            {
                reader.Skip(count * 2);
            }
        }
    }

    /// <summary>
    /// Each condition is a type number, one skipped field, then a body whose width depends on the
    /// type. For example, two conditions of types 1 and 5 consume 1 + (2+5) + (2+3) + 2 = 15
    /// fields.
    /// </summary>
    private static void ReadErrorDetails(ref MessageReader reader)
    {
        var count = reader.ReadCount(4, Resources.Messages.Conditions());
        // With zero conditions, the two trailing fields are not read either.
        if (count == 0)
        {
            return;
        }
        for (var index = 0; index < count; index++)
        {
            var type = reader.ReadInt();
            reader.Skip(1);
            switch (type)
            {
                case 1: reader.Skip(5); break;

                case 3:
                case 4:
                    reader.Skip(2); break;

                case 5: reader.Skip(3); break;

                case 6:
                case 7: reader.Skip(4); break;

                // Types 2, 0 and any value not listed above have no known width, so decoding
                // cannot continue.
                default:
                    throw new InvalidDataException($"{Resources.Messages.UnknownConditionPrefix()}{type}{Resources.Messages.UnknownConditionSuffix()}");
            }
        }
        reader.Skip(2);
    }

    /// <summary>
    /// Null, empty or whitespace input returns DefaultText for both parts. Any dash makes the split
    /// dash-based; otherwise the value splits on whitespace.
    /// </summary>
    internal static (string Symbol, string Secondary) SplitDashPair(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return new(Resources.Messages.DefaultText(), Resources.Messages.DefaultText());
        }
        // A null separator array makes Split break on whitespace, and RemoveEmptyEntries drops
        // gaps. So "-ABC" yields ("ABC", DefaultText), and "A B C" yields ("A", "B").
        var parts = value.Contains('-') ? value.Split('-', StringSplitOptions.RemoveEmptyEntries) : value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        var first = parts.Length > 0 ? parts[0] : Resources.Messages.DefaultText();
        var second = parts.Length > 1 ? parts[1] : Resources.Messages.DefaultText();
        return new(first, second);
    }

    /// <summary>
    /// Null and empty input come back unchanged, and so does input without UnicodeEscapeMarker,
    /// which avoids building a copy.
    /// </summary>
    internal static string UnescapeUnicode(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        if (!value.Contains(Resources.Messages.UnicodeEscapeMarker(), StringComparison.Ordinal))
        {
            return value;
        }
        // The result is never longer than the input, so its length is enough capacity.
        var builder = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            // i + 5 < Length ensures that all four hex digits at i+2 through i+5 exist. Malformed
            // or truncated escapes fail the test and are copied as-is, one character at a time.
            if (value[i] == '\\' && i + 5 < value.Length && value[i + 1] == 'u' && ushort.TryParse(value.AsSpan(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
            {
                builder.Append((char)code);
                i += 5;
                continue;
            }
            builder.Append(value[i]);
        }
        return builder.ToString();
    }
    #endregion

}
