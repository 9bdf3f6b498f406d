using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;

namespace FensaZo.Common
{
    /// <summary>
    /// Process-wide in-memory cache. keySet tracks keys set through SetCache so they can be listed
    /// and cleared together. Expired entries stay in keySet until they are removed by key or
    /// cleared.
    /// </summary>
    public static class CacheHelper
    {
        private static HashSet<string> keySet = new HashSet<string>();

        private static readonly object keyLock = new object();

        private static MemoryCache objCache = new MemoryCache(new MemoryCacheOptions());

        /// <summary>
        /// Returns the cache value for the specified cached item. null if the item cannot be found.
        /// </summary>
        /// <param name="CacheKey">Cache key.</param>
        /// <returns></returns>
        public static object GetCache(string CacheKey)
        {
            return objCache.Get(CacheKey);
        }

        /// <summary>
        /// Insert a value into the cache.
        /// </summary>
        /// <param name="cacheKey">Cache key.</param>
        /// <param name="objObject">Cached object.</param>
        /// <param name="validMinutes">Specified valid minutes.</param>
        /// <returns></returns>
        public static void SetCache(string cacheKey, object objObject, int validMinutes)
        {
            lock (keyLock) keySet.Add(cacheKey);
            // Zero or negative minutes means one day (1440 minutes).
            if (!(validMinutes > 0))
                validMinutes = 1440;
            
            // Absolute expiry from now. Setting an existing key replaces its value and restarts
            // its lifetime.
            objCache.Set(cacheKey, objObject, DateTimeOffset.Now.AddMinutes(validMinutes));
        }


        /// <summary>
        /// Returns whether a cache entry exists for the specified cache key.
        /// </summary>
        /// <param name="cacheKey">Cache key.</param>
        /// <returns></returns>
        public static bool Exist(string cacheKey)
        {
            // Also true when the stored value is null, which lets callers tell a cached null from
            // a missing key. GetCache cannot make that distinction.
            return objCache.TryGetValue(cacheKey, out object value);
        }

        /// <summary>
        /// Removes the specified cache key cache.
        /// </summary>
        /// <param name="key">Cache key.</param>
        public static void RemoveKeyCache(string key)
        {
            objCache.Remove(key);
            lock (keyLock) keySet.Remove(key);
        }

        /// <summary>
        /// Remove all cache.
        /// </summary>
        public static void RemoveAllCache()
        {
            lock (keyLock)
            {
                if (keySet.Count > 0)
                {
                    foreach (var key in keySet)
                    {
                        objCache.Remove(key);
                    }
                }
                // The set is replaced rather than cleared, so a set already returned by GetAllKey
                // keeps the old keys.
                keySet = new System.Collections.Generic.HashSet<string>();
            }
        }

        public static IEnumerable<string> GetAllKey()
        {
            // Returns the live set, not a copy. It reflects later SetCache and RemoveKeyCache
            // calls until RemoveAllCache swaps it.
            return keySet;
        }
    }
}
