// Stand-in of ServiceStack's ICacheClient / MemoryCacheClient (ServiceStack is not served here):
// an in-process cache with expiry, which holds the auth sessions.
using System;
using System.Collections.Concurrent;

namespace ServiceStack.Caching
{
    public interface ICacheClient
    {
        T Get<T>(string key);
        bool Set<T>(string key, T value);
        bool Set<T>(string key, T value, TimeSpan expiresIn);
        bool Remove(string key);
        void FlushAll();
    }

    public class MemoryCacheClient : ICacheClient
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime? ExpiresAt)> _entries = new();

        public T Get<T>(string key)
        {
            if (!_entries.TryGetValue(key, out var entry)) return default;
            if (entry.ExpiresAt <= DateTime.UtcNow)
            {
                _entries.TryRemove(key, out _);
                return default;
            }
            return entry.Value is T value ? value : default;
        }

        public bool Set<T>(string key, T value)
        {
            _entries[key] = (value, null);
            return true;
        }

        public bool Set<T>(string key, T value, TimeSpan expiresIn)
        {
            _entries[key] = (value, DateTime.UtcNow + expiresIn);
            return true;
        }

        public bool Remove(string key) => _entries.TryRemove(key, out _);

        public void FlushAll() => _entries.Clear();
    }
}
