using System.Collections;

namespace Archive;

/// <summary>Read-only wrapper around materialized arrays to avoid repeated ToList() snapshots.</summary>
internal sealed class ReadOnlyArray<T0>(T0[] items) : IReadOnlyList<T0>, IList<T0>, IList
{
    /// <summary>
    /// The array is held by reference, not copied, so later writes to it by its owner show through
    /// this wrapper; only the wrapper's own mutators are blocked.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    int ICollection.Count => items.Length;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => this;
    void ICollection.CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
    /// <summary>
    /// Every mutating member throws NotSupportedException, and IsFixedSize and IsReadOnly report
    /// true, so callers that check these flags can skip writes.
    /// </summary>
    object? IList.this[int index] { get => items[index]; set => throw new NotSupportedException(); }
    bool IList.IsFixedSize => true;
    bool IList.IsReadOnly => true;
    int IList.Add(object? value) => throw new NotSupportedException();
    void IList.Clear() => throw new NotSupportedException();
    bool IList.Contains(object? value) => ((IList)items).Contains(value);
    int IList.IndexOf(object? value) => ((IList)items).IndexOf(value);
    void IList.Insert(int index, object? value) => throw new NotSupportedException();
    void IList.Remove(object? value) => throw new NotSupportedException();
    void IList.RemoveAt(int index) => throw new NotSupportedException();
    IEnumerator<T0> IEnumerable<T0>.GetEnumerator() => ((IEnumerable<T0>)items).GetEnumerator();
    int IReadOnlyCollection<T0>.Count => items.Length;
    /// <summary>
    /// An out-of-range index throws the array's own IndexOutOfRangeException.
    /// </summary>
    T0 IReadOnlyList<T0>.this[int index] => items[index];
    int ICollection<T0>.Count => items.Length;
    bool ICollection<T0>.IsReadOnly => true;
    void ICollection<T0>.Add(T0 item) => throw new NotSupportedException();
    void ICollection<T0>.Clear() => throw new NotSupportedException();
    bool ICollection<T0>.Contains(T0 item) => ((ICollection<T0>)items).Contains(item);
    void ICollection<T0>.CopyTo(T0[] array, int arrayIndex) => ((ICollection<T0>)items).CopyTo(array, arrayIndex);
    bool ICollection<T0>.Remove(T0 item) => throw new NotSupportedException();
    T0 IList<T0>.this[int index] { get => items[index]; set => throw new NotSupportedException(); }
    int IList<T0>.IndexOf(T0 item) => ((IList<T0>)items).IndexOf(item);
    void IList<T0>.Insert(int index, T0 item) => throw new NotSupportedException();
    void IList<T0>.RemoveAt(int index) => throw new NotSupportedException();
}

/// <summary>Singleton IReadOnlyList to avoid List allocation.</summary>
internal sealed class SingleItemList<T0>(T0 item) : IReadOnlyList<T0>, IList<T0>, IList
{
    /// <summary>
    /// Each call builds a fresh enumerator, so separate enumerations never share the done flag.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator() => new SingleItemEnumerator(item);
    int ICollection.Count => 1;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => this;
    /// <summary>
    /// SetValue throws if the item does not fit the target array's element type or the index is
    /// outside the array.
    /// </summary>
    void ICollection.CopyTo(Array array, int index) => array.SetValue(item, index);
    object? IList.this[int index] { get => index == 0 ? item : throw new IndexOutOfRangeException(); set => throw new NotSupportedException(); }
    bool IList.IsFixedSize => true;
    bool IList.IsReadOnly => true;
    int IList.Add(object? value) => throw new NotSupportedException();
    void IList.Clear() => throw new NotSupportedException();
    bool IList.Contains(object? value) => EqualityComparer<T0>.Default.Equals(item, (T0)value!);
    int IList.IndexOf(object? value) => EqualityComparer<T0>.Default.Equals(item, (T0)value!) ? 0 : -1;
    void IList.Insert(int index, object? value) => throw new NotSupportedException();
    void IList.Remove(object? value) => throw new NotSupportedException();
    void IList.RemoveAt(int index) => throw new NotSupportedException();
    IEnumerator<T0> IEnumerable<T0>.GetEnumerator() => new SingleItemEnumerator(item);
    int IReadOnlyCollection<T0>.Count => 1;
    /// <summary>
    /// Only index 0 is valid; any other index, including a negative one, throws
    /// IndexOutOfRangeException.
    /// </summary>
    T0 IReadOnlyList<T0>.this[int index] => index == 0 ? item : throw new IndexOutOfRangeException();
    int ICollection<T0>.Count => 1;
    bool ICollection<T0>.IsReadOnly => true;
    void ICollection<T0>.Add(T0 value) => throw new NotSupportedException();
    void ICollection<T0>.Clear() => throw new NotSupportedException();
    bool ICollection<T0>.Contains(T0 value) => EqualityComparer<T0>.Default.Equals(item, value);
    /// <summary>
    /// Writes exactly one slot; an arrayIndex outside the array throws IndexOutOfRangeException.
    /// </summary>
    void ICollection<T0>.CopyTo(T0[] array, int arrayIndex) => array[arrayIndex] = item;
    bool ICollection<T0>.Remove(T0 value) => throw new NotSupportedException();
    T0 IList<T0>.this[int index] { get => index == 0 ? item : throw new IndexOutOfRangeException(); set => throw new NotSupportedException(); }
    int IList<T0>.IndexOf(T0 value) => EqualityComparer<T0>.Default.Equals(item, value) ? 0 : -1;
    void IList<T0>.Insert(int index, T0 value) => throw new NotSupportedException();
    void IList<T0>.RemoveAt(int index) => throw new NotSupportedException();

    private sealed class SingleItemEnumerator : IEnumerator<T0>
    {
        private readonly T0 _item;
        private bool _done;

        public SingleItemEnumerator(T0 item) => _item = item;

        /// <summary>
        /// Current returns the item even before MoveNext or after the end, because it never looks
        /// at the done flag.
        /// </summary>
        object? IEnumerator.Current => _item;
        T0 IEnumerator<T0>.Current => _item;

        /// <summary>
        /// Returns true exactly once, then false until Reset clears the flag.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            if (_done) return false;
            _done = true;
            return true;
        }

        void IEnumerator.Reset() => _done = false;
        /// <summary>
        /// Holds no resources, so disposal does nothing.
        /// </summary>
        void IDisposable.Dispose() { }
    }
}
