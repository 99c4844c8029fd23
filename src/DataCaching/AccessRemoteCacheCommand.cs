/*
 * Wraps a CacheAccessCommand so that a non-master node can run it on the master and keep its own
 * cached copy in step with the result. Execute sends the wrapped command through
 * DataCacheServerFacade. When the master reports a stale version, Execute reloads the local data
 * set and tries again, repeating until the master applies the access. It then stores the entry the
 * master returned in the local DataCache table.
 */
using System;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.DataCacheServer;
using Torrimex.Navsuite.ServerStatusTracking;

namespace Torrimex.Navsuite.DataCaching
{
    /// <summary>
    /// This command us (normally) only sent to DataCacheService.
    /// It distinguishes the calling client as a client that
    /// needs to update its local cache
    /// </summary>
    public class AccessRemoteCacheCommand : ICommand
    {
        public CacheAccessCommand CacheAccessCommand
        {
            get { return _CacheAccessCommand; }
        }

        public String DataSetName
        {
            get { return _CacheAccessCommand.CacheAccessor.RequiredDataSetName; }
        }

        public AccessRemoteCacheCommand(CacheAccessCommand wrappedCommand)
        {
            _CacheAccessCommand = wrappedCommand;
        }

        /// <summary>
        /// On every pass that reports DataSetRefreshRequired, the local copy is reloaded first.
        /// With DataCache.UpdateRetries at 2, the loop throws DataCacheUpdateFailedException on the
        /// third result that still has UpdatesApplied false. That includes the "updates disabled"
        /// answer, which no reload can change.
        /// </summary>
        public Object Execute()
        {
            CacheAccessCommandResults cacheAccessCommandResults;

            string dataSetName = _CacheAccessCommand.CacheAccessor.RequiredDataSetName;

            int updateAttempt =
                0;

            do
            {
                cacheAccessCommandResults =
                    DataCacheServerFacade.ExecuteCommand(_CacheAccessCommand) as CacheAccessCommandResults;

                if (cacheAccessCommandResults.DataSetRefreshRequired)
                {
                    DataCache.Instance.GetDataSet(dataSetName, true);
                }

                updateAttempt++;

                if (!cacheAccessCommandResults.UpdatesApplied && updateAttempt > DataCache.UpdateRetries)
                {
                    throw new DataCacheUpdateFailedException(
                        String.Format("Updates not applied: {0}: {1}",
                            cacheAccessCommandResults.DataCacheEntry, cacheAccessCommandResults.Result));
                }
            }
            while (!cacheAccessCommandResults.UpdatesApplied);

            // The entry is stored under the local key exactly as the master returned it with the
            // results, so the next access from this node sends that entry's version.
            DataCache.Instance.DataCacheTable.UpdateCacheEntry(
                dataSetName, cacheAccessCommandResults.DataCacheEntry);

            return cacheAccessCommandResults;
        }

        private CacheAccessCommand _CacheAccessCommand;
    }
}
