using System;

using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.DataCaching;
using Torrimex.Navsuite.DatabaseServer;

namespace Torrimex.Navsuite.DatabaseServerCommands
{
	/// <summary>
	/// An ICommand to load a data set from the database into the DataCache singleton.
	/// </summary>
	[Serializable]
	public class GetDataCacheEntryFromDatabaseCommand : ICommand
	{
		/// <summary>
		/// Creates a GetDataCacheEntryFromDatabaseCommand.
		/// </summary>
		public GetDataCacheEntryFromDatabaseCommand(string dataSetName)
		{
			DataSetName = dataSetName;
		}

	    public readonly string DataSetName;

	    public readonly DataCacheEntry ExistingEntry;

	    #region ICommand Members

		/// <summary>
		/// Executes this command.
		/// </summary>
		/// <returns>
		/// The DataCacheEntry created from the data set read from the database.
		/// </returns>
		public object Execute()
		{
			DataCache dataCache = DataCache.Instance;

		    DataCacheEntry dataCacheEntry;
			// A DataSetName without an entry in DataSetLocks fails here before anything is cached.
			lock (dataCache.DataSetLocks[DataSetName])
			{
				// Read under the lock, so a change saved meanwhile is not replaced by an older copy.
				var dataSet = DatabaseFacade.Instance.GetDataSet(DataSetName);
				dataCacheEntry = new DataCacheEntry(dataSet, Environment.MachineName, DateTime.Now.Ticks, 0);
				dataCache.DataCacheTable.UpdateCacheEntry(DataSetName, dataCacheEntry);
				// Called after the entry is stored, so the cached data set holds no pending
				// changes.
				dataCacheEntry.DataSet.AcceptChanges();
			}

			return dataCacheEntry;
		}

		#endregion
	}


}
