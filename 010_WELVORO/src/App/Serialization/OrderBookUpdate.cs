/*
 * Holds one immutable order book update: a first and last update ID, a timestamp, and bid and ask
 * lists of (Price, Quantity) pairs. The constructor, the init setters, Clone and Deconstruct all
 * read and write the same five private fields. Equals, GetHashCode and the == and != operators
 * compare the type tag and all five fields. The lists are compared through their own Equals, which
 * for arrays and List<T> means reference identity, so two updates with equal entries in separate
 * list instances are unequal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace App.Serialization;

internal sealed class OrderBookUpdate : IEquatable<OrderBookUpdate>
{
    /// <summary>
    /// Первый ID обновления.
    /// </summary>
    private readonly long firstId;

    /// <summary>
    /// Последний ID обновления.
    /// </summary>
    private readonly long lastId;

    /// <summary>
    /// Метка времени обновления.
    /// </summary>
    private readonly long timestamp;

    /// <summary>
    /// Список предложений на покупку в виде кортежей (Price, Quantity).
    /// </summary>
    private readonly IReadOnlyList<(decimal Price, decimal Quantity)> bids;

    /// <summary>
    /// Список предложений на продажу в виде кортежей (Price, Quantity).
    /// </summary>
    private readonly IReadOnlyList<(decimal Price, decimal Quantity)> asks;
    /// <summary>
    /// Stores the list references as given, with no copy and no null check, so later changes to a
    /// mutable list passed in show through Bids and Asks.
    /// </summary>
    public OrderBookUpdate(long FirstId, long LastId, long Timestamp, IReadOnlyList<(decimal Price, decimal Quantity)> Bids, IReadOnlyList<(decimal Price, decimal Quantity)> Asks)
    {
        firstId = FirstId;
        lastId = LastId;
        timestamp = Timestamp;
        bids = Bids;
        asks = Asks;
    }

    /// <summary>
    /// The class is sealed, so this is the same type for every instance; it only takes part in
    /// equality and the hash.
    /// </summary>
    private Type EqualityContract => typeof(OrderBookUpdate);
    /// <summary>
    /// Первый ID обновления.
    /// </summary>
    public long FirstId
    {
        get
        {
            return firstId;
        }
        // An init setter runs after the constructor, so an object initializer such as new
        // OrderBookUpdate(...) { LastId = 5 } replaces the constructor's value.
        init
        {
            firstId = value;
        }
    }
    /// <summary>
    /// Последний ID обновления.
    /// </summary>
    public long LastId
    {
        get
        {
            return lastId;
        }
        init
        {
            lastId = value;
        }
    }
    /// <summary>
    /// Метка времени обновления.
    /// </summary>
    public long Timestamp
    {
        get
        {
            return timestamp;
        }
        init
        {
            timestamp = value;
        }
    }
    /// <summary>
    /// Список предложений на покупку в виде кортежей (Price, Quantity).
    /// </summary>
    public IReadOnlyList<(decimal Price, decimal Quantity)> Bids
    {
        get
        {
            return bids;
        }
        init
        {
            bids = value;
        }
    }
    /// <summary>
    /// Список предложений на продажу в виде кортежей (Price, Quantity).
    /// </summary>
    public IReadOnlyList<(decimal Price, decimal Quantity)> Asks
    {
        get
        {
            return asks;
        }
        init
        {
            asks = value;
        }
    }

    /// <summary>
    /// Joins resource-table fragments, then the member text, then a space and a closing brace;
    /// PrintMembers always returns true, so the space is always added.
    /// </summary>
    public override string ToString()
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(global::Resources.StringTable.ResourceText193());
        stringBuilder.Append(global::Resources.StringTable.ResourceText129());
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly used up, instead of
        // overflowing while nested values are formatted.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(global::Resources.StringTable.ResourceText194());
        builder.Append(FirstId.ToString());
        builder.Append(global::Resources.StringTable.ResourceText195());
        builder.Append(LastId.ToString());
        builder.Append(global::Resources.StringTable.ResourceText184());
        builder.Append(Timestamp.ToString());
        builder.Append(global::Resources.StringTable.ResourceText196());
        // Appending the list as an object writes the list's own ToString text; for arrays and
        // List<T> that is the type name, not the entries.
        builder.Append((object)Bids);
        builder.Append(global::Resources.StringTable.ResourceText197());
        builder.Append((object)Asks);
        return true;
    }

    public static bool operator !=(OrderBookUpdate left, OrderBookUpdate right)
    {
        return !(left == right);
    }

    public static bool operator ==(OrderBookUpdate left, OrderBookUpdate right)
    {
        // Covers both operands being the same instance, including both being null, which gives
        // true.
        if ((object)left == (object)right)
        {
            return true;
        }
        // A null left operand with a non-null right one is unequal; this check keeps the Equals
        // call below from running on null.
        if ((object)left == null)
        {
            return false;
        }
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Uses the same six values as Equals, so equal updates get equal hashes; each step
        // multiplies the running value by -1521134295 and adds the next hash.
        return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(firstId)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(lastId)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(timestamp)) * -1521134295 + EqualityComparer<IReadOnlyList<(decimal Price, decimal Quantity)>>.Default.GetHashCode(bids)) * -1521134295 + EqualityComparer<IReadOnlyList<(decimal Price, decimal Quantity)>>.Default.GetHashCode(asks);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as OrderBookUpdate);
    }

    public bool Equals(OrderBookUpdate? other)
    {
        if ((object)this == (object?)other)
        {
            return true;
        }
        // A null other gives false; the lists go through the default comparer, so matching
        // contents alone do not make two updates equal.
        return (object?)other != null
            && EqualityContract == other.EqualityContract
            && EqualityComparer<long>.Default.Equals(firstId, other.firstId)
            && EqualityComparer<long>.Default.Equals(lastId, other.lastId)
            && EqualityComparer<long>.Default.Equals(timestamp, other.timestamp)
            && EqualityComparer<IReadOnlyList<(decimal Price, decimal Quantity)>>.Default.Equals(bids, other.bids)
            && EqualityComparer<IReadOnlyList<(decimal Price, decimal Quantity)>>.Default.Equals(asks, other.asks);
    }

    /// <summary>
    /// Создает копию текущего экземпляра.
    /// </summary>

    public OrderBookUpdate Clone()
    {
        // The copy shares the bid and ask lists with the original rather than copying them.
        return new OrderBookUpdate(this);
    }
    /// <summary>
    /// Копирует указанный экземпляр в новый экземпляр.
    /// </summary>
    /// <param name="original">Экземпляр для клонирования</param>

    private OrderBookUpdate(OrderBookUpdate original)
    {
        firstId = original.firstId;
        lastId = original.lastId;
        timestamp = original.timestamp;
        bids = original.bids;
        asks = original.asks;
    }

    /// <summary>
    /// Деконструкция обновления стакана по позиции.
    /// </summary>

    public void Deconstruct(out long FirstId, out long LastId, out long Timestamp, out IReadOnlyList<(decimal Price, decimal Quantity)> Bids, out IReadOnlyList<(decimal Price, decimal Quantity)> Asks)
    {
        // The out parameters follow the constructor's order, so var (first, last, time, bids,
        // asks) = update; unpacks an update.
        FirstId = this.FirstId;
        LastId = this.LastId;
        Timestamp = this.Timestamp;
        Bids = this.Bids;
        Asks = this.Asks;
    }
}
