using Microsoft.Extensions.Caching.Memory;

namespace WebPortal.Common.Cache
{
    /// <summary>
    /// The in-process cache of values that the portal shares between requests.
    /// </summary>
    public class CacheManager
    {
        public static CacheManager Current { get; } = new CacheManager();

        private readonly MemoryCache cache = new MemoryCache(new MemoryCacheOptions());

        public bool GetBooleanValue(string key)
        {
            return cache.TryGetValue(key, out bool value) && value;
        }
    }
}
