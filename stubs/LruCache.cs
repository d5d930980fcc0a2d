// Stand-in for the host application's cache: an entry not set or read for longer than its lifetime is gone.
using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared
{
    public class LruCache<TKey, TValue>
    {
        private readonly Dictionary<TKey, (TValue Value, DateTime Used)> entries;
        private readonly TimeSpan lifetime;

        public LruCache(IEqualityComparer<TKey> comparer, TimeSpan lifetime)
        {
            entries = new Dictionary<TKey, (TValue, DateTime)>(comparer);
            this.lifetime = lifetime;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (entries)
                    entries[key] = (value, DateTime.UtcNow);
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (entries)
            {
                if (!entries.TryGetValue(key, out var entry))
                    return default;

                if (DateTime.UtcNow - entry.Used > lifetime)
                {
                    entries.Remove(key);
                    return default;
                }

                entries[key] = (entry.Value, DateTime.UtcNow);
                return entry.Value;
            }
        }
    }
}
