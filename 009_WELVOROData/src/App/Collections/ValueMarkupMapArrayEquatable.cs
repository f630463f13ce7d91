/*
 * Provides small immutable helpers: a three-part key whose equality and hash come from its parts,
 * a read-only list view over an array, and a list that holds exactly one item. Both list types
 * implement the generic, read-only and non-generic list interfaces explicitly, so their members
 * are reached only through an interface. Every mutating member throws NotSupportedException. Reads
 * on the array view pass straight to the wrapped array, while the one-item list answers from its
 * single captured value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Text;

namespace App.Collections;

/// <summary>
/// Two keys are equal when all three parts are equal under their default comparers, and equal keys
/// give equal hashes, so instances behave as value keys in hashed collections.
/// </summary>
internal sealed class RangeKey<T0, TDataBasis, TRanges>(T0 version, TDataBasis dataBasis, TRanges ranges)
{
    public T0 version { get; } = version;

    public TDataBasis dataBasis { get; } = dataBasis;

    public TRanges ranges { get; } = ranges;

    public override bool Equals(object value)
    {
        var other = value as RangeKey<T0, TDataBasis, TRanges>;
        // A null argument or an object of another type becomes null through the cast and so gives
        // false; parts that are both null compare equal through the default comparers.
        return (object)this == other ||
               other != null && EqualityComparer<T0>.Default.Equals(version, other.version) &&
               EqualityComparer<TDataBasis>.Default.Equals(dataBasis, other.dataBasis) &&
               EqualityComparer<TRanges>.Default.Equals(ranges, other.ranges);
    }

    /// <summary>
    /// Folds each part's hash in order by multiplying the running value and adding the next hash;
    /// unchecked lets the arithmetic wrap instead of throwing on overflow.
    /// </summary>
    public override int GetHashCode() =>
        unchecked(((-1748948076 * -1521134295 + EqualityComparer<T0>.Default.GetHashCode(version)) * -1521134295 +
                   EqualityComparer<TDataBasis>.Default.GetHashCode(dataBasis)) * -1521134295 +
                  EqualityComparer<TRanges>.Default.GetHashCode(ranges));

    /// <summary>
    /// Null parts are passed as null arguments, which string.Format renders as empty text.
    /// </summary>
    public override string ToString() =>
        string.Format((IFormatProvider)null, StringTable.Literal0(),
            version != null ? version.ToString() : null,
            dataBasis != null ? dataBasis.ToString() : null,
            ranges != null ? ranges.ToString() : null);
}

/// <summary>
/// Keeps the array reference given to the constructor, so later writes to that array show through
/// this view.
/// </summary>
internal sealed class ReadOnlyArrayList<T0>(T0[] items) :
    IReadOnlyList<T0>, IList<T0>, IList {
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

    int ICollection.Count => items.Length;

    bool ICollection.IsSynchronized => false;

    object ICollection.SyncRoot => this;

    /// <summary>
    /// Out-of-range indexes and unsuitable target arrays raise whatever the array's own members
    /// throw.
    /// </summary>
    void ICollection.CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);

    object IList.this[int index] {
        get => items[index];
        set => throw new NotSupportedException();
    }

    bool IList.IsFixedSize => true;

    bool IList.IsReadOnly => true;

    int IList.Add(object value) => throw new NotSupportedException();

    void IList.Clear() => throw new NotSupportedException();

    bool IList.Contains(object value) => ((IList)items).Contains(value);

    int IList.IndexOf(object value) => ((IList)items).IndexOf(value);

    void IList.Insert(int index, object value) => throw new NotSupportedException();

    void IList.Remove(object value) => throw new NotSupportedException();

    void IList.RemoveAt(int index) => throw new NotSupportedException();

    IEnumerator<T0> IEnumerable<T0>.GetEnumerator() => ((IEnumerable<T0>)items).GetEnumerator();

    int IReadOnlyCollection<T0>.Count => items.Length;

    T0 IReadOnlyList<T0>.this[int index] => items[index];

    int ICollection<T0>.Count => items.Length;

    bool ICollection<T0>.IsReadOnly => true;

    void ICollection<T0>.Add(T0 item) => throw new NotSupportedException();

    void ICollection<T0>.Clear() => throw new NotSupportedException();

    bool ICollection<T0>.Contains(T0 item) => ((ICollection<T0>)items).Contains(item);

    void ICollection<T0>.CopyTo(T0[] array, int arrayIndex) => ((ICollection<T0>)items).CopyTo(array, arrayIndex);

    bool ICollection<T0>.Remove(T0 item) => throw new NotSupportedException();

    T0 IList<T0>.this[int index] {
        get => items[index];
        set => throw new NotSupportedException();
    }

    int IList<T0>.IndexOf(T0 item) => ((IList<T0>)items).IndexOf(item);

    void IList<T0>.Insert(int index, T0 item) => throw new NotSupportedException();

    void IList<T0>.RemoveAt(int index) => throw new NotSupportedException();
}

internal sealed class SingleItemList<T0>(T0 item) :
    IReadOnlyList<T0>, IList<T0>, IList
{
    /// <summary>
    /// Each call creates a fresh enumerator, so separate loops do not share a position.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator() => new SingleItemEnumerator(item);

    int ICollection.Count => 1;

    bool ICollection.IsSynchronized => false;

    object ICollection.SyncRoot => this;

    /// <summary>
    /// Writes only the one item at index; Array.SetValue does the bounds and element-type checks.
    /// </summary>
    void ICollection.CopyTo(Array array, int index) => array.SetValue(item, index);

    object IList.this[int index] {
        // Only index 0 exists; any other index throws IndexOutOfRangeException rather than
        // ArgumentOutOfRangeException.
        get => index switch {
            0 => item,
            _ => throw new IndexOutOfRangeException()
        };
        set => throw new NotSupportedException();
    }

    bool IList.IsFixedSize => true;

    bool IList.IsReadOnly => true;

    int IList.Add(object value) => throw new NotSupportedException();

    void IList.Clear() => throw new NotSupportedException();

    /// <summary>
    /// The object is cast to T0 before comparing, so a value of another type throws
    /// InvalidCastException instead of returning false.
    /// </summary>
    bool IList.Contains(object value) => EqualityComparer<T0>.Default.Equals(item, (T0)value);

    int IList.IndexOf(object value) =>
        EqualityComparer<T0>.Default.Equals(item, (T0)value) ? 0 : -1;

    void IList.Insert(int index, object value) => throw new NotSupportedException();

    void IList.Remove(object value) => throw new NotSupportedException();

    void IList.RemoveAt(int index) => throw new NotSupportedException();

    IEnumerator<T0> IEnumerable<T0>.GetEnumerator() => new SingleItemEnumerator(item);

    int IReadOnlyCollection<T0>.Count => 1;

    T0 IReadOnlyList<T0>.this[int index] =>
        index switch {
            0 => item,
            _ => throw new IndexOutOfRangeException()
        };

    int ICollection<T0>.Count => 1;

    bool ICollection<T0>.IsReadOnly => true;

    void ICollection<T0>.Add(T0 value) => throw new NotSupportedException();

    void ICollection<T0>.Clear() => throw new NotSupportedException();

    bool ICollection<T0>.Contains(T0 value) => EqualityComparer<T0>.Default.Equals(item, value);

    /// <summary>
    /// Fills a single slot; an arrayIndex past the end throws from the array access.
    /// </summary>
    void ICollection<T0>.CopyTo(T0[] array, int arrayIndex) => array[arrayIndex] = item;

    bool ICollection<T0>.Remove(T0 value) => throw new NotSupportedException();

    T0 IList<T0>.this[int index] {
        get => index switch {
            0 => item,
            _ => throw new IndexOutOfRangeException()
        };
        set => throw new NotSupportedException();
    }

    int IList<T0>.IndexOf(T0 value) => EqualityComparer<T0>.Default.Equals(item, value) ? 0 : -1;

    void IList<T0>.Insert(int index, T0 value) => throw new NotSupportedException();

    void IList<T0>.RemoveAt(int index) => throw new NotSupportedException();

    /// <summary>
    /// Current returns the item at every point, even before the first MoveNext or after the last.
    /// </summary>
    private sealed class SingleItemEnumerator(T0 current) : IEnumerator<T0>, IEnumerator, IDisposable {
        private bool moved;

        object IEnumerator.Current => current;

        T0 IEnumerator<T0>.Current => current;

        /// <summary>
        /// The first call reports the one element and sets the flag; every later call returns false
        /// until Reset clears it.
        /// </summary>
        bool IEnumerator.MoveNext() {
            if (!moved) {
                moved = true;
                return true;
            }

            return false;
        }

        void IEnumerator.Reset() => moved = false;

        void IDisposable.Dispose() {
        }
    }
}
