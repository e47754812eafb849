using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace OfficeHost
{
    /// <summary>An Office collection: 1-based Item(i) and indexer, Count, enumerable.</summary>
    public class OfficeCollection<T> : IEnumerable
    {
        /// <summary>For collections whose host inserts, moves and removes items.</summary>
        protected readonly List<T> Items = new List<T>();

        public int Count => Items.Count;

        /// <summary>Renamed so that the indexer and Office's Item method can both exist.</summary>
        [IndexerName("Index")]
        public T this[int index] => Items[index - 1];

        public T Item(int index) => Items[index - 1];

        public T Add(T item)
        {
            Items.Add(item);
            return item;
        }

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>Window handles: plain numbers, stable for the window's life and never zero.</summary>
    internal static class Hwnds
    {
        private static int _last = 0x10000;

        public static int Next() => _last += 0x10;
    }
}
