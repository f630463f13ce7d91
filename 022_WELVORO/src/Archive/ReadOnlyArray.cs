/*
 * Two read-only list types that expose either a wrapped array or a single captured value through
 * IReadOnlyList<T>, IList<T> and the non-generic IList. Every member is implemented explicitly, so
 * it is reachable only through one of those interfaces, never on the class itself. Reads go to the
 * array or compare against the one item, and every mutating member throws NotSupportedException.
 * ReadOnlyArray keeps the array reference it was given, so later writes to that array by another
 * holder show through the wrapper.
 */
using System.Collections;

namespace Archive;

/// <summary>Read-only wrapper around materialized arrays to avoid repeated ToList() snapshots.</summary>
internal sealed class ReadOnlyArray<T>(T[] items) : IReadOnlyList<T>, IList<T>, IList
{
    /// <summary>
    /// The non-generic enumerator comes straight from the array.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    int ICollection.Count => items.Length;
    bool ICollection.IsSynchronized => false;
    /// <summary>
    /// SyncRoot is the wrapper itself, so locking it does not lock the underlying array.
    /// </summary>
    object ICollection.SyncRoot => this;
    void ICollection.CopyTo(Array array, int index) => items.CopyTo(array, index);
    /// <summary>
    /// The setter throws even though the backing array is writable, which keeps writes off this
    /// path; an out-of-range get throws from the array access.
    /// </summary>
    object? IList.this[int index] { get => items[index]; set => throw new NotSupportedException(); }
    bool IList.IsFixedSize => true;
    bool IList.IsReadOnly => true;
    int IList.Add(object? value) => throw new NotSupportedException();
    void IList.Clear() => throw new NotSupportedException();
    /// <summary>
    /// Contains and IndexOf go to the array's own non-generic IList implementation.
    /// </summary>
    bool IList.Contains(object? value) => ((IList)items).Contains(value);
    int IList.IndexOf(object? value) => ((IList)items).IndexOf(value);
    void IList.Insert(int index, object? value) => throw new NotSupportedException();
    void IList.Remove(object? value) => throw new NotSupportedException();
    void IList.RemoveAt(int index) => throw new NotSupportedException();
    IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    int IReadOnlyCollection<T>.Count => items.Length;
    T IReadOnlyList<T>.this[int index] => items[index];
    int ICollection<T>.Count => items.Length;
    bool ICollection<T>.IsReadOnly => true;
    void ICollection<T>.Add(T item) => throw new NotSupportedException();
    void ICollection<T>.Clear() => throw new NotSupportedException();
    bool ICollection<T>.Contains(T item) => ((ICollection<T>)items).Contains(item);
    void ICollection<T>.CopyTo(T[] array, int arrayIndex) => ((ICollection<T>)items).CopyTo(array, arrayIndex);
    bool ICollection<T>.Remove(T item) => throw new NotSupportedException();
    T IList<T>.this[int index] { get => items[index]; set => throw new NotSupportedException(); }
    int IList<T>.IndexOf(T item) => ((IList<T>)items).IndexOf(item);
    void IList<T>.Insert(int index, T item) => throw new NotSupportedException();
    void IList<T>.RemoveAt(int index) => throw new NotSupportedException();
}

/// <summary>Singleton IReadOnlyList to avoid List allocation.</summary>
internal sealed class SingleItemList<T>(T item) : IReadOnlyList<T>, IList<T>, IList
{
    IEnumerator IEnumerable.GetEnumerator() => new SingleItemEnumerator(item);
    int ICollection.Count => 1;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => this;
    /// <summary>
    /// Only the one value is written, at the given index; SetValue checks the index and the element
    /// type of the target array at run time.
    /// </summary>
    void ICollection.CopyTo(Array array, int index) => array.SetValue(item, index);
    /// <summary>
    /// Only index 0 is valid; any other index throws IndexOutOfRangeException.
    /// </summary>
    object? IList.this[int index] { get => index == 0 ? item : throw new IndexOutOfRangeException(); set => throw new NotSupportedException(); }
    bool IList.IsFixedSize => true;
    bool IList.IsReadOnly => true;
    int IList.Add(object? value) => throw new NotSupportedException();
    void IList.Clear() => throw new NotSupportedException();
    /// <summary>
    /// The argument is cast to T before comparing, so a value that is not a T throws
    /// InvalidCastException.
    /// </summary>
    bool IList.Contains(object? value) => EqualityComparer<T>.Default.Equals(item, (T)value!);
    int IList.IndexOf(object? value) => EqualityComparer<T>.Default.Equals(item, (T)value!) ? 0 : -1;
    void IList.Insert(int index, object? value) => throw new NotSupportedException();
    void IList.Remove(object? value) => throw new NotSupportedException();
    void IList.RemoveAt(int index) => throw new NotSupportedException();
    /// <summary>
    /// Each call creates a fresh enumerator, so concurrent or repeated enumerations do not share
    /// position.
    /// </summary>
    IEnumerator<T> IEnumerable<T>.GetEnumerator() => new SingleItemEnumerator(item);
    int IReadOnlyCollection<T>.Count => 1;
    T IReadOnlyList<T>.this[int index] => index == 0 ? item : throw new IndexOutOfRangeException();
    int ICollection<T>.Count => 1;
    bool ICollection<T>.IsReadOnly => true;
    void ICollection<T>.Add(T value) => throw new NotSupportedException();
    void ICollection<T>.Clear() => throw new NotSupportedException();
    bool ICollection<T>.Contains(T value) => EqualityComparer<T>.Default.Equals(item, value);
    /// <summary>
    /// Only array[arrayIndex] is written; an index at or past the end of the array throws from the
    /// array access.
    /// </summary>
    void ICollection<T>.CopyTo(T[] array, int arrayIndex) => array[arrayIndex] = item;
    bool ICollection<T>.Remove(T value) => throw new NotSupportedException();
    T IList<T>.this[int index] { get => index == 0 ? item : throw new IndexOutOfRangeException(); set => throw new NotSupportedException(); }
    int IList<T>.IndexOf(T value) => EqualityComparer<T>.Default.Equals(item, value) ? 0 : -1;
    void IList<T>.Insert(int index, T value) => throw new NotSupportedException();
    void IList<T>.RemoveAt(int index) => throw new NotSupportedException();

    /// <summary>
    /// Yields the item exactly once, tracking progress with a single flag.
    /// </summary>
    private sealed class SingleItemEnumerator : IEnumerator<T>
    {
        private readonly T _item;
        private bool _done;

        public SingleItemEnumerator(T item) => _item = item;

        /// <summary>
        /// Current returns the item whatever the position, including before the first MoveNext and
        /// after the end.
        /// </summary>
        object? IEnumerator.Current => _item;
        T IEnumerator<T>.Current => _item;

        /// <summary>
        /// The first call sets _done and returns true and any later call returns false, so a
        /// foreach over the list runs its body once.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            if (_done) return false;
            _done = true;
            return true;
        }

        /// <summary>
        /// Clearing the flag lets the next MoveNext yield the item again.
        /// </summary>
        void IEnumerator.Reset() => _done = false;
        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        void IDisposable.Dispose() { }
    }
}
