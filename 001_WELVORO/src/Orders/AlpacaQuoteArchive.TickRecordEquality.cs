/*
 * Gives the tick record value-based equality, hashing, text output and deconstruction over its six
 * fields: date, milliseconds from midnight, price, size, trade ID and exchange. Equals compares
 * all six with their default comparers, and the hash folds the same six by multiplying by
 * -1521134295 and adding each next hash, so equal records hash alike. AppendTo writes the fields
 * in that same order, each after text from Resources.Messages.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Orders;

internal sealed partial class AlpacaQuoteArchive
{
    private readonly partial record struct TickRecord : IEquatable<TickRecord>
    {
        /// <summary>
        /// Appends to whatever the builder already holds without clearing it, and returns true
        /// after all six fields are written.
        /// </summary>
        private bool AppendTo(StringBuilder builder)
        {
            builder.Append(Resources.Messages.nx());
            // Each value uses its default ToString with no format, so the price appears as its raw
            // stored integer.
            builder.Append(DateYmd.ToString());
            builder.Append(Resources.Messages.gn());
            builder.Append(MsFromMidnight.ToString());
            builder.Append(Resources.Messages.nY());
            builder.Append(Price.ToString());
            builder.Append(Resources.Messages.gN());
            builder.Append(Size.ToString());
            builder.Append(Resources.Messages.gO());
            builder.Append(TradeId.ToString());
            builder.Append(Resources.Messages.GP());
            builder.Append(Exchange.ToString());
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode() =>
            ((((EqualityComparer<int>.Default.GetHashCode(DateYmd) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(MsFromMidnight)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Price)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Size)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(TradeId)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Exchange);

        /// <inheritdoc />
        public bool Equals(TickRecord other) =>
            EqualityComparer<int>.Default.Equals(DateYmd, other.DateYmd) && EqualityComparer<int>.Default.Equals(MsFromMidnight, other.MsFromMidnight) && EqualityComparer<int>.Default.Equals(Price, other.Price) && EqualityComparer<long>.Default.Equals(Size, other.Size) && EqualityComparer<long>.Default.Equals(TradeId, other.TradeId) && EqualityComparer<int>.Default.Equals(Exchange, other.Exchange);

        /// <summary>
        /// The outputs follow the same field order as Equals and the hash, so positional forms such
        /// as var (d, ms, p, s, id, ex) = tick line up with them.
        /// </summary>
        public void Deconstruct(out int dateYmdValue, out int msFromMidnightValue, out int priceValue, out long sizeValue, out long tradeIdValue, out int exchangeValue)
        {
            dateYmdValue = DateYmd;
            msFromMidnightValue = MsFromMidnight;
            priceValue = Price;
            sizeValue = Size;
            tradeIdValue = TradeId;
            exchangeValue = Exchange;
        }
    }
}
