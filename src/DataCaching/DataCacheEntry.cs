/*
 * Holds a DataSet in a cache together with version data saying which machine loaded it, when, and
 * how many updates it has had since. The DataSet field is left out of default serialization. The
 * serialization callbacks instead record its concrete type name and an array form, then rebuild a
 * DataSet of that type on the receiving side. DataCacheEntryVersionInfo carries the version
 * counters and can be shared between entries. DataCacheUpdateFailedException is a plain exception
 * type for failed cache updates.
 */
using System;

using System.Data;
using Torrimex.Navsuite.ServerCommon;
using Torrimex.Navsuite.DataCaching;
using System.Runtime.Serialization;

namespace Torrimex.Navsuite.DataCaching
{
    [Serializable]
    public class DataCacheUpdateFailedException : System.ApplicationException
    {
        public DataCacheUpdateFailedException()
        {
        }

        public DataCacheUpdateFailedException(string message)
            : base(message)
        {
        }
    }

    [Serializable]
    public class DataCacheEntry
    {
        private string _DataSetType;
        /// <summary>
        /// Left out of default serialization; OnSerializingHandler and OnDeserializedHandler carry
        /// it across through _DataSetType and _SerializedDataSet instead.
        /// </summary>
        [NonSerialized] private DataSet _DataSet;
        internal Array _SerializedDataSet;

        /// <summary>
        /// The reference cannot be replaced, but the update counter inside it still changes through
        /// IncrementUpdatesSinceRetrievedFromStorage.
        /// </summary>
        public readonly DataCacheEntryVersionInfo VersionInfo;

        public DataCacheEntry(DataSet dataSet, 
            string sourceMachineName, long ticksWhenRetrievedFromStorage, int updatesSinceRetrievedFromStorage)
        {
            _DataSet = dataSet;
            // Accepts every pending row change in the caller's own DataSet, in place, so the
            // cached data starts with no pending changes; a null dataSet throws here.
            _DataSet.AcceptChanges();
            this.VersionInfo = new DataCacheEntryVersionInfo(sourceMachineName, ticksWhenRetrievedFromStorage, updatesSinceRetrievedFromStorage);
        }

        /// <summary>
        /// Keeps the given version object by reference, so increments made through this entry show
        /// in every other holder of that same object.
        /// </summary>
        public DataCacheEntry(DataSet dataSet, DataCacheEntryVersionInfo versionInfo)
        {
            _DataSet = dataSet;
            _DataSet.AcceptChanges();
            this.VersionInfo = versionInfo;
        }

        #region Serialisation Handling

        [OnSerializing]
        internal void OnSerializingHandler(StreamingContext context)
        {
            //dataset is tricky to serialise, so we are helpful especially for remoting calls
            _DataSetType = _DataSet.GetType().AssemblyQualifiedName;
            // Both fields stay set after serialization ends, and the array is rebuilt on each
            // serialization.
            _SerializedDataSet = DataSetToArrayConverter.ToArray(_DataSet);
        }

        [OnDeserialized]
        internal void OnDeserializedHandler(StreamingContext context)
        {
            // The recorded type must resolve through Type.GetType in the receiving process and
            // must have a public parameterless constructor, because an empty instance is created
            // first and then filled from the array.
            _DataSet = (DataSet)Activator.CreateInstance(Type.GetType(_DataSetType));
            DataSetToArrayConverter.FromArray(_DataSet, _SerializedDataSet);
        }

        #endregion

        public DataSet DataSet
        {
            get { return _DataSet; }
        }

        public string SourceMachineName
        {
            get { return this.VersionInfo.SourceMachineName; }
        }

        public long TicksWhenRetrievedFromStorage
        {
            get { return this.VersionInfo.TicksWhenRetrievedFromStorage; }
        }

        public int UpdatesSinceRetrievedFromStorage
        {
            get { return this.VersionInfo.UpdatesSinceRetrievedFromStorage; }
        }

        public void IncrementUpdatesSinceRetrievedFromStorage()
        {
            this.VersionInfo.IncrementUpdatesSinceRetrievedFromStorage();
        }

        public override string ToString()
        {
            return string.Format("DataCacheEntry({0}, mach={1}, age=({2},{3}))", _DataSet.GetType().AssemblyQualifiedName, SourceMachineName, TicksWhenRetrievedFromStorage, UpdatesSinceRetrievedFromStorage);
        }



    }

    [Serializable]
    public class DataCacheEntryVersionInfo
    {
        private string _SourceMachineName;
        private long _TicksWhenRetrievedFromStorage;
        private int _UpdatesSinceRetrievedFromStorage;

        public DataCacheEntryVersionInfo(
            string sourceMachineName, long ticksWhenRetrievedFromStorage, int updatesSinceRetrievedFromStorage)
        {
            _SourceMachineName = sourceMachineName;
            _TicksWhenRetrievedFromStorage = ticksWhenRetrievedFromStorage;
            _UpdatesSinceRetrievedFromStorage = updatesSinceRetrievedFromStorage;
        }

        public string SourceMachineName
        {
            get { return _SourceMachineName; }
        }

        public long TicksWhenRetrievedFromStorage
        {
            get { return _TicksWhenRetrievedFromStorage; }
        }

        public int UpdatesSinceRetrievedFromStorage
        {
            get { return _UpdatesSinceRetrievedFromStorage; }
        }

        public void IncrementUpdatesSinceRetrievedFromStorage()
        {
            _UpdatesSinceRetrievedFromStorage = _UpdatesSinceRetrievedFromStorage + 1;
        }
    }




}
