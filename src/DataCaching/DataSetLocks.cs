using System;
using System.Collections.Generic;

namespace Torrimex.Navsuite.DataCaching
{
    /// <summary>
    /// A dictionary mapping data set names to lock objects.
    /// </summary>
    public class DataSetLocks
    {
        // A dictionary of lock objects, one per data set type.
        private Dictionary<string, Object> _LockTable;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DataSetLocks()
        {
            _LockTable = new Dictionary<String, Object>();
        }

        /// <summary>
        /// Get the lock associated with the specified dataset name, creating it if it hasn't already been done.
        /// </summary>
        public Object this[string dataSetName]
        {
            get
            {
                return GetLock(dataSetName);
            }
        }

        /// <summary>
        /// Keys are normalised by DataCache.GetDataSetKey, so names mapping to the same key share
        /// one lock object.
        /// </summary>
        public Object GetLock(string dataSetName)
        {
            // Guards the dictionary so two threads cannot each create a different lock for the
            // same key. Code outside that locks this instance will also block here.
            lock(this)
            {
                string key = DataCache.GetDataSetKey(dataSetName);

                if (!_LockTable.ContainsKey(key))
                {
                    _LockTable.Add(key, new Object());
                }

                return _LockTable[key];
            }
        }
    }
}
