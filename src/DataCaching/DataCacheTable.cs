using System;
using System.Collections.Generic;
using System.Data;

using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.EventMediatorPublishableEvents;

namespace Torrimex.Navsuite.DataCaching
{
    /// <summary>
    /// Thread-safe collection of locally stored DataCacheEntry instances which correspond to
    /// global DataSet instances.
    /// </summary>
    public class DataCacheTable
    {
        /// <summary>
        /// Returns a snapshot of the entries in this collection.
        /// </summary>
        public DataCacheEntry[] Entries
        {
            // Copied under the lock so callers can iterate without holding it. Later replacements
            // are not reflected in the copy.
            get
            {
                lock (this)
                {
                    DataCacheEntry[] cacheEntries =
                        new DataCacheEntry[_Cache.Count];

                    _Cache.Values.CopyTo(cacheEntries, 0);

                    return
                        cacheEntries;
                }
            }
        }

        /// <summary>
        /// Creates an empty DataCacheTable
        /// </summary>
        public DataCacheTable()
        {
            _Cache =
                new Dictionary<string, DataCacheEntry>();
        }

        /// <summary>
        /// Locates the appropriate DataCacheEntry within this collection.
        /// </summary>
        public DataCacheEntry FindDataCacheEntry(string dataSetName)
        {
            // The key is normalized by GetDataSetKey, so a plain type name and its
            // assembly-qualified name find the same entry.
            lock (this)
            {
                string fullDataSetName =
                    DataCache.GetDataSetKey(dataSetName);

                if (_Cache.ContainsKey(fullDataSetName))
                {
                    return
                        _Cache[fullDataSetName];
                }

                return null;
            }
        }

        /// <summary>
        /// Updates the appropriate DataCacheEntry within this collection.
        /// </summary>
        public void UpdateCacheEntry(string dataSetName, DataCacheEntry entry)
        {
            lock (this)
            {
                string fullDataSetName =
                    DataCache.GetDataSetKey(dataSetName);

                // Only a replacement publishes CachedDataSetRefreshedEventArgs. The first
                // insertion publishes nothing.
                if (_Cache.ContainsKey(fullDataSetName))
                {
                    _Cache[fullDataSetName] = entry;

                    // If the DataSet instance in an Entry is replace then the client needs to know about it
                    // because the data binding will break otherwise.

                    EventMediatorFacade.Publish(new CachedDataSetRefreshedEventArgs(fullDataSetName));
                }
                else
                {
                    _Cache.Add(fullDataSetName, entry);
                }
            }
        }

        private Dictionary<string, DataCacheEntry> _Cache;
    }
}
