/*
 * A dictionary whose every call holds SyncLock. Subclasses take the same lock around their own
 * work on Table, and may override Add, Remove and Clear.
 */
using System.Collections.Generic;

namespace ELRONEX.Core.Containers
{
    public class ThreadSafeDictionary<TKey, TValue>
    {
        protected readonly object SyncLock = new object();

        protected readonly Dictionary<TKey, TValue> Table = new Dictionary<TKey, TValue>();

        /// <summary>
        ///     Adds the value under the key; false when the key is already present.
        /// </summary>
        public virtual bool Add(TKey key, TValue value)
        {
            lock (SyncLock)
                return Table.TryAdd(key, value);
        }

        public virtual bool Remove(TKey key)
        {
            lock (SyncLock)
                return Table.Remove(key);
        }

        public virtual void Clear()
        {
            lock (SyncLock)
                Table.Clear();
        }

        /// <summary>
        ///     Gets the value under the key.
        /// </summary>
        /// <exception cref="KeyNotFoundException">The key is not present.</exception>
        public TValue Get(TKey key)
        {
            lock (SyncLock)
                return Table[key];
        }

        /// <summary>
        ///     Returns a copy of the entries, which later changes do not touch.
        /// </summary>
        public List<KeyValuePair<TKey, TValue>> GetList()
        {
            lock (SyncLock)
                return new List<KeyValuePair<TKey, TValue>>(Table);
        }

        public int Count()
        {
            lock (SyncLock)
                return Table.Count;
        }
    }
}
