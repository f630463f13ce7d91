// Stand-in for the C5 collection library, which NuGet does not serve: a sorted dictionary with the
// members the simulation's order books and passive orders call, written from those callers.
namespace C5;

/// <summary>A key and its value, as a sorted dictionary enumerates them.</summary>
public struct KeyValuePair<K, V>
{
    public K Key;
    public V Value;

    public KeyValuePair(K key, V value)
    {
        Key = key;
        Value = value;
    }
}

/// <summary>An enumerable that can be walked in the other direction.</summary>
public interface IDirectedEnumerable<T> : IEnumerable<T>
{
    IDirectedEnumerable<T> Backwards();
}

/// <summary>A sorted collection of items.</summary>
public interface ISorted<T> : IDirectedEnumerable<T>
{
    int Count { get; }
    bool IsEmpty { get; }
    T FindMin();
    T FindMax();
}

/// <summary>Thrown when a key is added twice.</summary>
public class DuplicateNotAllowedException : Exception
{
    public DuplicateNotAllowedException(string message) : base(message) { }
}

/// <summary>Dictionary whose keys are kept in ascending order.</summary>
public class TreeDictionary<K, V> : IDirectedEnumerable<KeyValuePair<K, V>>
{
    private readonly SortedList<K, V> _map;

    public TreeDictionary() : this(Comparer<K>.Default) { }

    public TreeDictionary(IComparer<K> comparer)
    {
        _map = new SortedList<K, V>(comparer);
    }

    public int Count => _map.Count;
    public bool IsEmpty => _map.Count == 0;
    public ISorted<K> Keys => new SortedView<K>(_map.Keys.ToList());
    public IEnumerable<V> Values => _map.Values;

    /// <summary>Reading a missing key throws; writing adds or replaces.</summary>
    public V this[K key]
    {
        get => _map.TryGetValue(key, out var value) ? value : throw new KeyNotFoundException(key?.ToString());
        set => _map[key] = value;
    }

    public void Add(K key, V value)
    {
        if (!_map.TryAdd(key, value))
        {
            throw new DuplicateNotAllowedException("Key " + key + " already in dictionary");
        }
    }

    public void AddAll(IEnumerable<KeyValuePair<K, V>> pairs)
    {
        foreach (var pair in pairs.ToList()) Add(pair.Key, pair.Value);
    }

    public bool Contains(K key) => _map.ContainsKey(key);
    public bool Find(K key, out V value) => _map.TryGetValue(key, out value);
    public bool Remove(K key) => _map.Remove(key);
    public bool Remove(K key, out V value) => _map.Remove(key, out value);
    public void Clear() => _map.Clear();

    /// <summary>Replaces the value of a present key; false when the key is absent.</summary>
    public bool Update(K key, V value)
    {
        if (!_map.ContainsKey(key)) return false;
        _map[key] = value;
        return true;
    }

    /// <summary>Sets the value; true and the former value when the key was already present.</summary>
    public bool UpdateOrAdd(K key, V value, out V oldValue)
    {
        bool found = _map.TryGetValue(key, out oldValue);
        _map[key] = value;
        return found;
    }

    /// <summary>Removes every key at or above bot.</summary>
    public void RemoveRangeFrom(K bot)
    {
        int from = FirstAtOrAbove(bot);
        while (_map.Count > from) _map.RemoveAt(_map.Count - 1);
    }

    /// <summary>Removes every key below top.</summary>
    public void RemoveRangeTo(K top)
    {
        int count = FirstAtOrAbove(top);
        for (int i = 0; i < count; i++) _map.RemoveAt(0);
    }

    /// <summary>The pairs whose keys are at or above bot, ascending.</summary>
    public IDirectedEnumerable<KeyValuePair<K, V>> RangeFrom(K bot) => Slice(FirstAtOrAbove(bot), _map.Count);

    /// <summary>The pairs whose keys are below top, ascending.</summary>
    public IDirectedEnumerable<KeyValuePair<K, V>> RangeTo(K top) => Slice(0, FirstAtOrAbove(top));

    public KeyValuePair<K, V> FindMin() => _map.Count > 0 ? PairAt(0) : throw new InvalidOperationException("Empty dictionary");
    public KeyValuePair<K, V> FindMax() => _map.Count > 0 ? PairAt(_map.Count - 1) : throw new InvalidOperationException("Empty dictionary");

    /// <summary>The pair with the greatest key below the given one.</summary>
    public bool TryPredecessor(K key, out KeyValuePair<K, V> pair)
    {
        int index = FirstAtOrAbove(key) - 1;
        pair = index >= 0 ? PairAt(index) : default;
        return index >= 0;
    }

    /// <summary>The pair with the least key above the given one.</summary>
    public bool TrySuccessor(K key, out KeyValuePair<K, V> pair)
    {
        int index = FirstAtOrAbove(key);
        if (index < _map.Count && _map.Comparer.Compare(_map.Keys[index], key) == 0) index++;
        pair = index < _map.Count ? PairAt(index) : default;
        return index < _map.Count;
    }

    public IDirectedEnumerable<KeyValuePair<K, V>> Backwards() => Slice(0, _map.Count).Backwards();

    /// <summary>Index of the first key not below the given one, by binary search.</summary>
    private int FirstAtOrAbove(K key)
    {
        int lo = 0, hi = _map.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_map.Comparer.Compare(_map.Keys[mid], key) < 0) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    private KeyValuePair<K, V> PairAt(int index) => new KeyValuePair<K, V>(_map.Keys[index], _map.Values[index]);

    private SortedView<KeyValuePair<K, V>> Slice(int from, int to)
    {
        var items = new List<KeyValuePair<K, V>>(Math.Max(0, to - from));
        for (int i = from; i < to; i++) items.Add(PairAt(i));
        return new SortedView<KeyValuePair<K, V>>(items);
    }

    public IEnumerator<KeyValuePair<K, V>> GetEnumerator() => Slice(0, _map.Count).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A snapshot of items in order, walked either way.</summary>
internal class SortedView<T> : ISorted<T>
{
    private readonly List<T> _items;

    public SortedView(List<T> items) { _items = items; }

    public int Count => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public T FindMin() => _items[0];
    public T FindMax() => _items[^1];
    public IDirectedEnumerable<T> Backwards() => new SortedView<T>(Enumerable.Reverse(_items).ToList());
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
