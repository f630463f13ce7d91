// Stand-in for Medallion's PriorityQueue, which NuGet does not serve: a binary min-heap ordered by
// the items' own comparison, with the members the matching engine market calls.
namespace Medallion.Collections;

/// <summary>Queue that always hands out its smallest item first.</summary>
public class PriorityQueue<T>
{
    private readonly List<T> _heap;
    private readonly IComparer<T> _comparer;

    public PriorityQueue(int initialCapacity) : this(initialCapacity, Comparer<T>.Default) { }

    public PriorityQueue(int initialCapacity, IComparer<T> comparer)
    {
        _heap = new List<T>(initialCapacity);
        _comparer = comparer;
    }

    public int Count => _heap.Count;

    public void Enqueue(T item)
    {
        _heap.Add(item);
        SiftUp(_heap.Count - 1);
    }

    public T Peek() => _heap.Count > 0 ? _heap[0] : throw new InvalidOperationException("The queue is empty");

    public T Dequeue()
    {
        T top = Peek();
        RemoveAt(0);
        return top;
    }

    /// <summary>Removes one item equal to the given one; false when none is queued.</summary>
    public bool Remove(T item)
    {
        int index = _heap.IndexOf(item);
        if (index < 0) return false;
        RemoveAt(index);
        return true;
    }

    private void RemoveAt(int index)
    {
        int last = _heap.Count - 1;
        _heap[index] = _heap[last];
        _heap.RemoveAt(last);
        if (index < _heap.Count)
        {
            SiftUp(index);
            SiftDown(index);
        }
    }

    private void SiftUp(int index)
    {
        while (index > 0)
        {
            int parent = (index - 1) / 2;
            if (_comparer.Compare(_heap[index], _heap[parent]) >= 0) break;
            (_heap[index], _heap[parent]) = (_heap[parent], _heap[index]);
            index = parent;
        }
    }

    private void SiftDown(int index)
    {
        while (true)
        {
            int smallest = index;
            int left = 2 * index + 1, right = left + 1;
            if (left < _heap.Count && _comparer.Compare(_heap[left], _heap[smallest]) < 0) smallest = left;
            if (right < _heap.Count && _comparer.Compare(_heap[right], _heap[smallest]) < 0) smallest = right;
            if (smallest == index) return;
            (_heap[index], _heap[smallest]) = (_heap[smallest], _heap[index]);
            index = smallest;
        }
    }
}
