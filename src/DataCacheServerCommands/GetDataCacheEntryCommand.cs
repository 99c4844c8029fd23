/*
 * Serializable command that returns the named data set's cache entry from the DataCache of
 * whichever process executes it, reloading the entry first when ForceRefresh is set.
 */
using System;
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.DataCaching;

namespace Torrimex.Navsuite.DataCacheServerCommands
{
    [Serializable()]
    class GetDataCacheEntryCommand : ICommand
    {
        public readonly String DataSetName;
        public readonly bool ForceRefresh;

        internal GetDataCacheEntryCommand(String dataSetName, bool forceRefresh)
        {
            DataSetName = dataSetName;
            ForceRefresh = forceRefresh;
        }

        public object Execute()
        {
            return 
                DataCache.Instance.GetDataCacheEntry(DataSetName, ForceRefresh);
        }
    }
}
