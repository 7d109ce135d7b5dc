/*
 * Keeps key-value pairs in one dictionary per instance, guarded by a reader-writer lock. Lookups
 * and GetAllData take the shared read lock, so they can run together, while Clear, SetCachedData
 * and RemoveFromCache take the exclusive write lock. The class is abstract with a protected
 * constructor, so it is used only through subclasses.
 */
using System.Collections.Generic;
using System.Threading;

namespace ZalleTor.U7.Base.Cache
{
    public abstract class GenericCache<K, V>
    {
        private Dictionary<K, V> cache = new Dictionary<K, V>();
        
        /// <summary>
        /// This is a default non-recursive lock, and no method here calls another while holding it.
        /// </summary>
        private ReaderWriterLockSlim locker = new ReaderWriterLockSlim();

        protected GenericCache()
        {
        }

        public void Clear()
        {
            try
            {
                locker.EnterWriteLock();

                cache.Clear();
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public List<V> GetAllData()
        {
            try
            {
                locker.EnterReadLock();

                // Values are copied into a new list, so callers can iterate it without holding the
                // lock; the order follows the dictionary's enumeration.
                List<V> list = new List<V>();
                
                list.AddRange(this.cache.Values);

                return list;
            }
            finally
            {
                locker.ExitReadLock();
            }
        }

        public bool TryGetValue(K key, out V value)
        {
            try
            {
                locker.EnterReadLock();

                return cache.TryGetValue(key, out value);
            }
            finally
            {
                locker.ExitReadLock();
            }
        }

        public void SetCachedData(K key, V value)
        {
            try
            {
                locker.EnterWriteLock();

                // The indexer overwrites an existing key instead of throwing as Add would;
                // RemoveFromCache likewise ignores a key that is not present.
                cache[key] = value;
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public void RemoveFromCache(K key)
        {
            try
            {
                this.locker.EnterWriteLock();

                if (cache.ContainsKey(key))
                {
                    cache.Remove(key);
                }
            }
            finally
            {
                this.locker.ExitWriteLock();
            }
        }
    }
}
