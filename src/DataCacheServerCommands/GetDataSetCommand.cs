/*
 * Packages a request for a named data set, with an optional forced refresh, as a serializable
 * command whose Execute reads it from the shared DataCache instance.
 */
using System;

using Torrimex.Navsuite.DataCaching;
using Torrimex.Navsuite.CommandQueue;

namespace Torrimex.Navsuite.DataCacheServerCommands
{
	[Serializable]
	public class GetDataSetCommand : ICommand
	{
		public readonly string DataSetName;
		public readonly bool ForceRefresh;
		
		public GetDataSetCommand(string dataSetName, bool forceRefresh)
		{
			DataSetName = dataSetName;
			ForceRefresh = forceRefresh;
		}
		public object Execute()
		{
			// The cache's result is returned as object to fit the ICommand contract.
			return DataCache.Instance.GetDataSet(DataSetName, ForceRefresh);
		}
	}
}
