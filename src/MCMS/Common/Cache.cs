/*
 * Keeps one process-wide dictionary of objects by string key, shared by every caller through
 * GetInstance and open to several threads at once.
 */
using System.Collections.Concurrent;

namespace MCMS.Common.Cache
{
    /// <summary>
    /// Process-wide object cache.
    /// </summary>
    public class CacheManager
    {
        private static readonly CacheManager Instance = new CacheManager();
        private readonly ConcurrentDictionary<string, object> _items = new ConcurrentDictionary<string, object>();

        public static CacheManager GetInstance()
        {
            return Instance;
        }

        public bool Contains(string key)
        {
            return _items.ContainsKey(key);
        }

        public T Get<T>(string key)
        {
            object value;
            // A missing key gives default(T), and a stored value of another type throws
            // InvalidCastException.
            return _items.TryGetValue(key, out value) ? (T)value : default(T);
        }

        public void Set(string key, object value)
        {
            _items[key] = value;
        }
    }
}
