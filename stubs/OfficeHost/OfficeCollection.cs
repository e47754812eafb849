using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace OfficeHost
{
    /// <summary>An Office collection: 1-based Item(i) and indexer, Count, enumerable.</summary>
    public class OfficeCollection<T> : IEnumerable
    {
        private readonly List<T> _items = new List<T>();

        /// <summary>The items, for a host collection that adds or removes its own way.</summary>
        internal List<T> Items => _items;

        public int Count => _items.Count;

        /// <summary>Renamed so that the indexer and Office's Item method can both exist.</summary>
        [IndexerName("Index")]
        public T this[int index] => _items[index - 1];

        public T Item(int index) => _items[index - 1];

        public T Add(T item)
        {
            _items.Add(item);
            return item;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>Window handles: plain numbers, stable for the window's life and never zero.</summary>
    internal static class Hwnds
    {
        private static int _last = 0x10000;

        public static int Next() => _last += 0x10;
    }
}
