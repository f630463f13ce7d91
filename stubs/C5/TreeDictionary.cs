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
    private readonly SortedDictionary<K, V> _map;

    public TreeDictionary() : this(Comparer<K>.Default) { }

    public TreeDictionary(IComparer<K> comparer)
    {
        _map = new SortedDictionary<K, V>(comparer);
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
    public void RemoveRangeFrom(K bot) => RemoveWhere(k => _map.Comparer.Compare(k, bot) >= 0);

    /// <summary>Removes every key below top.</summary>
    public void RemoveRangeTo(K top) => RemoveWhere(k => _map.Comparer.Compare(k, top) < 0);

    private void RemoveWhere(Func<K, bool> match)
    {
        foreach (var key in _map.Keys.Where(match).ToList()) _map.Remove(key);
    }

    public KeyValuePair<K, V> FindMin() => Pairs().First();
    public KeyValuePair<K, V> FindMax() => Pairs().Last();

    public IDirectedEnumerable<KeyValuePair<K, V>> Backwards() => new SortedView<KeyValuePair<K, V>>(Pairs().Reverse().ToList());

    private IEnumerable<KeyValuePair<K, V>> Pairs() => _map.Select(p => new KeyValuePair<K, V>(p.Key, p.Value));

    public IEnumerator<KeyValuePair<K, V>> GetEnumerator() => Pairs().GetEnumerator();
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
