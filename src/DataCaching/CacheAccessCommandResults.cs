/*
 * Immutable, serializable outcome of one cache access, sent back from the node that ran it.
 * UpdatesApplied false with DataSetRefreshRequired true means the caller's version was stale. Both
 * flags true means the write succeeded but other nodes must reload the whole data set.
 */
using System;
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.DataCacheServer;
using Torrimex.Navsuite.ServerStatusTracking;

namespace Torrimex.Navsuite.DataCaching
{
    /// <summary>
    /// Encasulates the results of a CacheAccessCommand, returned via ExecuteCommand
    /// results.
    /// </summary>
    [Serializable()]
    public class CacheAccessCommandResults
    {
        public readonly bool UpdatesApplied;
        public readonly bool DataSetRefreshRequired;
        public readonly object Result;
        public readonly DataCacheEntry DataCacheEntry;

        public CacheAccessCommandResults(
            bool updatesApplied, 
            bool dataSetRefreshRequired, 
            DataCacheEntry dataCacheEntry, 
            object result)
        {
            UpdatesApplied = updatesApplied;
            DataSetRefreshRequired = dataSetRefreshRequired;
            Result = result;
            DataCacheEntry = dataCacheEntry;
        }
    }
}
