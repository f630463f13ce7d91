using System;
using System.Collections.Generic;
using System.Text;

namespace Orders;

internal sealed partial class AlpacaQuoteArchive
{
    private readonly partial struct TickRecord : IEquatable<TickRecord>
    {
        /// <summary>
        /// Writes all six fields in the order Deconstruct yields them, each preceded by its own
        /// text from Resources.Messages. Always returns true.
        /// </summary>
        private bool AppendTo(StringBuilder builder)
        {
            builder.Append(Resources.Messages.nx());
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

        /// <summary>
        /// Defined through == so the two operators can never disagree.
        /// </summary>
        public static bool operator !=(TickRecord left, TickRecord right) =>
            !(left == right);

        /// <summary>
        /// Uses Equals, which compares the same six fields GetHashCode mixes, so records equal here
        /// always hash alike.
        /// </summary>
        public static bool operator ==(TickRecord left, TickRecord right) =>
            left.Equals(right);

        /// <inheritdoc />
        public override int GetHashCode() =>
            ((((EqualityComparer<int>.Default.GetHashCode(dateYmd) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(msFromMidnight)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(price)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(size)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(tradeId)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(exchange);

        /// <inheritdoc />
        public override bool Equals(object? obj) =>
            (obj is TickRecord ext) && Equals(ext);

        /// <inheritdoc />
        public bool Equals(TickRecord other) =>
            EqualityComparer<int>.Default.Equals(dateYmd, other.dateYmd) && EqualityComparer<int>.Default.Equals(msFromMidnight, other.msFromMidnight) && EqualityComparer<int>.Default.Equals(price, other.price) && EqualityComparer<long>.Default.Equals(size, other.size) && EqualityComparer<long>.Default.Equals(tradeId, other.tradeId) && EqualityComparer<int>.Default.Equals(exchange, other.exchange);

        /// <summary>
        /// The out-parameter order fixes positional unpacking, e.g. var (date, ms, price, size, id,
        /// exch) = record; reordering silently changes what every such caller receives.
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
