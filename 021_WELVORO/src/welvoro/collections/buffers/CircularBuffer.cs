using System;
using System.Collections;
using System.Collections.Generic;

namespace welvoro.collections.buffers
{
    /// <summary>
    /// Keeps the last maxSize items added, oldest first; adding to a full buffer drops the oldest.
    /// </summary>
    public class CircularBuffer<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        private int _start;
        private int _count;

        public CircularBuffer(int maxSize)
        {
            _items = new T[Math.Max(1, maxSize)];
        }

        public int Length => _count;

        /// <summary>The newest item, or the default when empty.</summary>
        public T LastT => _count == 0 ? default : this[_count - 1];

        /// <summary>Index 0 is the oldest item kept.</summary>
        public T this[int index] => _items[(_start + index) % _items.Length];

        public virtual void Add(T item)
        {
            if (_count < _items.Length)
            {
                _items[(_start + _count) % _items.Length] = item;
                _count++;
            }
            else
            {
                _items[_start] = item;
                _start = (_start + 1) % _items.Length;
            }
        }

        public virtual void Clear()
        {
            _start = 0;
            _count = 0;
        }

        public T getLastT() => LastT;
        public int getLength() => _count;
        public int getMaxSize() => _items.Length;
        public bool isFull() => _count == _items.Length;

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < _count; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
