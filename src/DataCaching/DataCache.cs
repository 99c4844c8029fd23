/*
 * Keeps one process-wide cache of DataSets, keyed by type name, and routes reads and writes
 * through it. Names in the local-data namespace are always loaded from and saved to this node's
 * database. Global-data names are stored only on the master; other nodes fetch them from the
 * master and forward writes through DataCacheServerFacade. InternalAccessDataCache runs each write
 * under a per-data-set lock, saves the changes, and for global data publishes them so non-master
 * nodes can merge them in HandleDataCacheUpdate. Every entry carries a version (source machine,
 * retrieval ticks, update count), and a mismatch triggers a full reload.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.DatabaseServer;
using Torrimex.Navsuite.DataCaching;
using Torrimex.Navsuite.DatabaseServerCommands;
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.EventMediatorPublishableEvents;
using Torrimex.Navsuite.SingletonManagement;
using Torrimex.Navsuite.DataCacheServer;
using Torrimex.Navsuite.ServerStatusTracking;

namespace Torrimex.Navsuite.DataCaching
{
    /// <summary>
    /// The master data cache
    /// </summary>
    public class DataCache
    {
        /// <summary>
        /// The type is marked partially instantiated in SingletonRegistry while the private
        /// constructor runs. That constructor reaches the NodeConfigHelper,
        /// DataCacheServerSingleton and NodeStatusRegister singletons before the type is marked
        /// fully instantiated.
        /// </summary>
        static DataCache()
        {
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.PartiallyInstantiated);
            _Instance = new DataCache();
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.FullyInstantiated);
        }

        /// <summary>
        /// The DataCache Singleton
        /// </summary>
        public static DataCache Instance
        {
            [DebuggerStepThrough()]
            get { return _Instance; }
        }

        /// <summary>
        /// Internal so that AccessRemoteCacheCommand can store the entries the master returns.
        /// </summary>
        internal DataCacheTable DataCacheTable
        {
            get { return _DataCacheTable; }
        }

        internal DataSetLocks DataSetLocks
        {
            get { return _DataSetLocks; }
        }

        /// <summary>
        /// Set to true to block cahched dataset updates.
        /// </summary>
        public bool DisableUpdates
        {
            get { return _DisableUpdates; }
            // Set to true by RestoreBackupDataCommand and RestoreFactoryDefaultsCommand. While it
            // is true, InternalAccessDataCache answers local and master writes with UpdatesApplied
            // false. Nothing shown here sets it back to false.
            set { _DisableUpdates = value; }
        }

        /// <summary>
        /// Data set names are assembly-qualified type names, so the namespace at the start of the
        /// name decides between local and global handling. A name with neither prefix is rejected
        /// by AccessDataCache and GetDataCacheEntry.
        /// </summary>
        private const string LocalDataNameSpacePrefix =
            "Torrimex.Navsuite.Data.LocalData.";
        private const string GlobalDataNameSpacePrefix =
            "Torrimex.Navsuite.Data.GlobalData.";

        /// <summary>
        /// Counts the retries AccessRemoteCacheCommand allows after its first attempt. With 2, it
        /// executes at most three times before throwing.
        /// </summary>
        internal const int UpdateRetries = 2;

        private static DataCache _Instance;

        /// <summary>
        /// Keyed by GetDataSetKey. It is shared by reads, refreshes, remote results and the event
        /// handlers.
        /// </summary>
        private DataCacheTable _DataCacheTable;

        /// <summary>
        /// Indexed by data set name to get the object that both InternalAccessDataCache and
        /// HandleDataCacheUpdate lock. This serializes their work on any one data set.
        /// </summary>
        private DataSetLocks _DataSetLocks;

        private bool _DisableUpdates;

        private DataCacheServerSingleton _DataCacheServerSingleton;
        private NodeStatusRegister _NodeStatusRegister;
        private NodeConfigHelper _NodeConfigHelper;
        /// <summary>
        /// Sent with each CacheAccessCommand from AccessDataCache, so the master can name the
        /// originating client in the update events it publishes.
        /// </summary>
        private String _MachineName;

        private DataCache()
        {
            _NodeConfigHelper = NodeConfigHelper.Instance;
            _DataCacheTable = new DataCacheTable();
            _DataCacheServerSingleton = DataCacheServerSingleton.Instance;
            _NodeStatusRegister = NodeStatusRegister.Instance;
            _MachineName = Environment.MachineName;

            _DataSetLocks = new DataSetLocks();

            // Registers this instance with the event mediator so the methods below marked with
            // EventHandlerAttribute receive their events.
            EventMediatorFacade.Subscribe(this);
        }

        /// <summary>
        /// Tells the data cache to refresh all data sets, by retrieving them 
        /// from storage (meaning local storage for local data, and master 
        /// storage for global data)
        /// </summary>
        public void RefreshAllDataSets()
        {
            // Entries returns an array copy, so GetDataCacheEntry can replace table entries while
            // this loop runs. Each name is rebuilt from the entry's DataSet type, and
            // GetDataSetKey reduces that name back to the table key.
            foreach (DataCacheEntry entry in _DataCacheTable.Entries)
            {
                if (entry != null)
                {
                    GetDataCacheEntry(entry.DataSet.GetType().AssemblyQualifiedName, true);
                }
            }
        }

        /// <summary>
        /// Tells the data cache to refresh all local data sets, by retrieving them from local storage
        /// </summary>
        public void RefreshLocalData()
        {
            foreach (DataCacheEntry entry in _DataCacheTable.Entries)
            {
                if (entry != null)
                {
                    string dataSetName =
                        entry.DataSet.GetType().AssemblyQualifiedName;

                    // Only entries whose type is in the local-data namespace are reloaded here;
                    // global entries keep their cached copies.
                    if (IsLocalData(dataSetName))
                    {
                        GetDataCacheEntry(dataSetName, true);
                    }
                }
            }
        }

        /// <summary>
        /// Tells the data cache to refresh all global data sets, by retrieving them from master storage
        /// </summary>
        public void RefreshGlobalData()
        {
            foreach (DataCacheEntry entry in _DataCacheTable.Entries)
            {
                if (entry != null)
                {
                    string dataSetName =
                        entry.DataSet.GetType().AssemblyQualifiedName;

                    if (IsGlobalData(dataSetName))
                    {
                        GetDataCacheEntry(dataSetName, true);
                    }
                }
            }
        }

        /// <summary>
        /// Mediator handler that reloads every cached global data set from the master or the
        /// database.
        /// </summary>
        [EventHandlerAttribute(typeof(RefreshGlobalDataEventArgs))]
        void HandleRefreshGlobalDataEventArgs()
        {
            RefreshGlobalData();
        }

        internal static string GetDataSetKey(string dataSetName)
        {
            return
                dataSetName.Split(',')[0];
        }

        /// <summary>
        /// Public entry point for reading or changing a cached data set through an accessor,
        /// returning only the accessor's own result. Local data always runs on this node's data
        /// cache server. Global data takes one of the two routes below.
        /// </summary>
        public object AccessDataCache(ICacheAccessor cacheAccessor)
        {
            string dataSetName = cacheAccessor.RequiredDataSetName;
            
            DataCacheEntry dataCacheEntry =
                _DataCacheTable.FindDataCacheEntry(dataSetName);

            // Stays null if this node has never cached the data set. InternalAccessDataCache
            // treats a null client version as matching.
            DataCacheEntryVersionInfo dataCacheEntryVersionInfo = null;

            if (dataCacheEntry != null)
            {
                dataCacheEntryVersionInfo = dataCacheEntry.VersionInfo;
            }

            CacheAccessCommand cacheAccessCommand =
                new CacheAccessCommand(cacheAccessor, dataCacheEntryVersionInfo, _MachineName);

            CacheAccessCommandResults cacheAccessCommandResults;

            if (IsLocalData(dataSetName))
            {
                cacheAccessCommandResults = _DataCacheServerSingleton.ExecuteCommand(cacheAccessCommand) as CacheAccessCommandResults;
                return cacheAccessCommandResults.Result;
            }

            if (IsGlobalData(dataSetName))
            {
                // When NodeStatusRegister reports this node as a master node candidate, global
                // access also runs on this node's own server. There, InternalAccessDataCache
                // either serves the access or forwards it to the master.
                if (NodeStatusRegister.Instance.IsMasterNodeCandidate)
                {
                    cacheAccessCommandResults = _DataCacheServerSingleton.ExecuteCommand(cacheAccessCommand) as CacheAccessCommandResults;
                    return cacheAccessCommandResults.Result;
                }

                // Any other node wraps the command so that it runs on the master.
                // AccessRemoteCacheCommand reloads the local copy on a version mismatch and stores
                // the master's entry afterwards.
                AccessRemoteCacheCommand accessRemoteCacheCommand =
                    new AccessRemoteCacheCommand(cacheAccessCommand);

                cacheAccessCommandResults = _DataCacheServerSingleton.ExecuteCommand(accessRemoteCacheCommand) as CacheAccessCommandResults;
                return cacheAccessCommandResults.Result;
            }

            string message =
                String.Format(
                    "DataSets must be in the '{0}' namespace or the '{1}' namespace",
                    LocalDataNameSpacePrefix,
                    GlobalDataNameSpacePrefix);

            throw new ApplicationException(message);
        }

        /// <summary>
        /// Applies an accessor on this node and reports the outcome as flags plus the accessor's
        /// result. Global data is served only by a node that is master and whose master status is
        /// known; other nodes forward the accessor to the master. Local data, and global data on
        /// the master, are saved to the database. For global data the saved changes are then
        /// broadcast to the other nodes.
        /// </summary>
        internal CacheAccessCommandResults InternalAccessDataCache(
            ICacheAccessor cacheAccessor,
            DataCacheEntryVersionInfo clientDataCacheEntryVersionInfo,
            string clientMachineName)
        {
            string dataSetName =
                cacheAccessor.RequiredDataSetName;

            // Serializes everything done to one data set here, including its first load, with
            // HandleDataCacheUpdate working on the same name.
            lock (_DataSetLocks[dataSetName])
            {
                DataCacheEntry dataCacheEntry = GetDataCacheEntry(dataSetName, false);

                // check our status
                MasterStatusFlags masterStatus =
                    _NodeStatusRegister.LastMasterStatusChangedEventArgs.MasterStatusFlags;

                bool globalDataRequested =
                    IsGlobalData(cacheAccessor.RequiredDataSetName);

                // Global data cannot be served while the master is unknown, so that case throws
                // MasterStatusException below. Local data ignores master status.
                bool isMasterStatusIndeterminate =
                    MasterStatusHelper.IsMasterStatusIndeterminate(masterStatus);

                bool isMaster =
                    !isMasterStatusIndeterminate && NodeConfigHelper.Instance.IsMaster;

                DataSet dataSet =
                    dataCacheEntry.DataSet;

                if (globalDataRequested)
                {
                    if (isMasterStatusIndeterminate)
                    {
                        throw
                            new MasterStatusException(masterStatus);
                    }
                }

                // A non-master forwards the accessor to the master together with its own cached
                // version, and returns the master's results unchanged.
                if (globalDataRequested && !isMaster)
                {
                    ICommand command =
                        new CacheAccessCommand(cacheAccessor, dataCacheEntry.VersionInfo);

                    return
                        DataCacheServerFacade.ExecuteCommand(command) as CacheAccessCommandResults;
                }
                else
                {
                    if (_DisableUpdates)
                    {
                        return
                            new CacheAccessCommandResults(false, false, dataCacheEntry, "updates disabled");
                    }

                    if (globalDataRequested)
                    {
                        // If the client machine versioning info is null then it is probably an internal data cache 
                        // update. If it is not null then check the client's versioning info against the server's.
                        bool versionMatch = clientDataCacheEntryVersionInfo == null || (
                            clientDataCacheEntryVersionInfo.SourceMachineName ==
                                dataCacheEntry.SourceMachineName &&
                            clientDataCacheEntryVersionInfo.TicksWhenRetrievedFromStorage ==
                                dataCacheEntry.TicksWhenRetrievedFromStorage &&
                            clientDataCacheEntryVersionInfo.UpdatesSinceRetrievedFromStorage ==
                                dataCacheEntry.UpdatesSinceRetrievedFromStorage);

                        if (!versionMatch)
                        {
                            return
                                new CacheAccessCommandResults(false, true, dataCacheEntry, "incorrect version");
                        }
                    }

                    object result;

                    // The DataSet object itself is the lock for touching its rows;
                    // HandleDataCacheUpdate takes the same lock while it merges.
                    lock (dataSet)
                    {
                        result = cacheAccessor.AccessCache(dataSet);
                    }

                    if (dataSet.HasChanges())
                    {
                        // The changes are copied before saving because AcceptChanges clears the
                        // change tracking they are taken from.
                        DataSet changes =
                            dataSet.GetChanges();

                        try
                        {
                            // The data set is saved before its changes are accepted. On success
                            // the entry's update count rises by one. On failure every row reverts
                            // to its last accepted state and the exception propagates, so the
                            // cache does not hold changes the database rejected.
                            DatabaseFacade.Instance.SaveDataSet(dataSet);

                            lock (dataSet)
                            {
                                dataCacheEntry.IncrementUpdatesSinceRetrievedFromStorage();
                                dataSet.AcceptChanges();
                            }
                        }
                        catch (Exception)
                        {
                            lock (dataSet)
                            {
                                dataSet.RejectChanges();
                            }

                            throw;
                        }

                        if (globalDataRequested)
                        {
                            // Broadcasts only the changed rows, with the entry's version read
                            // after the increment. Non-master nodes check that version and merge
                            // the rows in HandleDataCacheUpdate.
                            DataCacheUpdateEventArgs dataCacheUpdateEventArgs =
                                new DataCacheUpdateEventArgs(changes, clientMachineName, dataCacheEntry.VersionInfo);

                            bool updateEventPublished =
                                EventMediatorFacade.Publish(
                                    dataCacheUpdateEventArgs,
                                    EventPriority.High,
                                    AppSettingsHelper.MaxDataCacheUpdatePayloadSize);

                            // If the mediator does not publish the change set
                            // (AppSettingsHelper.MaxDataCacheUpdatePayloadSize is passed as its
                            // size limit), other nodes are instead told to reload the whole data
                            // set. The caller then receives both flags set to true.
                            if (!updateEventPublished)
                            {
                                DataSetRefreshRequiredEventArgs dataSetRefreshRequiredEventArgs =
                                    new DataSetRefreshRequiredEventArgs(clientMachineName, dataSetName);
                            
                                EventMediatorFacade.Publish(dataSetRefreshRequiredEventArgs);

                                return
                                    new CacheAccessCommandResults(true, true, dataCacheEntry, result);
                            }
                        }
                    }

                    // Reached for local data, for accesses that changed nothing, and for global
                    // changes whose update event was published.
                    EventMediatorFacade.Publish(
                        new CachedDataSetUpdatedEventArgs(dataSetName));

                    return 
                        new CacheAccessCommandResults(true, false, dataCacheEntry, result);
                }
            }
        }

        /// <summary>
        /// Case-sensitive prefix test on the name; a null name throws here.
        /// </summary>
        public static bool IsLocalData(string dataSetName)
        {
            return
                dataSetName.StartsWith(LocalDataNameSpacePrefix);
        }

        public static bool IsGlobalData(string dataSetName)
        {
            return
                dataSetName.StartsWith(GlobalDataNameSpacePrefix);
        }

        /// <summary>
        /// These overloads use the type's assembly-qualified name. Without forceRefresh, a copy
        /// already in the cache is returned as it is.
        /// </summary>
        public DataSet GetDataSet(Type dataSetType)
        {
            return
                GetDataCacheEntry(dataSetType.AssemblyQualifiedName, false).DataSet;
        }

        public DataSet GetDataSet(Type dataSetType, bool forceRefresh)
        {
            return
                GetDataCacheEntry(dataSetType.AssemblyQualifiedName, forceRefresh).DataSet;
        }

        public DataSet GetDataSet(string dataSetName)
        {
            return
                GetDataCacheEntry(dataSetName, false).DataSet;
        }

        public DataSet GetDataSet(string dataSetName, bool forceRefresh)
        {
            return
                GetDataCacheEntry(dataSetName, forceRefresh).DataSet;
        }

        /// <summary>
        /// Returns the cached entry, or loads one. The master, and any node reading local data,
        /// load from the database through this node's data cache server. A non-master asks the
        /// master for global data. The loaded entry replaces any cached entry and gets table event
        /// handlers attached.
        /// </summary>
        internal DataCacheEntry GetDataCacheEntry(string dataSetName, bool forceRefresh)
        {
            if (!IsLocalData(dataSetName) && !IsGlobalData(dataSetName))
            {
                throw new ApplicationException("DataSet has an invalid namespace");
            }

            DataCacheEntry dataCacheEntry =
                _DataCacheTable.FindDataCacheEntry(dataSetName);

            // A cache hit returns without checking master status. forceRefresh always reloads and
            // replaces the entry.
            if (!forceRefresh && dataCacheEntry != null)
            {
                return dataCacheEntry;
            }

            // check our status
            MasterStatusFlags masterStatus =
                _NodeStatusRegister.LastMasterStatusChangedEventArgs.MasterStatusFlags;

            // An indeterminate master status counts as not master. Global data is then requested
            // through ReturnDataCacheEntryForClientCommand.
            bool isMaster =
                !MasterStatusHelper.IsMasterStatusIndeterminate(masterStatus) && _NodeConfigHelper.IsMaster;

            if (isMaster || IsLocalData(dataSetName))
            {
                ICommand command =
                    new GetDataCacheEntryFromDatabaseCommand(dataSetName);

                dataCacheEntry =
                    _DataCacheServerSingleton.ExecuteCommand(command) as DataCacheEntry;
            }

            else
            {
                ICommand command =
                    new ReturnDataCacheEntryForClientCommand(dataSetName);        

                dataCacheEntry = 
                    DataCacheServerFacade.ExecuteCommand(command) as DataCacheEntry;
            }

            DataSet dataSet = dataCacheEntry.DataSet;

            // Replacing an existing key makes DataCacheTable publish
            // CachedDataSetRefreshedEventArgs.
            _DataCacheTable.UpdateCacheEntry(dataSetName, dataCacheEntry);

            EnableTableEvents(dataSet);

            return
                dataCacheEntry;
        }

        /// <summary>
        /// Returns the cached entry as it is. Otherwise it loads a fresh entry from the database
        /// and accepts all its changes, so every row reaches the caller marked unchanged.
        /// </summary>
        internal DataCacheEntry ReturnDataCacheEntryForClient(string dataSetName)
        {

            if (!IsLocalData(dataSetName) && !IsGlobalData(dataSetName))
            {
                throw new ApplicationException("DataSet has an invalid namespace");
            }

            DataCacheEntry dataCacheEntry =
                _DataCacheTable.FindDataCacheEntry(dataSetName);

            if (dataCacheEntry != null)
            {
                return dataCacheEntry;
            }

            ICommand command =
                new GetDataCacheEntryFromDatabaseCommand(dataSetName);

            dataCacheEntry = 
                _DataCacheServerSingleton.ExecuteCommand(command) as DataCacheEntry;

            dataCacheEntry.DataSet.AcceptChanges();

            return
                dataCacheEntry;
        }

        /// <summary>
        /// Acts only on non-master nodes, and skips updates whose originating client is this
        /// machine. That node takes the master's entry from its own command results instead.
        /// </summary>
        [EventHandlerAttribute(typeof(DataCacheUpdateEventArgs))]
        private void HandleDataCacheUpdate(DataSet updates, string clientMachineName, DataCacheEntryVersionInfo serverDataCacheEntryVersionInfo)
        {
            if (!_NodeConfigHelper.IsMaster)
            {
                if (clientMachineName != Environment.MachineName)
                {
                    string dataSetName =
                        updates.GetType().AssemblyQualifiedName;

                    lock (_DataSetLocks[dataSetName])
                    {
                        DataCacheEntry dataCacheEntry =
                            _DataCacheTable.FindDataCacheEntry(dataSetName);

                        // When nothing is cached yet, the received change set itself becomes the
                        // cached data set, carrying the master's version.
                        if (dataCacheEntry == null)
                        {
                            dataCacheEntry = new DataCacheEntry(
                                updates,
                                serverDataCacheEntryVersionInfo.SourceMachineName,
                                serverDataCacheEntryVersionInfo.TicksWhenRetrievedFromStorage,
                                serverDataCacheEntryVersionInfo.UpdatesSinceRetrievedFromStorage);

                            _DataCacheTable.UpdateCacheEntry(dataSetName, dataCacheEntry);
                            EventMediatorFacade.Publish(
                                new CachedDataSetUpdatedEventArgs(dataSetName));

                            return;
                        }

                        // The copy is in sync only when source machine and retrieval ticks match
                        // and the master's count is exactly one ahead. For example, local 4 with
                        // master 5 merges, while master 6 means an update was missed.
                        bool cacheOutOfSyncWithMaster = serverDataCacheEntryVersionInfo.SourceMachineName != dataCacheEntry.SourceMachineName ||
                            serverDataCacheEntryVersionInfo.TicksWhenRetrievedFromStorage != dataCacheEntry.TicksWhenRetrievedFromStorage ||
                            serverDataCacheEntryVersionInfo.UpdatesSinceRetrievedFromStorage != dataCacheEntry.UpdatesSinceRetrievedFromStorage + 1;
 
                        if (cacheOutOfSyncWithMaster)
                        {
                            // When out of sync, the data set is reloaded (on a non-master, global
                            // data comes from the master) and the fresh copy is saved to this
                            // node's database.
                            DataSet dataSet =
                                DataCache.Instance.GetDataSet(dataSetName, true);

                            lock (dataSet)
                            {
                                DatabaseFacade.Instance.SaveDataSet(dataSet);
                            }
                        }
                        else
                        {
                            // The merged rows are saved, and a new entry carrying the master's
                            // version replaces the old one while keeping the same DataSet
                            // instance.
                            DataSet dataSet = dataCacheEntry.DataSet;

                            lock (dataSet)
                            {
                                dataSet.Merge(updates);
                                dataCacheEntry = new DataCacheEntry(dataSet, serverDataCacheEntryVersionInfo.SourceMachineName,
                                    serverDataCacheEntryVersionInfo.TicksWhenRetrievedFromStorage,
                                    serverDataCacheEntryVersionInfo.UpdatesSinceRetrievedFromStorage);
                                DatabaseFacade.Instance.SaveDataSet(dataSet);
                                _DataCacheTable.UpdateCacheEntry(dataSetName, dataCacheEntry);
                            }
                        }
                    }

                    // Published after the per-data-set lock has been released.
                    EventMediatorFacade.Publish(
                        new CachedDataSetUpdatedEventArgs(dataSetName));
                }
            }
        }

        [EventHandlerAttribute(typeof(DataSetRefreshRequiredEventArgs))]
        private void HandleDataSetRefreshRequired(string clientMachineName, string dataSetName)
        {
            // Non-master nodes other than the originating client reload the data set. The
            // originator already reloads it in AccessRemoteCacheCommand, because its results carry
            // DataSetRefreshRequired. Every non-master, the originator included, then publishes
            // CachedDataSetUpdatedEventArgs.
            if (!_NodeConfigHelper.IsMaster)
            {
                if (clientMachineName != Environment.MachineName)
                {
                    GetDataSet(dataSetName, true);
                }

                EventMediatorFacade.Publish(
                        new CachedDataSetUpdatedEventArgs(dataSetName));
            }
        }

        internal static void EnableTableEvents(DataSet dataSet)
        {
            foreach (DataTable table in dataSet.Tables)
            {
                table.RowChanging += dataTable_RowChanging;
                table.RowDeleting += dataTable_RowChanging;
            }
        }

        private static void dataTable_RowChanging(object sender, DataRowChangeEventArgs e)
        {
        }

    }
}
