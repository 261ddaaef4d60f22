using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// Values kept in memory for the rest of the run, by key. Safe to use from several threads.
    /// </summary>
    public static class MemoryCache
    {
        private static readonly Dictionary<string, object> Items = new Dictionary<string, object>();

        public static bool GetItemFromCache(string key, out object value)
        {
            lock (Items)
            {
                return Items.TryGetValue(key, out value);
            }
        }

        /// <summary>
        /// Stores the value under the key, replacing any earlier one, and returns it.
        /// </summary>
        public static object AddItemToCache(string key, object value)
        {
            lock (Items)
            {
                Items[key] = value;
            }
            return value;
        }
    }
}
