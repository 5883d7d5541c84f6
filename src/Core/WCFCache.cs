/*
 * Keeps objects by string key in one shared instance, Current, and locks the dictionary for every
 * access. An entry either lives forever, expires at a fixed time, or slides forward on each read.
 * An expired entry reads as null but stays stored until it is overwritten or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core
{
    /// <summary>
    /// The process's cache: entries set through the indexer stay until they are set to null or removed.
    /// </summary>
    public class WCFCache
    {
        public static readonly WCFCache Current = new WCFCache();
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        private class Entry
        {
            public object Value;
            public DateTime Expires;
            public TimeSpan Sliding;
        }

        public object this[string key]
        {
            get
            {
                lock (entries)
                {
                    Entry entry;
                    if (!entries.TryGetValue(key, out entry) || entry.Expires < DateTime.Now)
                        return null;
                    // Reads renew a sliding entry: inserted for 20 minutes at 10:00 and read at
                    // 10:15, it lives until 10:35.
                    if (entry.Sliding > TimeSpan.Zero)
                        entry.Expires = DateTime.Now + entry.Sliding;
                    return entry.Value;
                }
            }
            set { Insert(key, value, TimeSpan.MaxValue, false); }
        }

        public void Insert(string key, object value, TimeSpan duration, bool slidingExpiration)
        {
            lock (entries)
            {
                // A null value deletes the key, so setting a key to null through the indexer
                // removes it.
                if (value == null)
                    entries.Remove(key);
                else
                    entries[key] = new Entry
                    {
                        Value = value,
                        Expires = duration == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.Now + duration,
                        Sliding = slidingExpiration ? duration : TimeSpan.Zero
                    };
            }
        }

        /// <summary>Removes every entry whose key starts with the prefix.</summary>
        public void RemoveAll(string prefix)
        {
            // The keys are copied with ToList first, because removing entries while enumerating
            // Keys would throw.
            lock (entries)
                foreach (string key in entries.Keys.Where(k => k.StartsWith(prefix)).ToList())
                    entries.Remove(key);
        }
    }
}
