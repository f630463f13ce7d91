/*
 * Defines three immutable market-data values: a trade print, a top-of-book quote, and a trading
 * session. Each has value equality, a matching hash code, text formatting and deconstruction.
 * Trade2 and TradingSession are sealed classes whose equality first checks an EqualityContract
 * type and then every property. Quote2 is a readonly struct that compares its properties directly.
 * ToString builds text from Resources.Messages labels via PrintMembers and ends with a closing
 * brace.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace Orders;

/// <summary>
/// Represents a single trade print (execution) from a market data source.
///
/// - Immutable snapshot: read-only properties with init-only setters.
/// - Uses DateTime (typically UTC) + decimal + long for determinism and database-friendly values.
/// - ExchangeCode is OPTIONAL because some feeds may not include it.
/// </summary>
internal sealed class Trade2 : IEquatable<Trade2>
{
    /// <summary>
    /// Stores each argument as given with no checks, so zero or negative sizes and a default
    /// timestamp are kept; ExchangeCode defaults to null.
    /// </summary>
    public Trade2(
        DateTime TimestampUtc,
        decimal Price,
        long Size,
        long TradeId,
        string? ExchangeCode = null)
    {
        this.TimestampUtc = TimestampUtc;
        this.Price = Price;
        this.Size = Size;
        this.TradeId = TradeId;
        this.ExchangeCode = ExchangeCode;
    }

    // Event timestamp (typically UTC for persistence + cross-system alignment)
    public DateTime TimestampUtc { get; init; }

    // Executed trade price
    public decimal Price { get; init; }

    // Executed trade size (shares)
    public long Size { get; init; }

    // Provider-assigned trade identifier (if available)
    public long TradeId { get; init; }

    // Exchange identifier code if available
    public string? ExchangeCode { get; init; }

    /// <summary>
    /// Always yields typeof(Trade2) because the class is sealed; Equals requires both sides to
    /// share it, and GetHashCode mixes its hash in first.
    /// </summary>
    private System.Type EqualityContract
    {
        get
        {
            return typeof(Trade2);
        }
    }

    /// <summary>
    /// Output order is type name, prefix, the member list from PrintMembers, a space, then the
    /// brace; PrintMembers always returns true, so the space is always added.
    /// </summary>
    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append(Resources.Messages.Trade2Name());
        builder.Append(Resources.Messages.ActivityIdentityPrefix());
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// EnsureSufficientExecutionStack throws InsufficientExecutionStackException when the stack is
    /// nearly exhausted. Values use parameterless ToString, so timestamps and prices follow the
    /// current thread culture. ExchangeCode is appended as an object, so a null code adds nothing
    /// after its label.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(Resources.Messages.TimestampUtcLabel());
        builder.Append(TimestampUtc.ToString());
        builder.Append(Resources.Messages.PriceLabel());
        builder.Append(Price.ToString());
        builder.Append(Resources.Messages.SizeLabel());
        builder.Append(Size.ToString());
        builder.Append(Resources.Messages.TradeIdLabel());
        builder.Append(TradeId.ToString());
        builder.Append(Resources.Messages.ExchangeCodeLabel());
        builder.Append((object?)ExchangeCode);
        return true;
    }

    public static bool operator !=(Trade2? left, Trade2? right)
    {
        return !(left == right);
    }

    /// <summary>
    /// The reference check makes two nulls equal; a null left with a non-null right is false;
    /// otherwise Equals handles a null right side.
    /// </summary>
    public static bool operator ==(Trade2? left, Trade2? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left is null)
        {
            return false;
        }

        return left.Equals(right);
    }

    /// <summary>
    /// Each step multiplies the running hash by -1521134295 and adds the next member's hash, in the
    /// same order that Equals compares them. A null ExchangeCode hashes to 0 through the default
    /// comparer; the ! only silences the nullable warning.
    /// </summary>
    public override int GetHashCode()
    {
        return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(TimestampUtc)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Price)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Size)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(TradeId)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(ExchangeCode!);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as Trade2);
    }

    /// <summary>
    /// Decimal equality is by value, so 1.0 and 1.00 match. DateTime equality compares ticks and
    /// ignores Kind, so a Utc and a Local value with the same ticks count as equal. ExchangeCode
    /// compares ordinally and case-sensitively.
    /// </summary>
    public bool Equals(Trade2? other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return other is not null
            && EqualityContract == other.EqualityContract
            && EqualityComparer<DateTime>.Default.Equals(TimestampUtc, other.TimestampUtc)
            && EqualityComparer<decimal>.Default.Equals(Price, other.Price)
            && EqualityComparer<long>.Default.Equals(Size, other.Size)
            && EqualityComparer<long>.Default.Equals(TradeId, other.TradeId)
            && EqualityComparer<string?>.Default.Equals(ExchangeCode, other.ExchangeCode);
    }

    /// <summary>
    /// The private copy constructor copies all five values into a new instance; the ExchangeCode
    /// string reference is shared, which is harmless because strings are immutable.
    /// </summary>
    public Trade2 Clone()
    {
        return new Trade2(this);
    }

    private Trade2(Trade2 original)
    {
        TimestampUtc = original.TimestampUtc;
        Price = original.Price;
        Size = original.Size;
        TradeId = original.TradeId;
        ExchangeCode = original.ExchangeCode;
    }

    /// <summary>
    /// Out parameters follow constructor order, so var (ts, price, size, id, code) = trade unpacks
    /// a print positionally.
    /// </summary>
    public void Deconstruct(out DateTime TimestampUtc, out decimal Price, out long Size, out long TradeId, out string? ExchangeCode)
    {
        TimestampUtc = this.TimestampUtc;
        Price = this.Price;
        Size = this.Size;
        TradeId = this.TradeId;
        ExchangeCode = this.ExchangeCode;
    }
}

/// <summary>
/// Represents a single top-of-book quote snapshot (best bid/ask) for an instrument.
///
/// - Immutable value type: read-only properties with init-only setters.
/// - Timestamp + prices + sizes are standard and database-friendly.
/// </summary>
internal readonly struct Quote2 : IEquatable<Quote2>
{
    /// <summary>
    /// No check that BidPrice is at or below AskPrice or that sizes are non-negative; a crossed or
    /// empty book is stored as given.
    /// </summary>
    public Quote2(
        DateTime TimestampUtc,
        decimal BidPrice,
        decimal AskPrice,
        long BidSize,
        long AskSize)
    {
        this.TimestampUtc = TimestampUtc;
        this.BidPrice = BidPrice;
        this.AskPrice = AskPrice;
        this.BidSize = BidSize;
        this.AskSize = AskSize;
    }

    // Event timestamp (typically UTC for persistence + cross-system alignment).
    public DateTime TimestampUtc { get; init; }

    // Best bid price.
    public decimal BidPrice { get; init; }

    // Best ask price.
    public decimal AskPrice { get; init; }

    // Best bid size (shares).
    public long BidSize { get; init; }

    // Best ask size (shares).
    public long AskSize { get; init; }

    /// <summary>
    /// Same layout as Trade2.ToString, with the quote's type name in front.
    /// </summary>
    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append(Resources.Messages.Quote2Name());
        builder.Append(Resources.Messages.ActivityIdentityPrefix());
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Unlike the class versions, this does not call EnsureSufficientExecutionStack; the five
    /// values use current-culture formatting.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(Resources.Messages.TimestampUtcLabel());
        builder.Append(TimestampUtc.ToString());
        builder.Append(Resources.Messages.BidPriceLabel());
        builder.Append(BidPrice.ToString());
        builder.Append(Resources.Messages.AskPriceLabel());
        builder.Append(AskPrice.ToString());
        builder.Append(Resources.Messages.BidSizeLabel());
        builder.Append(BidSize.ToString());
        builder.Append(Resources.Messages.AskSizeLabel());
        builder.Append(AskSize.ToString());
        return true;
    }

    public static bool operator !=(Quote2 left, Quote2 right)
    {
        return !(left == right);
    }

    /// <summary>
    /// No null handling is needed for a struct; this calls the typed Equals, so neither operand is
    /// boxed.
    /// </summary>
    public static bool operator ==(Quote2 left, Quote2 right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// There is no EqualityContract term, because a struct cannot be derived from; hashing starts
    /// with the timestamp and chains the same multiplier through all five fields.
    /// </summary>
    public override int GetHashCode()
    {
        return (((EqualityComparer<System.DateTime>.Default.GetHashCode(TimestampUtc) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(BidPrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(AskPrice)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(BidSize)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(AskSize);
    }

    /// <summary>
    /// Only a boxed Quote2 can match; null or any other type returns false, and the cast unboxes a
    /// copy before the typed comparison.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is Quote2)
        {
            return Equals((Quote2)obj);
        }

        return false;
    }

    /// <summary>
    /// Compares all five fields in declaration order and stops at the first mismatch; timestamps
    /// compare by ticks only, regardless of DateTime.Kind.
    /// </summary>
    public bool Equals(Quote2 other)
    {
        return EqualityComparer<System.DateTime>.Default.Equals(TimestampUtc, other.TimestampUtc)
            && EqualityComparer<decimal>.Default.Equals(BidPrice, other.BidPrice)
            && EqualityComparer<decimal>.Default.Equals(AskPrice, other.AskPrice)
            && EqualityComparer<long>.Default.Equals(BidSize, other.BidSize)
            && EqualityComparer<long>.Default.Equals(AskSize, other.AskSize);
    }

    public void Deconstruct(out DateTime TimestampUtc, out decimal BidPrice, out decimal AskPrice, out long BidSize, out long AskSize)
    {
        TimestampUtc = this.TimestampUtc;
        BidPrice = this.BidPrice;
        AskPrice = this.AskPrice;
        BidSize = this.BidSize;
        AskSize = this.AskSize;
    }
}

/// <summary>
/// Represents the regular trading hours of a market for a single trading date.
/// </summary>
internal sealed class TradingSession : IEquatable<TradingSession>
{
    /// <summary>
    /// Stores the values without checking that OpenUtc precedes CloseUtc or that they fall on Date,
    /// so an inverted or empty window is accepted.
    /// </summary>
    public TradingSession(
        DateOnly Date,
        DateTime OpenUtc,
        DateTime CloseUtc)
    {
        this.Date = Date;
        this.OpenUtc = OpenUtc;
        this.CloseUtc = CloseUtc;
    }

    // Trading calendar date (in the exchange/market's local trading date semantics).
    //   - Example: a trading day label such as 2026-01-17 for a given market.
    // - Prefer computing/serving this in a single canonical timezone (often market-local, not UTC).
    public DateOnly Date { get; init; }

    // Market-open boundary expressed in UTC.
    // - Useful for mapping "is market open at this timestamp?" checks and for robustly handling DST transitions.
    public DateTime OpenUtc { get; init; }

    // Market-close boundary expressed in UTC.
    // - Use half-open logic in checks: OpenUtc <= t < CloseUtc (avoids double-counting the boundary minute).
    public DateTime CloseUtc { get; init; }

    /// <summary>
    /// Always typeof(TradingSession) because the class is sealed; it is part of both equality and
    /// hashing.
    /// </summary>
    private System.Type EqualityContract
    {
        get
        {
            return typeof(TradingSession);
        }
    }

    /// <summary>
    /// Builds the same brace-closed layout as the other types, with the session name and prefix
    /// first.
    /// </summary>
    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append(Resources.Messages.TradingSessionName());
        builder.Append(Resources.Messages.ActivityIdentityPrefix());
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Date and both UTC boundaries use current-culture ToString, so the text varies with thread
    /// culture and is not a stable parse format.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(Resources.Messages.DateLabel());
        builder.Append(Date.ToString());
        builder.Append(Resources.Messages.OpenUtcLabel());
        builder.Append(OpenUtc.ToString());
        builder.Append(Resources.Messages.CloseUtcLabel());
        builder.Append(CloseUtc.ToString());
        return true;
    }

    public static bool operator !=(TradingSession? left, TradingSession? right)
    {
        return !(left == right);
    }

    /// <summary>
    /// Two null references are equal, a null left side is unequal to any instance, and other cases
    /// go to Equals.
    /// </summary>
    public static bool operator ==(TradingSession? left, TradingSession? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left is null)
        {
            return false;
        }

        return left.Equals(right);
    }

    /// <summary>
    /// Combines the contract, Date, OpenUtc and CloseUtc hashes in the same order Equals checks
    /// them.
    /// </summary>
    public override int GetHashCode()
    {
        return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<DateOnly>.Default.GetHashCode(Date)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(OpenUtc)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(CloseUtc);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as TradingSession);
    }

    /// <summary>
    /// Sessions match only when date and both boundaries are identical; the same date with a
    /// shifted close, such as an early close, is a different session.
    /// </summary>
    public bool Equals(TradingSession? other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return other is not null
            && EqualityContract == other.EqualityContract
            && EqualityComparer<DateOnly>.Default.Equals(Date, other.Date)
            && EqualityComparer<DateTime>.Default.Equals(OpenUtc, other.OpenUtc)
            && EqualityComparer<DateTime>.Default.Equals(CloseUtc, other.CloseUtc);
    }

    /// <summary>
    /// Returns a new instance with the same three values through the private copy constructor.
    /// </summary>
    public TradingSession Clone()
    {
        return new TradingSession(this);
    }

    private TradingSession(TradingSession original)
    {
        Date = original.Date;
        OpenUtc = original.OpenUtc;
        CloseUtc = original.CloseUtc;
    }

    /// <summary>
    /// Unpacks as var (date, open, close) = session, in constructor order.
    /// </summary>
    public void Deconstruct(out DateOnly Date, out DateTime OpenUtc, out DateTime CloseUtc)
    {
        Date = this.Date;
        OpenUtc = this.OpenUtc;
        CloseUtc = this.CloseUtc;
    }
}
